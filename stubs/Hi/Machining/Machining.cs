// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Disp;
using Hi.Mech.Topo;

namespace Hi.Machining;

/// <summary>A machining tool: displayable, placed at its anchor, holding its assembly.</summary>
public interface IMachiningTool : IDisplayee, IGetAnchor, IGetAsmb
{
}
