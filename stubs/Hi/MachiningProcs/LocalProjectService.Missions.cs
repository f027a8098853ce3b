// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Hi.Common.PathUtils;
using Hi.SessionCommands;

namespace Hi.MachiningProcs;

/// <summary>A recorded NC result as its folder's result file describes it.</summary>
public sealed class NcResultEntry
{
    /// <summary>The result's folder.</summary>
    public string Directory { get; init; } = "";

    /// <summary>The result file was read.</summary>
    public bool Opened { get; init; }

    /// <summary>The result file was written by a newer schema than this library reads.</summary>
    public bool IsNewerSchema { get; init; }

    /// <summary>The result file is not a result file.</summary>
    public bool IsNotResultFile { get; init; }

    /// <summary>The NC program's name the result was recorded from.</summary>
    public string? NcName { get; init; }

    /// <summary>When the recording was created.</summary>
    public DateTime CreatedUtc { get; init; }

    /// <summary>How many steps the result holds.</summary>
    public int StepCount { get; init; }

    /// <summary>The recording was finalized.</summary>
    public bool IsFinalized { get; init; }

    /// <summary>The recorded play ran to its end; null when unknown.</summary>
    public bool? PlayCompleted { get; init; }
}

/// <summary>What a result folder a mission names holds now.</summary>
public sealed class NcResultFolderState
{
    /// <summary>The folder's full path.</summary>
    public string Directory { get; init; } = "";

    /// <summary>The folder exists.</summary>
    public bool Exists { get; init; }

    /// <summary>The play records into the folder now (this library's play records no results).</summary>
    public bool IsRecording { get; init; }

    /// <summary>The folder's result is under review.</summary>
    public bool IsUnderReview { get; init; }

    /// <summary>The folder's result file, or null when the folder holds none.</summary>
    public NcResultEntry? Entry { get; init; }
}

public partial class LocalProjectService
{
    /// <summary>The name of the result file in a result folder.</summary>
    public const string NcResultFileName = "NcResult.xml";

    /// <summary>The result file schema this library reads.</summary>
    private const int NcResultSchema = 1;

    private static readonly string[] NcResultTemplateTokens = ["[NcName]", "[timestamp]"];

    private readonly ConditionalWeakTable<MachiningResolutionCommand, object> _chosenResolutions = new();

    /// <summary>Notes that the user chose the resolution of <paramref name="command"/>: the licensed default no longer replaces it.</summary>
    public void MarkMachiningResolutionChosen(MachiningResolutionCommand command) => _chosenResolutions.AddOrUpdate(command, command);

    /// <summary>Gives a command whose resolution the user did not choose the session's resolution
    /// (<see cref="MachiningResolution_mm"/>); without a licence no finer cap holds.</summary>
    public void ApplyLicensedDefault(MachiningResolutionCommand command)
    {
        if (!_chosenResolutions.TryGetValue(command, out _))
            command.MachiningResolution_mm = MachiningResolution_mm;
    }

    /// <summary>The folder a result folder template's last folder is made in ("" for the project's folder).</summary>
    /// <exception cref="ArgumentException">A name part that waits for the run ([NcName], [timestamp]) stands above the last folder.</exception>
    public static string ParentOfNcResultTemplate(string template)
    {
        var segments = (template ?? "").Trim().Replace('\\', '/').TrimEnd('/').Split('/');
        foreach (var segment in segments[..^1])
        {
            if (NcResultTemplateTokens.Any(token => segment.Contains(token, StringComparison.Ordinal)))
                throw new ArgumentException($"The result folder template \"{template}\" holds a name part that waits for the run ({string.Join(", ", NcResultTemplateTokens)}) above its last folder; only the last folder may hold one.", nameof(template));
        }
        return string.Join('/', segments[..^1]);
    }

    /// <summary>Reads the result folder <paramref name="relDirectory"/> names, relative to the open project's folder.</summary>
    /// <exception cref="PathRefusedException">The path policy does not let the folder be read.</exception>
    /// <exception cref="ArgumentException">The text is not a folder path.</exception>
    public NcResultFolderState ReadNcResult(string relDirectory)
    {
        var project = MachiningProject ?? throw new InvalidOperationException("No project is open.");
        if (NcResultTemplateTokens.Any(token => relDirectory.Contains(token, StringComparison.Ordinal)))
            throw new ArgumentException($"\"{relDirectory}\" is a template, not a result folder.", nameof(relDirectory));
        var directory = PathPolicy.Current.Resolve(project.BaseDirectory, relDirectory.Trim(), PathAccess.Read);
        var exists = System.IO.Directory.Exists(directory);
        return new NcResultFolderState
        {
            Directory = directory,
            Exists = exists,
            IsUnderReview = NcResultFolders.IsSameFolder(NcResultReview?.Directory, directory),
            Entry = exists && File.Exists(Path.Combine(directory, NcResultFileName)) ? ReadNcResultEntry(directory) : null,
        };
    }

    private static NcResultEntry ReadNcResultEntry(string directory)
    {
        XElement xml;
        try
        {
            xml = XElement.Load(Path.Combine(directory, NcResultFileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            return new NcResultEntry { Directory = directory, IsNotResultFile = ex is System.Xml.XmlException };
        }
        if (xml.Name.LocalName != "NcResult")
            return new NcResultEntry { Directory = directory, IsNotResultFile = true };
        if ((int?)xml.Attribute("Schema") > NcResultSchema)
            return new NcResultEntry { Directory = directory, IsNewerSchema = true };
        return new NcResultEntry
        {
            Directory = directory,
            Opened = true,
            NcName = (string?)xml.Attribute("NcName"),
            CreatedUtc = DateTime.TryParse((string?)xml.Attribute("CreatedUtc"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var created) ? created : default,
            StepCount = (int?)xml.Attribute("StepCount") ?? 0,
            IsFinalized = (bool?)xml.Attribute("Finalized") ?? false,
            PlayCompleted = (bool?)xml.Attribute("PlayCompleted"),
        };
    }
}
