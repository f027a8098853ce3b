// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common;
using Hi.Common.Messages;
using Hi.Geom;
using Hi.Geom.Topo;

namespace Hi.MachiningProcs;

/// <summary>What a build of the workpiece's meshed geometry made.</summary>
public class MeshedGeomBuildReport
{
    /// <summary>The kind of the raw geometry the mesh was built from.</summary>
    public string SourceKind { get; init; } = "";

    /// <summary>The resolution (mm) asked for the build: the workpiece's <c>InitResolution</c>.</summary>
    public double Resolution_mm { get; init; }

    /// <summary>How many triangles the mesh holds.</summary>
    public int TriangleCount { get; init; }

    /// <summary>The mesh's extent along X, in mm.</summary>
    public double SizeX_mm { get; init; }

    /// <summary>The mesh's extent along Y, in mm.</summary>
    public double SizeY_mm { get; init; }

    /// <summary>The mesh's extent along Z, in mm.</summary>
    public double SizeZ_mm { get; init; }

    /// <summary>The warnings the build reported.</summary>
    public List<string> Warnings { get; init; } = [];
}

public partial class WorkpieceService
{
    private readonly object _meshGate = new();
    private object? _meshSource;
    private MeshedGeomBuildReport? _meshReport;
    private readonly List<string> _buildWarnings = [];

    /// <summary>The report of the meshed geometry built from the current raw geometry, or null when none is built.</summary>
    public MeshedGeomBuildReport? BuiltMeshedGeomReport
    {
        get
        {
            lock (_meshGate)
                return _meshSource != null && ReferenceEquals(_meshSource, _owner.Workpiece?.InitGeom) ? _meshReport : null;
        }
    }

    /// <summary>Forgets the warnings of earlier builds: the next build's report holds only its own.</summary>
    public void ResetBuildWarnings()
    {
        lock (_meshGate)
            _buildWarnings.Clear();
    }

    /// <summary>
    /// The meshed geometry of the workpiece's raw geometry: the one built for the current raw geometry, or a mesh
    /// built now from the raw geometry's triangles, placed by its transformers. Null, with the reason reported, when
    /// there is no raw geometry or it gives no mesh.
    /// </summary>
    public NativeTopoStl3d? GetOrBuildMeshedGeom(CancellationToken token, IProgress<object>? progress)
    {
        var workpiece = _owner.Workpiece;
        var raw = workpiece?.InitGeom;
        lock (_meshGate)
        {
            if (raw == null)
            {
                Warn("MeshedGeom--NoRawGeom", "The workpiece has no raw geometry to mesh.");
                return null;
            }
            if (_meshReport != null && ReferenceEquals(_meshSource, raw) && MeshedGeom is NativeTopoStl3d built)
                return built;
            token.ThrowIfCancellationRequested();
            var stl = (raw as IGetStl)?.GetStl();
            if (stl == null || stl.Tris.Count == 0)
            {
                Warn("MeshedGeom--NoMesh", $"The raw geometry ({KindNameUtil.KindName(raw)}) gives no mesh to build from.");
                return null;
            }
            var mesh = new NativeTopoStl3d(stl);
            var size = stl.GetBox3d().Size;
            (MeshedGeom as IDisposable)?.Dispose();
            MeshedGeom = mesh;
            _meshSource = raw;
            _meshReport = new MeshedGeomBuildReport
            {
                SourceKind = KindNameUtil.KindName(raw),
                Resolution_mm = workpiece!.InitResolution,
                TriangleCount = mesh.TriCount,
                SizeX_mm = size.x,
                SizeY_mm = size.y,
                SizeZ_mm = size.z,
                Warnings = [.. _buildWarnings],
            };
            return mesh;
        }

        void Warn(string id, string text)
        {
            _buildWarnings.Add(text);
            progress?.Report(new Message(Severity.WARNING, Category.Configuration, id, text));
        }
    }

    /// <summary>Drops the meshed geometry built from the raw geometry: the next build makes it anew.</summary>
    public void ClearRawGeomCache()
    {
        lock (_meshGate)
        {
            (MeshedGeom as IDisposable)?.Dispose();
            MeshedGeom = null;
            InitSolid = null;
            _meshSource = null;
            _meshReport = null;
        }
    }

    /// <summary>Drops what was made from the ideal geometry.</summary>
    public void ClearIdealGeomCache() => IdealSolid = null;

    /// <summary>The radius (mm) the difference overlay is drawn at (one storage with <see cref="LocalProjectService.DiffVisualRadius_mm"/>).</summary>
    public double DiffVisualRadius_mm
    {
        get => _owner.DiffVisualRadius_mm;
        set => _owner.DiffVisualRadius_mm = value;
    }

    /// <summary>The radius (mm) the difference is detected at: the visual radius.</summary>
    public double DetectionRadius_mm => DiffVisualRadius_mm;
}
