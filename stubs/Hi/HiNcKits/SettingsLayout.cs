// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Hi.HiNcKits;

/// <summary>One thing the settings layout did or could not do at the start, for the log; a warning is also
/// raised as a host notice.</summary>
/// <param name="Text">The note in a sentence.</param>
/// <param name="IsWarning">True when the layout is not finished: something the start needed was not done.</param>
public sealed record SettingsLayoutNote(string Text, bool IsWarning);

/// <summary>
/// The local settings files in a data directory: <c>appsettings.local.json</c> for the computer and
/// <c>appsettings.local.{Environment}.json</c> for one station. They are JSON with comments, read by the
/// configuration after the settings shipped with the program. This class lays out the data directory, reads a
/// setting from such a file, and writes a <c>ProxyConfig</c> key into one while keeping its comments.
/// </summary>
public static class SettingsLayout
{
    /// <summary>The computer's local settings file in the data directory.</summary>
    public const string LocalSettingsFileName = "appsettings.local.json";

    /// <summary>The marker of a comment <see cref="WriteProxyConfigKey"/> wrote: a later save replaces it.</summary>
    private const string WrittenCommentMarker = "Set by an administrator in the page";

    /// <summary>The options the configuration reads these files with: comments and trailing commas are allowed.</summary>
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>The local settings file a data directory starts with: every key is an example, commented out.</summary>
    public static string Template { get; } = string.Join("\n",
        "// HiNC's local settings for this computer. HiNC reads this file when it starts, after the settings that come",
        "// with the program (appsettings.json in its program folder, which an update replaces): a key here takes their place.",
        "// appsettings.local.<Environment>.json beside this file, where it exists, holds one station's own settings and is",
        "// read after this one. Environment variables and the command line are read last and take the place of both files.",
        "// The file is JSON with comments. A key written twice is refused: HiNC does not start on such a file.",
        "{",
        "  // Examples: remove the // in front of a block to use it.",
        "  //",
        "  // The Admin directory: HiNC's projects and its cache.",
        "  // \"ProxyConfig\": {",
        "  //   \"AdminDirectory\": \"D:\\\\HiNC-Admin\"",
        "  // },",
        "  //",
        "  // The address HiNC listens on.",
        "  // \"Kestrel\": { \"Endpoints\": { \"Http\": { \"Url\": \"http://localhost:5000\" } } },",
        "  //",
        "  // Update servers, tried by Priority (lowest first): a web address or a folder holding hinc-versions.json.",
        "  // \"Update\": { \"Servers\": { \"Office\": { \"Url\": \"\\\\\\\\fileserver\\\\HiNC-Updates\", \"Priority\": 0 } } },",
        "  //",
        "  // Whether HiNC opens the browser when it starts.",
        "  // \"HiNC\": { \"OpenBrowser\": true }",
        "}",
        "");

    /// <summary>
    /// Lays out the data directory: creates it and, when the computer's local settings file is missing, writes
    /// <see cref="Template"/> there. Returns what was done; what could not be done is a warning.
    /// </summary>
    /// <param name="dataDirectory">The data directory, a full path.</param>
    public static IReadOnlyList<SettingsLayoutNote> Prepare(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);
        var notes = new List<SettingsLayoutNote>();
        try
        {
            Directory.CreateDirectory(dataDirectory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            notes.Add(new SettingsLayoutNote(
                $"The data directory {dataDirectory} could not be made ({e.Message}): HiNC runs on the settings of its " +
                "program folder, and the page cannot save settings.", true));
            return notes;
        }

        string local = Path.Combine(dataDirectory, LocalSettingsFileName);
        if (File.Exists(local))
            return notes;
        try
        {
            WriteAtomically(local, Template);
            notes.Add(new SettingsLayoutNote(
                $"The local settings file {local} was written from its template; its examples are commented out.", false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            notes.Add(new SettingsLayoutNote(
                $"The local settings file {local} could not be written ({e.Message}): HiNC runs on the settings of its " +
                "program folder.", true));
        }
        return notes;
    }

    /// <summary>
    /// Reads one setting from the text of a settings file as the configuration would: <paramref name="key"/> is a
    /// configuration path (<c>ProxyConfig:AdminDirectory</c>), names match ignoring case. True when the file sets
    /// the key to a value (a JSON null gives a null value); false when the key is absent, names a section, or the
    /// text is not JSON.
    /// </summary>
    public static bool TryReadSetting(string json, string key, out string? value)
    {
        value = null;
        if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, ReadOptions);
            JsonElement current = document.RootElement;
            foreach (string segment in key.Split(':'))
            {
                if (current.ValueKind == JsonValueKind.Object)
                {
                    JsonElement? found = null;
                    foreach (JsonProperty property in current.EnumerateObject())
                    {
                        if (string.Equals(property.Name, segment, StringComparison.OrdinalIgnoreCase))
                            found = property.Value;
                    }
                    if (found is not { } next)
                        return false;
                    current = next;
                }
                else if (current.ValueKind == JsonValueKind.Array && int.TryParse(segment, out int index)
                         && index >= 0 && index < current.GetArrayLength())
                {
                    current = current[index];
                }
                else
                {
                    return false;
                }
            }

            switch (current.ValueKind)
            {
                case JsonValueKind.Object:
                case JsonValueKind.Array:
                case JsonValueKind.Undefined:
                    return false;
                case JsonValueKind.Null:
                    return true;
                case JsonValueKind.String:
                    value = current.GetString();
                    return true;
                default:
                    // Numbers and booleans read as the configuration reads them.
                    value = current.ToString();
                    return true;
            }
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// <para>Writes <c>ProxyConfig:<paramref name="key"/></c> = <paramref name="value"/> into
    /// <paramref name="settingsFile"/>, a settings file of <paramref name="dataDirectory"/>, with
    /// <paramref name="comment"/> above the key. The rest of the file, comments included, is kept: an existing key
    /// gets the new value (a comment an earlier save wrote above it is replaced), a missing key is written first in
    /// its <c>ProxyConfig</c> section, and a missing section first in the file, above the template's examples.</para>
    /// <para>A missing file is made: from <see cref="Template"/> when <paramref name="aboveTemplate"/>, else as a
    /// file holding only the key. The file is replaced in one step, and only when the result reads back.</para>
    /// </summary>
    /// <returns>Null when the key was written; otherwise why it was not, and the file is as it was.</returns>
    public static string? WriteProxyConfigKey(string dataDirectory, string settingsFile, string key, string value,
        string comment, bool aboveTemplate)
    {
        if (string.IsNullOrEmpty(dataDirectory) || string.IsNullOrEmpty(settingsFile))
            return "no settings file is named";
        if (string.IsNullOrWhiteSpace(key) || key.Contains(':'))
            return $"\"{key}\" is not a key of the ProxyConfig section";
        try
        {
            string data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDirectory));
            string file = Path.GetFullPath(settingsFile);
            string? folder = Path.GetDirectoryName(file);
            if (folder is null || !string.Equals(Path.TrimEndingDirectorySeparator(folder), data,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return $"{file} is not a settings file of the data directory {data}";

            Directory.CreateDirectory(data);
            string text = File.Exists(file) ? File.ReadAllText(file) : aboveTemplate ? Template : "{\n}\n";
            string? problem = Edit(text, key, value, comment ?? "", out string edited);
            if (problem is not null)
                return $"{file}: {problem}";

            string? duplicate = FindDuplicateKey(edited);
            if (duplicate is not null)
                return $"{file} would name {duplicate} twice, and HiNC does not start on such a file; mend it by hand";
            if (!TryReadSetting(edited, "ProxyConfig:" + key, out string? readBack) || readBack != value)
                return $"{file} did not read back ProxyConfig:{key} after the edit; it is left as it was";

            WriteAtomically(file, edited);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                      or NotSupportedException or System.Security.SecurityException)
        {
            return e.Message;
        }
    }

    /// <summary>The edit of <see cref="WriteProxyConfigKey"/> on the text; null, with the result, when it could be made.</summary>
    private static string? Edit(string text, string key, string value, string comment, out string edited)
    {
        edited = text;
        string newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        int rootOpen = -1, rootMembers = 0;
        int sectionName = -1, sectionOpen = -1, sectionMembers = 0;
        int keyName = -1, valueStart = -1, valueEnd = -1;
        try
        {
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                return "the file does not hold a JSON object";
            rootOpen = (int)reader.TokenStartIndex;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                // A property of the root object.
                string name = reader.GetString()!;
                int nameStart = (int)reader.TokenStartIndex;
                rootMembers++;
                reader.Read();
                if (!string.Equals(name, "ProxyConfig", StringComparison.OrdinalIgnoreCase))
                {
                    reader.Skip();
                    continue;
                }
                if (sectionName >= 0)
                    return "it names ProxyConfig twice; mend it by hand";
                if (reader.TokenType != JsonTokenType.StartObject)
                    return "its ProxyConfig is not a section ({ … }); mend it by hand";
                sectionName = nameStart;
                sectionOpen = (int)reader.TokenStartIndex;
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    string member = reader.GetString()!;
                    int memberStart = (int)reader.TokenStartIndex;
                    sectionMembers++;
                    reader.Read();
                    bool isKey = string.Equals(member, key, StringComparison.OrdinalIgnoreCase);
                    if (isKey && keyName >= 0)
                        return $"it names ProxyConfig:{key} twice; mend it by hand";
                    if (isKey)
                    {
                        keyName = memberStart;
                        valueStart = (int)reader.TokenStartIndex;
                    }
                    reader.Skip();
                    if (isKey)
                        valueEnd = (int)reader.BytesConsumed;
                }
            }
        }
        catch (JsonException e)
        {
            return $"the file is not JSON ({e.Message}); mend it by hand";
        }
        catch (InvalidOperationException e)
        {
            return $"the file is not JSON ({e.Message}); mend it by hand";
        }

        string literal = JsonSerializer.Serialize(value, new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
        string keyLiteral = JsonSerializer.Serialize(key);
        int Chars(int byteIndex) => Encoding.UTF8.GetCharCount(bytes, 0, byteIndex);

        if (keyName >= 0)
        {
            // The key is there: its value is replaced, and the comment above it with the new one.
            int nameAt = Chars(keyName);
            string indent = IndentAt(text, nameAt);
            int lineStart = LineStart(text, nameAt);
            int commentStart = EarlierWrittenComment(text, lineStart);
            string before = text[..commentStart];
            string between = text[lineStart..Chars(valueStart)];
            string after = text[Chars(valueEnd)..];
            // On a line that holds more than the key (`"ProxyConfig": { "AdminDirectory": … }`), the comment goes above that line.
            edited = before + CommentLines(comment, indent, newline) + between + literal + after;
            return null;
        }

        if (sectionOpen >= 0)
        {
            // The section is there without the key: the key comes first in it.
            int openAt = Chars(sectionOpen) + 1;
            string indent = IndentAt(text, Chars(sectionName)) + "  ";
            edited = text[..openAt] + newline + CommentLines(comment, indent, newline) + indent + keyLiteral + ": " +
                     literal + (sectionMembers > 0 ? "," : newline + IndentAt(text, Chars(sectionName))) + text[openAt..];
            return null;
        }

        {
            // No section: it comes first in the file, above the template's examples, the comment above the key.
            int openAt = Chars(rootOpen) + 1;
            const string indent = "  ";
            edited = text[..openAt] + newline +
                     indent + "\"ProxyConfig\": {" + newline +
                     CommentLines(comment, indent + indent, newline) +
                     indent + indent + keyLiteral + ": " + literal + newline +
                     indent + "}" + (rootMembers > 0 ? "," : "") + text[openAt..];
            return null;
        }
    }

    /// <summary>The comment as <c>//</c> lines at the indent, each ended.</summary>
    private static string CommentLines(string comment, string indent, string newline)
    {
        if (string.IsNullOrWhiteSpace(comment))
            return "";
        var lines = comment.Replace("\r\n", "\n").Split('\n');
        var sb = new StringBuilder();
        foreach (string line in lines)
            sb.Append(indent).Append("// ").Append(line.TrimEnd()).Append(newline);
        return sb.ToString();
    }

    /// <summary>Where the line holding <paramref name="index"/> starts.</summary>
    private static int LineStart(string text, int index)
    {
        int newline = index > 0 ? text.LastIndexOf('\n', index - 1) : -1;
        return newline + 1;
    }

    /// <summary>The white space that starts the line holding <paramref name="index"/>.</summary>
    private static string IndentAt(string text, int index)
    {
        int start = LineStart(text, index);
        int end = start;
        while (end < text.Length && end < index && (text[end] == ' ' || text[end] == '\t'))
            end++;
        return text[start..end];
    }

    /// <summary>
    /// The start of the comment an earlier save wrote directly above the line at <paramref name="lineStart"/>:
    /// the run of <c>//</c> lines above it, from the line carrying the marker on; the line start itself when there
    /// is none.
    /// </summary>
    private static int EarlierWrittenComment(string text, int lineStart)
    {
        int start = lineStart;
        int found = lineStart;
        while (start > 0)
        {
            int previous = LineStart(text, start - 1);
            string line = text[previous..start].Trim();
            if (!line.StartsWith("//", StringComparison.Ordinal))
                break;
            start = previous;
            if (line.Contains(WrittenCommentMarker, StringComparison.Ordinal))
                found = previous;
        }
        return found;
    }

    /// <summary>The first key an object of the text names twice (ignoring case, as the configuration does), as a
    /// configuration path; null when there is none or the text is not JSON.</summary>
    private static string? FindDuplicateKey(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, ReadOptions);
            return Duplicate(document.RootElement, "");
        }
        catch (JsonException)
        {
            return null;
        }

        static string? Duplicate(JsonElement element, string path)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    string child = path.Length == 0 ? property.Name : path + ":" + property.Name;
                    if (!seen.Add(property.Name))
                        return child;
                    if (Duplicate(property.Value, child) is { } found)
                        return found;
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                int index = 0;
                foreach (JsonElement item in element.EnumerateArray())
                {
                    if (Duplicate(item, path + ":" + index++) is { } found)
                        return found;
                }
            }
            return null;
        }
    }

    /// <summary>Writes the text beside the file first and then moves it over the file, so a reader sees the old
    /// file or the new one, never half of one.</summary>
    private static void WriteAtomically(string file, string text)
    {
        string temporary = file + $".{Environment.ProcessId}.tmp";
        try
        {
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            File.Move(temporary, file, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}
