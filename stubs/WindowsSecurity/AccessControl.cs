// Stand-in for System.Security.AccessControl.AccessControlType on non-Windows builds. The
// framework's enum works on Linux but is marked Windows-only, so each use in PipeServer raises
// CA1416; this one is not. Compiled into the Agent on non-Windows builds only (NoWarn CS0436).

namespace System.Security.AccessControl;

public enum AccessControlType
{
    Allow,
    Deny
}
