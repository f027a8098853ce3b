// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common.Messages;
using Hi.NcParsers;
using Hi.Scripting;
using Microsoft.Extensions.Logging;

namespace Hi.MachiningProcs;

/// <summary>Raised around a change of the open project.</summary>
public delegate void MachiningProjectEventHandler(MachiningProject project, string projectPath);

/// <summary>
/// The local computing core's project service: it holds the open <see cref="MachiningProject"/>, its
/// message sinks and its play. The sinks and event sources exist from construction and are never replaced.
/// </summary>
public partial class LocalProjectService
{
    private readonly ILogger? _logger;

    /// <summary>Creates the service.</summary>
    public LocalProjectService(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>Registers the XML generators of everything a project holds.</summary>
    public static void Reg()
    {
        MachiningProject.Reg();
    }

    /// <summary>The scripting policy this service runs under.</summary>
    public ScriptingPolicy ScriptingPolicy { get; set; } = ScriptingPolicy.LibraryDefault;

    /// <summary>The open project, or null.</summary>
    public MachiningProject? MachiningProject { get; private set; }

    /// <summary>The open project's file path, or null.</summary>
    public string? MachiningProjectPath { get; private set; }

    /// <summary>The open project's folder, or null.</summary>
    public string? ProjectDirectory => MachiningProject == null || MachiningProjectPath == null ? null : Path.GetDirectoryName(MachiningProjectPath);

    /// <summary>Counts project changes: a new, loaded or closed project bumps it.</summary>
    public long ProjectGeneration => Interlocked.Read(ref _projectGeneration);
    private long _projectGeneration;

    /// <summary>Raised before the open project changes.</summary>
    public event MachiningProjectEventHandler? MachiningProjectChanging;

    /// <summary>Raised after the open project changed.</summary>
    public event MachiningProjectEventHandler? MachiningProjectChanged;

    /// <summary>Raised after the open project was saved under another path.</summary>
    public event MachiningProjectEventHandler? MachiningProjectPathChanged;

    /// <summary>The shell's messages.</summary>
    public ShellProgress ShellProgress { get; } = new();

    /// <summary>The NC diagnostics of the run.</summary>
    public MessageSink<NcDiagnostic> NcDiagnosticProgress { get; } = new();

    /// <summary>The NC manipulation diagnostics of the run.</summary>
    public MessageSink<NcDiagnostic> NcManipulationDiagnosticProgress { get; } = new();

    /// <summary>The step diagnostics of the run.</summary>
    public MessageSink<StepDiagnostic> StepDiagnosticProgress { get; } = new();

    /// <summary>Replaces the open project, raising the change events and bumping the generation.</summary>
    protected void SetProject(MachiningProject? project, string? path)
    {
        MachiningProjectChanging?.Invoke(MachiningProject!, MachiningProjectPath!);
        MachiningProject = project;
        MachiningProjectPath = path;
        Interlocked.Increment(ref _projectGeneration);
        MachiningProjectChanged?.Invoke(project!, path!);
    }

    /// <summary>Notes that the open project now lives at <paramref name="path"/>.</summary>
    protected void SetProjectPath(string path)
    {
        MachiningProjectPath = path;
        MachiningProjectPathChanged?.Invoke(MachiningProject!, path);
    }
}
