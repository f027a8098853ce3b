using System.Text.RegularExpressions;

namespace SyleMex_webservice.Ai;

/// <summary>
/// The AI agent's own orders: the chat's prompt plus what acting takes ( one
/// paragraph of it when the person picked reading only ). AgentSystemPrompt.md, built into the
/// assembly, is the source. Reading comes from the assembly, never the disk: the orders must not
/// change while the sender runs.
/// </summary>
public static partial class AgentSystemPrompt
{
    /// <summary>The resource's name in the assembly.</summary>
    public const string ResourceName = "SyleMex_webservice.Ai.AgentSystemPrompt.md";

    /// <summary>The full orders the turn sends: the chat's prompt, then the agent's own words.</summary>
    public static string For(string lang, string mode, bool hands)
    {
        var body = Template.Value;
        // With hands, only the two marker lines go and the text between them stays. Without hands,
        // the markers and everything between them go. The markers must end in "\n", which holds
        // only because Template has already turned every line ending into "\n".
        body = hands ? body.Replace("<!-- hands -->\n", "").Replace("<!-- /hands -->\n", "") : HandsPart().Replace(body, "");
        // Only reading only puts a paragraph here; any other mode turns {{MODE}} into nothing.
        body = body.Replace("{{MODE}}", ModeParagraph(mode, hands));
        return AiChatService.SystemPrompt(lang) + "\n\n" + body.Trim() + "\n";
    }

    private static string ModeParagraph(string mode, bool hands)
    {
        if (mode != AgentTools.ReadOnly) return "";
        return "# The person set you not to act\n\n" +
            "You may read and look things up, and change nothing: call_api takes GET alone" +
            (hands ? ", and you have " + AgentTools.ReadFile + " but no shell and no " + AgentTools.WriteFile : "") + ". " +
            "When a task needs a change, say what you would do, and that the person can let you act with the choice under the input box.";
    }

    /// <summary>
    /// The lazy *? ends each match at the first closing marker, so several hands parts are taken
    /// one by one and the text between them stays. [\s\S] lets a part span lines.
    /// </summary>
    [GeneratedRegex("<!-- hands -->\\n[\\s\\S]*?<!-- /hands -->\\n")]
    private static partial Regex HandsPart();

    /// <summary>The ignore list the orders hold in place of {{GITIGNORE}}.</summary>
    private const string GitIgnore =
        "# HiNC: files a re-simulation writes again stay out of git.\n" +
        "# To keep one, add a line !<path> below, e.g. !Cache/raw.wct; a file deeper inside Cache or Output also needs a !line for each folder above it.\n" +
        "**/Cache/**\n" +
        "**/Output/**\n" +
        "*.wct\n" +
        "*.[cC]ube[tT]ree\n" +
        "*.shot.csv\n" +
        "*.step.csv\n" +
        "*.sqlite\n" +
        "*.sqlite-shm\n" +
        "*.sqlite-wal\n";

    private static readonly Lazy<string> Template = new(() =>
    {
        using var stream = typeof(AgentSystemPrompt).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The resource " + ResourceName + " is missing from the build.");
        using var reader = new StreamReader(stream);
        // Line endings become "\n" before anything else, so the "\n"-bound markers match a
        // resource saved with CRLF. The ignore list loses its last "\n" because the placeholder's
        // own line keeps its ending. Lazy runs this once; if the resource is missing, the
        // exception is kept and thrown again on each use.
        return reader.ReadToEnd().ReplaceLineEndings("\n").Replace("{{GITIGNORE}}", GitIgnore.TrimEnd('\n'));
    });
}
