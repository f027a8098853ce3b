// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Hi.Common.XmlUtils;

namespace Hi.MachiningProcs;

/// <summary>A project file that another project operation is using.</summary>
public class ProjectFileBusyException : IOException
{
    /// <summary>Creates the exception.</summary>
    public ProjectFileBusyException(string message, Exception? inner = null) : base(message, inner) { }
}

public partial class LocalProjectService
{
    private int _projectFileOps;

    /// <summary>Runs a project file operation; a second one while one runs is refused as busy.</summary>
    private void WithProjectFile(string what, Action action)
    {
        if (Interlocked.Exchange(ref _projectFileOps, 1) != 0)
            throw new ProjectFileBusyException($"The project file is busy: another project operation runs ({what} refused).");
        try
        {
            action();
        }
        // Windows' sharing and lock violations; on Linux the lock .NET takes for FileShare.None refuses with EWOULDBLOCK (11).
        catch (IOException ex) when (ex is not PathRefusedException and not ProjectFileBusyException && ex.HResult is 32 or 33 or -2147024864 or 11)
        {
            throw new ProjectFileBusyException($"The project file is in use ({what}): {ex.Message}", ex);
        }
        finally
        {
            Volatile.Write(ref _projectFileOps, 0);
        }
    }

    /// <summary>Replaces the open project, marking a project change in flight meanwhile.</summary>
    private void ChangeProject(MachiningProject? project, string? path)
    {
        using (BeginProjectChange())
            SetProject(project, path);
    }

    private static void WriteProjectFile(MachiningProject project, string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        project.BaseDirectory = directory;
        var xml = project.MakeXmlSource(directory, Path.GetFileName(path), false);
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        xml.Save(stream);
    }

    /// <summary>Creates a project at <paramref name="projectPath"/>, writes its file and opens it.</summary>
    public void NewProject(string projectPath) => WithProjectFile("new", () =>
    {
        var project = new MachiningProject();
        WriteProjectFile(project, projectPath);
        ChangeProject(project, projectPath);
    });

    /// <summary>Reads and opens the project file at <paramref name="projectPath"/>.</summary>
    public void LoadProject(string projectPath, IProgress<object>? progress = null) => WithProjectFile("load", () =>
    {
        MachiningProject.Reg();
        var project = XFactory.GenByFile<MachiningProject>(Path.GetDirectoryName(projectPath)!, Path.GetFileName(projectPath), progress, true)
            ?? throw new InvalidDataException($"{projectPath} holds no machining project.");
        project.BaseDirectory = Path.GetDirectoryName(projectPath);
        progress?.Report(new Message(Severity.INFO, Category.General, "Project--Loaded", "Project {0} loaded.", Path.GetFileName(projectPath)));
        ChangeProject(project, projectPath);
    });

    /// <summary>Writes the open project to its file.</summary>
    public void SaveProject() => WithProjectFile("save", () =>
    {
        var project = MachiningProject ?? throw new InvalidOperationException("No project is open.");
        WriteProjectFile(project, MachiningProjectPath!);
    });

    /// <summary>Opens the open project's file again.</summary>
    public void ReloadProject(IProgress<object>? progress = null)
        => LoadProject(MachiningProjectPath ?? throw new InvalidOperationException("No project is open."), progress);

    /// <summary>Writes the open project to <paramref name="projectPath"/> and keeps working there (the project stays the same).</summary>
    public void SaveAsProject(string projectPath) => WithProjectFile("save-as", () =>
    {
        var project = MachiningProject ?? throw new InvalidOperationException("No project is open.");
        WriteProjectFile(project, projectPath);
        SetProjectPath(projectPath);
    });

    /// <summary>Closes the open project.</summary>
    public void CloseProject() => WithProjectFile("close", () => ChangeProject(null, null));
}
