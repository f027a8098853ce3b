// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.SessionCommands;

/// <summary>A command of a machining session's mission (the project's player command tree).</summary>
public interface ISessionCommand
{
}

/// <summary>The kind of file an <see cref="NcFileCommand"/> plays.</summary>
public enum NcKind
{
    /// <summary>Not stamped: told by the file's extension.</summary>
    Unspecified,
    /// <summary>An NC program (G code).</summary>
    Nc,
    /// <summary>A cutter location source file (APT, CLSF).</summary>
    Cl,
    /// <summary>A table of positions (CSV).</summary>
    Csv,
}

/// <summary>Tells the kind of a file.</summary>
public static class NcKindUtil
{
    /// <summary>The kind of a file by its extension: .csv is CSV; .cls, .clsf and .apt are CL; anything else NC.</summary>
    public static NcKind DetectByPath(string? path)
    {
        var extension = Path.GetExtension(path ?? "").ToLowerInvariant();
        return extension switch
        {
            ".csv" => NcKind.Csv,
            ".cls" or ".clsf" or ".apt" => NcKind.Cl,
            _ => NcKind.Nc,
        };
    }
}

/// <summary>An entry of a <see cref="ListCommand"/>: a command and whether it runs.</summary>
public class EnablingWrapper : ISessionCommand
{
    /// <summary>Creates an enabled entry of no command.</summary>
    public EnablingWrapper()
    {
    }

    /// <summary>Creates an entry of <paramref name="command"/>.</summary>
    public EnablingWrapper(ISessionCommand? command, bool isEnabled = true)
    {
        Command = command;
        IsEnabled = isEnabled;
    }

    /// <summary>The wrapped command.</summary>
    public ISessionCommand? Command { get; set; }

    /// <summary>Whether the command runs.</summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>A titled list of commands run in order.</summary>
public class ListCommand : ISessionCommand
{
    /// <summary>The list's title.</summary>
    public string? Title { get; set; }

    /// <summary>The entries, in run order.</summary>
    public List<EnablingWrapper> CommandEntryList { get; set; } = [];
}

/// <summary>Plays an NC file.</summary>
public class NcFileCommand : ISessionCommand
{
    /// <summary>The file's path, relative to the project's folder or absolute.</summary>
    public string? NcFile { get; set; }

    /// <summary>The file's stamped kind; <see cref="NcKind.Unspecified"/> tells it by its extension.</summary>
    public NcKind NcKind { get; set; }
}

/// <summary>Plays NC code written in the mission itself.</summary>
public class NcCodeCommand : ISessionCommand
{
    /// <summary>The code's title: the name its lines are played under.</summary>
    public string? Title { get; set; }

    /// <summary>The NC code.</summary>
    public string? NcText { get; set; }
}

/// <summary>Runs a C# script with the session shell as its globals.</summary>
public class ScriptCommand : ISessionCommand
{
    /// <summary>The script's title.</summary>
    public string? ScriptTitle { get; set; }

    /// <summary>The script's C# text.</summary>
    public string? ScriptText { get; set; }
}

/// <summary>The localized texts of the session commands, as the string localizer reads them.</summary>
public static class Lang
{
}
