/*
 * Lists the three verdict kinds used for shell commands.
 */
namespace SolreRa.Core.Claude;

public enum ShellVerdictKind
{
    Forbidden,
    NeedsParent,
    NeedsUnderstanding
}
