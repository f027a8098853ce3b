// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>A workpiece material: a structure material given by its constants; its XML element is its type's name.</summary>
public class WorkpieceMaterial : StructureMaterial
{
    /// <summary>Registers the XML generator of the workpiece material.</summary>
    public static new void Reg()
        => XFactory.Default.Generators.TryAdd(nameof(WorkpieceMaterial), (x, b, r, p, res) => Read(new WorkpieceMaterial(), x));
}
