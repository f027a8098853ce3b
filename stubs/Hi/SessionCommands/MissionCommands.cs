// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.ComponentModel;
using Hi.NcOpt;
using Hi.Numerical.MachiningMotionResolutionUtils;

namespace Hi.SessionCommands;

/// <summary>The session settings of older missions in one command: meshed geometry, resolutions, collision, pause and physics.
/// Kept for the projects that hold it; the palette offers the separate commands instead.</summary>
public class PreSettingCommand : ISessionCommand
{
    /// <summary>The workpiece's meshed geometry is read from <see cref="MeshedGeomFile"/>.</summary>
    [CommandField]
    public bool EnableReadMeshedGeom { get; set; }

    /// <summary>The meshed geometry file read when <see cref="EnableReadMeshedGeom"/>.</summary>
    [CommandField(Path = CommandPathKind.Read)]
    public string? MeshedGeomFile { get; set; } = "";

    /// <summary>The machining resolution of the cutting simulation.</summary>
    [CommandField(Unit = "mm")]
    public double MachiningResolution_mm { get; set; } = 0.1;

    /// <summary>How motions are cut into steps.</summary>
    public IMachiningMotionResolution? MachiningMotionResolution { get; set; } = new FeedPerCycleMachiningMotionResolution();

    /// <summary>Collisions are detected.</summary>
    [CommandField]
    public bool EnableCollisionDetection { get; set; } = true;

    /// <summary>The play pauses on a failure.</summary>
    [CommandField]
    public bool EnablePauseOnFailure { get; set; } = true;

    /// <summary>Cutting physics are computed (with the physics licence).</summary>
    [CommandField(PhysicsLicenseGated = true)]
    public bool EnablePhysics { get; set; }
}

/// <summary>Sets the machining resolution of the cutting simulation.</summary>
[CommandCatalog(CommandCategory.Setting, 0), DisplayName("Machining Resolution")]
public class MachiningResolutionCommand : ISessionCommand
{
    /// <summary>The machining resolution.</summary>
    [CommandField(Unit = "mm")]
    public double MachiningResolution_mm { get; set; } = 0.1;
}

/// <summary>Sets how motions are cut into steps.</summary>
[CommandCatalog(CommandCategory.Setting, 1), DisplayName("Motion Resolution")]
public class MachiningMotionResolutionCommand : ISessionCommand
{
    /// <summary>How motions are cut into steps.</summary>
    public IMachiningMotionResolution? MachiningMotionResolution { get; set; } = new FeedPerCycleMachiningMotionResolution();
}

/// <summary>Sets the options of NC optimisation.</summary>
[CommandCatalog(CommandCategory.Setting, 2, Aliases = ["Optimization"]), DisplayName("NC Optimization Options")]
public class NcOptOptionCommand : ISessionCommand
{
    /// <summary>The options; null keeps the session's.</summary>
    public NcOptOption? NcOptOption { get; set; } = new();
}

/// <summary>What is done after the play: the files written from its steps and the geometry difference.</summary>
[CommandCatalog(CommandCategory.Output, 0), DisplayName("After Operation")]
public class PostExecutionCommand : ISessionCommand
{
    /// <summary>The step files are written.</summary>
    [CommandField]
    public bool EnableWriteStepFiles { get; set; }

    /// <summary>The name template of the step files.</summary>
    [CommandField(Path = CommandPathKind.Write, Tokens = ["[NcName]"])]
    public string? StepFileTemplate { get; set; } = "Output/[NcName]-Step.csv";

    /// <summary>The shot files are written.</summary>
    [CommandField]
    public bool EnableWriteShotFiles { get; set; }

    /// <summary>The name template of the shot files.</summary>
    [CommandField(Path = CommandPathKind.Write, Tokens = ["[NcName]"])]
    public string? ShotFileTemplate { get; set; } = "Output/[NcName]-Shot.csv";

    /// <summary>The time between shots.</summary>
    [CommandField(Unit = "ms")]
    public double ShotFileTimeResolution_ms { get; set; } = 1;

    /// <summary>The optimised NC files are written.</summary>
    [CommandField(PhysicsLicenseGated = true)]
    public bool EnableOptimizeToFiles { get; set; }

    /// <summary>The name template of the optimised NC files.</summary>
    [CommandField(Path = CommandPathKind.Write, Tokens = ["[NcName]"])]
    public string? OptimizationFileTemplate { get; set; } = "Output/Opt-[NcName]";

    /// <summary>The CL files are converted to NC files.</summary>
    [CommandField]
    public bool EnableConvertClToNcFiles { get; set; }

    /// <summary>The name template of the converted NC files.</summary>
    [CommandField(Path = CommandPathKind.Write, Tokens = ["[NcName]"])]
    public string? ClToNcFileTemplate { get; set; } = "Output/[NcName].nc";

    /// <summary>The difference of the machined and the ideal geometry is computed.</summary>
    [CommandField]
    public bool EnableGeomDiff { get; set; }

    /// <summary>The radius the geometry difference is looked for within.</summary>
    [CommandField(Unit = "mm")]
    public double GeomDiffDetectRadius_mm { get; set; } = 1;
}

/// <summary>Writes the steps of the play to files.</summary>
[CommandCatalog(CommandCategory.Output, 1), DisplayName("Write Step Files")]
public class WriteStepFilesCommand : ISessionCommand
{
    /// <summary>The name template of the files.</summary>
    [CommandField(Path = CommandPathKind.Write, Tokens = ["[NcName]"])]
    public string? RelFileTemplate { get; set; } = "Output/[NcName]-Step.csv";
}

/// <summary>Writes the shots (the play sampled in time) to files.</summary>
[CommandCatalog(CommandCategory.Output, 2), DisplayName("Write Shot Files")]
public class WriteShotFilesCommand : ISessionCommand
{
    /// <summary>The name template of the files.</summary>
    [CommandField(Path = CommandPathKind.Write, Tokens = ["[NcName]"])]
    public string? RelFileTemplate { get; set; } = "Output/[NcName]-Shot.csv";
}

/// <summary>Writes the optimised NC files.</summary>
[CommandCatalog(CommandCategory.Output, 3), DisplayName("Optimize To Files")]
public class OptimizeToFilesCommand : ISessionCommand
{
    /// <summary>The name template of the files.</summary>
    [CommandField(Path = CommandPathKind.Write, Tokens = ["[NcName]"])]
    public string? RelFileTemplate { get; set; } = "Output/Opt-[NcName]";
}

/// <summary>What a <see cref="RecordMeshedGeomCommand"/> does with its file.</summary>
public enum RecordMeshedGeomActionEnum
{
    /// <summary>Nothing: the session keeps its own geometry.</summary>
    Nothing,
    /// <summary>The geometry is read from the file.</summary>
    Load,
    /// <summary>The geometry is written to the file.</summary>
    WriteOut,
    /// <summary>The geometry is read from the file when it is there, else written to it.</summary>
    LoadOrWriteOut,
}

/// <summary>Reads or writes the workpiece's meshed geometry.</summary>
[CommandCatalog(CommandCategory.Geometry, 0), DisplayName("Record Meshed Geometry")]
public class RecordMeshedGeomCommand : ISessionCommand
{
    /// <summary>What is done with the file.</summary>
    [CommandField(Label = "Action")]
    public RecordMeshedGeomActionEnum MainActionEnum { get; set; } = RecordMeshedGeomActionEnum.LoadOrWriteOut;

    /// <summary>The geometry file.</summary>
    [CommandField(Path = CommandPathKind.Write, Label = "File")]
    public string? RelFile { get; set; } = "Cache/MeshedGeom.bin";
}

/// <summary>Exports the workpiece's meshed geometry as STL.</summary>
[CommandCatalog(CommandCategory.Geometry, 1), DisplayName("Export Meshed Geometry To STL")]
public class ExportMeshedGeomToStlCommand : ISessionCommand
{
    /// <summary>The STL file.</summary>
    [CommandField(Path = CommandPathKind.Write, Extensions = [".stl"], Label = "File")]
    public string? RelFile { get; set; } = "Output/MeshedGeom.stl";

    /// <summary>The resolution of the exported mesh.</summary>
    [CommandField(Unit = "mm")]
    public double Resolution_mm { get; set; } = 0.1;

    /// <summary>How many neighbour levels the mesh is balanced over.</summary>
    [CommandField]
    public int BalanceNeighbourLevels { get; set; } = 1;
}

/// <summary>What a <see cref="RecordNcResultCommand"/> does.</summary>
public enum RecordNcResultActionEnum
{
    /// <summary>Recording begins into a new result folder.</summary>
    BeginRecording,
    /// <summary>Recording ends.</summary>
    EndRecording,
}

/// <summary>Records the play's results into a result folder.</summary>
[CommandCatalog(CommandCategory.Result, 0), DisplayName("Record NC Result")]
public class RecordNcResultCommand : ISessionCommand
{
    /// <summary>What is done.</summary>
    [CommandField]
    public RecordNcResultActionEnum Action { get; set; }

    /// <summary>The result folder's name template; empty for "Output/results/[NcName]-[timestamp]".</summary>
    [CommandField(Path = CommandPathKind.Folder, Tokens = ["[NcName]", "[timestamp]"], EmptyLabel = "Output/results/[NcName]-[timestamp]", Label = "Result Folder")]
    public string? RelDirectoryTemplate { get; set; } = "";
}

/// <summary>What a <see cref="ReviewNcResultCommand"/> does.</summary>
public enum ReviewNcResultActionEnum
{
    /// <summary>A recorded result is opened for review.</summary>
    Open,
    /// <summary>The review is closed.</summary>
    Close,
}

/// <summary>Opens or closes the review of a recorded result.</summary>
[CommandCatalog(CommandCategory.Result, 1), DisplayName("Review NC Result")]
public class ReviewNcResultCommand : ISessionCommand
{
    /// <summary>What is done.</summary>
    [CommandField]
    public ReviewNcResultActionEnum Action { get; set; }

    /// <summary>The result folder; empty for the latest at the run.</summary>
    [CommandField(Path = CommandPathKind.Folder, EmptyLabel = "Latest at run", Label = "Result Folder")]
    public string? RelResultDirectory { get; set; } = "";
}

/// <summary>Maps a series of measured values from a CSV file onto the steps.</summary>
[CommandCatalog(CommandCategory.Mapping, 0), DisplayName("Map Series By CSV File")]
public class MapSeriesByCsvFileCommand : ISessionCommand
{
    /// <summary>The CSV file.</summary>
    [CommandField(Path = CommandPathKind.Read, Extensions = [".csv"], Label = "File")]
    public string? RelFile { get; set; } = "";
}

/// <summary>Maps single measured values from a CSV file onto the steps.</summary>
[CommandCatalog(CommandCategory.Mapping, 1), DisplayName("Map Single By CSV File")]
public class MapSingleByCsvFileCommand : ISessionCommand
{
    /// <summary>The CSV file.</summary>
    [CommandField(Path = CommandPathKind.Read, Extensions = [".csv"], Label = "File")]
    public string? RelFile { get; set; } = "";
}

/// <summary>Estimates the tool's setup angle from measured shots and known cutting parameters.</summary>
[CommandCatalog(CommandCategory.Mapping, 2), DisplayName("Setup Angle Estimation")]
public class SetupAngleEstimationCommand : ISessionCommand
{
    /// <summary>The measured shot file.</summary>
    [CommandField(Path = CommandPathKind.Read, Extensions = [".csv"])]
    public string? ShotRelFile { get; set; } = "";

    /// <summary>The known cutting parameter file.</summary>
    [CommandField(Path = CommandPathKind.Read, Extensions = [".csv"])]
    public string? KnownParaRelFile { get; set; } = "";

    /// <summary>The file the estimate is written to.</summary>
    [CommandField(Path = CommandPathKind.Write, Extensions = [".csv"])]
    public string? DstRelFile { get; set; } = "Output/SetupAngle.csv";
}
