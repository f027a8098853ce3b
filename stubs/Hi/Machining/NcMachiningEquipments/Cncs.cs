// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Geom;
using Hi.Machining;
using Hi.NcParsers.Dependencys;

namespace Hi.Machining.NcMachiningEquipments.Cncs;

/// <summary>One milling tool's length and radius offsets with their wear, mm.</summary>
public class MillingToolOffsetTableRow
{
    /// <summary>The ideal length (height) offset.</summary>
    public double IdealHeight_mm { get; set; }
    /// <summary>The axial wear.</summary>
    public double AxialWear_mm { get; set; }
    /// <summary>The ideal radius offset.</summary>
    public double IdealRadius_mm { get; set; }
    /// <summary>The radial wear.</summary>
    public double RadialWear_mm { get; set; }
}

/// <summary>The controller's milling tool offsets by tool id.</summary>
public class MillingToolOffsetTable : Dictionary<int, MillingToolOffsetTableRow>
{
    /// <summary>
    /// Takes the ideal offsets from the tool house: a row for every tool (wear kept), its height the height of
    /// the tool's geometry box and its radius half the box's width, or zero under <see cref="RadiusOffsetBasis.Zero"/>.
    /// </summary>
    public void UpdateIdealMillingToolOffsetTableByToolHouse(MachiningToolHouse toolHouse, RadiusOffsetBasis basis)
    {
        foreach (var (id, tool) in toolHouse)
        {
            if (!TryGetValue(id, out var row))
                this[id] = row = new MillingToolOffsetTableRow();
            var box = box3d_t.ReversedPoleBox;
            tool.ExpandToBox3d(ref box);
            row.IdealHeight_mm = box.IsValid ? box.Size.z : 0;
            row.IdealRadius_mm = basis == RadiusOffsetBasis.Zero || !box.IsValid ? 0 : Math.Max(box.Size.x, box.Size.y) / 2;
        }
    }
}
