/*
 * Holds one enumerated equipment part together with its owner, host, mechanism, assembly and root
 * anchor.
 */
using Hi.Mech;
using Hi.Mech.Topo;

namespace SyleMex_webservice.Mech.Topology;

/// <summary>项目可枚举的、应成体的装备部件。</summary>
public sealed class EquipmentPart
{
    public string Owner { get; init; } = "";
    public string Host { get; init; } = "";
    public object Part { get; init; }
    public IMechanism Mechanism { get; init; }
    public Hi.Mech.Topo.Asmb Asmb { get; init; }
    public Anchor Root { get; init; }
}
