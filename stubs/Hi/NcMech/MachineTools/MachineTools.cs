// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.NcMech.MachineTools;

/// <summary>The machine tools of the SDK; the project imports the namespace and names none of its types yet.</summary>
[System.Runtime.CompilerServices.CompilerGenerated]
internal static class NamespaceDoc
{
}
