// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Mech.Topo;
using Hi.NcMech.Solids;

namespace Hi.Mech;

/// <summary>Something that hangs solids on anchors of its assembly.</summary>
public interface IGetAnchorToSolidDictionary
{
    /// <summary>The solid hung on each anchor: the live table, edits to it are edits of the holder.</summary>
    Dictionary<Anchor, Solid> GetAnchorToSolidDictionary();
}

/// <summary>A mechanism: an assembly of anchors and branches, placed at its root anchor, with solids on anchors.</summary>
public interface IMechanism : IGetAnchor, IGetAsmb, IGetAnchorToSolidDictionary
{
}
