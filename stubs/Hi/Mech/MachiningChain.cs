// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.XmlUtils;
using Hi.Mech.Topo;

namespace Hi.Mech
{
    /// <summary>A machining chain (the machine tool's kinematics): placed at its root anchor, holding its assembly, written as XML.</summary>
    public partial interface IMachiningChain : IGetAnchor, IGetAsmb, IMakeXmlSource
    {
        /// <summary>Where the table mounts its fixture, or null.</summary>
        IGetAnchor? GetTableMount();
    }
}

namespace Hi.Common
{
    /// <summary>Something with a name and a note.</summary>
    public interface INameNote
    {
        /// <summary>The name.</summary>
        string Name { get; set; }

        /// <summary>The note.</summary>
        string Note { get; set; }
    }
}
