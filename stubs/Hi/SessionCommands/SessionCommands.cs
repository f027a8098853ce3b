// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.ComponentModel;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;

namespace Hi.SessionCommands;

/// <summary>A command of a machining session's mission (the project's player command tree); it writes itself as XML
/// (its element is named after its type) and is read back through <see cref="XFactory"/>.</summary>
public interface ISessionCommand : IMakeXmlSource
{
    /// <inheritdoc/>
    XElement IMakeXmlSource.MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => SessionCommandXml.Make(this);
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
    /// <summary>Reads an entry from the element <see cref="MakeXmlSource"/> wrote; a command whose element is not
    /// known is reported to <paramref name="progress"/> and left out.</summary>
    /// <param name="src">The entry's element.</param>
    /// <param name="baseDirectory">The folder relative paths are read against.</param>
    /// <param name="dataDirOverride">The folder side files are read from instead of <paramref name="baseDirectory"/>; the commands of this library keep no side files.</param>
    /// <param name="progress">Where problems are reported.</param>
    public EnablingWrapper(XElement src, string? baseDirectory, string? dataDirOverride, IProgress<IMessage>? progress)
        => SessionCommandXml.ReadInto(this, src, baseDirectory, progress);

    /// <summary>The entry as XML: its enabled state and its command.</summary>
    /// <param name="baseDirectory">The folder relative paths are written against.</param>
    /// <param name="dataDirOverride">The folder side files are written to instead of <paramref name="baseDirectory"/>; the commands of this library keep no side files.</param>
    public XElement MakeXmlSource(string? baseDirectory, string? dataDirOverride) => SessionCommandXml.Make(this);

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
[CommandCatalog(CommandCategory.Flow, 0), DisplayName("List")]
public class ListCommand : ISessionCommand, ITitleCommand
{
    /// <summary>The list's title.</summary>
    [CommandField]
    public string? Title { get; set; }

    /// <inheritdoc/>
    public string GetCommandTitle(ICommandTextSource text) => string.IsNullOrEmpty(Title) ? text[NameUtil.GetSelectionName(GetType())] : Title;

    /// <summary>The entries, in run order.</summary>
    public List<EnablingWrapper> CommandEntryList { get; set; } = [];
}

/// <summary>Plays an NC file.</summary>
[CommandCatalog(CommandCategory.Nc, 0, Aliases = ["G code", "NC program"]), DisplayName("NC File")]
public class NcFileCommand : ISessionCommand, ITitleCommand
{
    /// <summary>The file's path, relative to the project's folder or absolute.</summary>
    [CommandField(Path = CommandPathKind.Read, Label = "NC File")]
    public string? NcFile { get; set; }

    /// <summary>The file's stamped kind; <see cref="NcKind.Unspecified"/> tells it by its extension.</summary>
    [CommandField(Label = "NC Kind")]
    public NcKind NcKind { get; set; }

    /// <inheritdoc/>
    public string GetCommandTitle(ICommandTextSource text)
        => string.IsNullOrEmpty(NcFile) ? text[NameUtil.GetSelectionName(GetType())] : Path.GetFileName(NcFile.Replace('\\', '/'));
}

/// <summary>Plays NC code written in the mission itself.</summary>
[CommandCatalog(CommandCategory.Nc, 1), DisplayName("NC Code")]
public class NcCodeCommand : ISessionCommand, ITitleCommand
{
    /// <summary>The code's title: the name its lines are played under.</summary>
    [CommandField]
    public string? Title { get; set; }

    /// <inheritdoc/>
    public string GetCommandTitle(ICommandTextSource text) => string.IsNullOrEmpty(Title) ? text[NameUtil.GetSelectionName(GetType())] : Title;

    /// <summary>The NC code.</summary>
    public string? NcText { get; set; }
}

/// <summary>Runs a C# script with the session shell as its globals.</summary>
[CommandCatalog(CommandCategory.Flow, 1, Aliases = ["C#", "csx"]), DisplayName("Script")]
public class ScriptCommand : ISessionCommand, ITitleCommand
{
    /// <summary>The script's title.</summary>
    [CommandField(Label = "Title")]
    public string? ScriptTitle { get; set; }

    /// <inheritdoc/>
    public string GetCommandTitle(ICommandTextSource text) => string.IsNullOrEmpty(ScriptTitle) ? text[NameUtil.GetSelectionName(GetType())] : ScriptTitle;

    /// <summary>The script's C# text.</summary>
    public string? ScriptText { get; set; }
}

/// <summary>The localized texts of the session commands, as the string localizer reads them.</summary>
public static class Lang
{
}
