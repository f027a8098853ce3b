// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.Disp;
using Hi.Geom;
using Hi.NcMech.Solids;

namespace Hi.MachiningProcs;

public partial class WorkpieceService
{
    /// <summary>The solid of the workpiece's ideal geometry, or null.</summary>
    public Solid? IdealSolid { get; set; }

    /// <summary>The solid of the workpiece's raw geometry, or null.</summary>
    public Solid? InitSolid { get; set; }

    /// <summary>The displayee of the raw geometry's construction defects, or null.</summary>
    public IDisplayee? ConstructionDefectDisplayee { get; set; }

    /// <summary>The meshed geometry once built, or null.</summary>
    public IDisplayee? MeshedGeom { get; set; }

    /// <summary>Draws the meshed geometry if it is built; never waits for a build.</summary>
    public void DisplayMeshedGeomWithoutWaiting(Bind bind, IProgress<IMessage>? progress) => MeshedGeom?.Display(bind);

    /// <summary>Grows <paramref name="box"/> to hold the meshed geometry if it is built; never waits for a build.</summary>
    public void ExpandToMeshedGeomBox3dWithoutWaiting(ref box3d_t box, IProgress<IMessage>? progress) => MeshedGeom?.ExpandToBox3d(ref box);
}
