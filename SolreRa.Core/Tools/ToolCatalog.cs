/*
 * Builds the fixed list of the eleven tools the agent offers.
 */
using System.Collections.Generic;
using SolreRa.Core.Claude;

namespace SolreRa.Core.Tools;

/// <summary>All the tools known by this version of the agent.</summary>
public static class ToolCatalog
{
    /// <summary>
    /// Each call creates new tool instances, so separate callers never share tool objects.
    /// </summary>
    public static IReadOnlyList<ITool> All() =>
    [
        new SystemInfoTool(),
        new HardwareSensorsTool(),
        new ProcessListTool(),
        new DevicesListTool(),
        new FilesListTool(),
        new FilesReadTool(),
        new FilesWriteTool(),
        new CommandRunTool(),
        new IdeOpenTool(),
        new SandboxLaunchTool(),
        new ClaudeCodeTool()
    ];
}
