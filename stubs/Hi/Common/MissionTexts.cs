// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using Hi.SessionCommands;

namespace Hi.Common;

/// <summary>Names of types and members as people read them.</summary>
public static class NameUtil
{
    /// <summary>A Pascal-cased name in words: "FeedPerCycle" is "Feed Per Cycle"; runs of capitals stay together ("NcKind" is "Nc Kind").</summary>
    public static string SpacePascalWords(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return "";
        var words = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (c == '_')
            {
                words.Append(' ');
                continue;
            }
            var startsWord = i > 0 && char.IsUpper(c)
                && (!char.IsUpper(name[i - 1]) || i + 1 < name.Length && char.IsLower(name[i + 1]));
            if (startsWord && words.Length > 0 && words[^1] != ' ')
                words.Append(' ');
            words.Append(c);
        }
        return words.ToString().Trim();
    }

    /// <summary>The short name a type is chosen by: its <see cref="DisplayNameAttribute"/>, else its name without "Command" in words.</summary>
    public static string GetSelectionName(Type type)
    {
        var display = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
        if (!string.IsNullOrEmpty(display))
            return display;
        var name = type.Name.EndsWith("Command", StringComparison.Ordinal) && type.Name.Length > "Command".Length
            ? type.Name[..^"Command".Length]
            : type.Name;
        return SpacePascalWords(name);
    }
}

/// <summary>The localized texts of the library.</summary>
public static class ResourceUtil
{
    /// <summary>The texts of <paramref name="culture"/> for the types of <paramref name="type"/>'s library. This library
    /// carries its texts in English only: every key answers itself, whatever the culture.</summary>
    public static ICommandTextSource GenTextSource(CultureInfo culture, Type type) => new KeyTextSource();

    private sealed class KeyTextSource : ICommandTextSource
    {
        public string this[string key] => key ?? "";
    }
}

/// <summary>The mark that sets a resource folder's default file apart: a prefix of its file name.</summary>
public static class ResourceDefaultMarker
{
    /// <summary>The prefix of a default resource file's name.</summary>
    public const string Prefix = "[Default]";

    /// <summary>The file name without the default mark (the name the file is looked up by).</summary>
    public static string StripFileName(string fileName)
        => fileName != null && fileName.StartsWith(Prefix, StringComparison.Ordinal) ? fileName[Prefix.Length..] : fileName!;
}
