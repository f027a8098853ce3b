// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using System.Globalization;

namespace Hi.NcParsers;

/// <summary>An address word of an NC block: a letter and its number.</summary>
/// <param name="Letter">The address letter, upper case.</param>
/// <param name="Value">The number.</param>
/// <param name="Text">The word as written.</param>
/// <param name="Column">The 0-based column of the word in its line.</param>
public readonly record struct NcWord(char Letter, double Value, string Text, int Column);

/// <summary>A part of an NC line that is no word the reader knows.</summary>
/// <param name="Text">The part as written.</param>
/// <param name="Column">The 0-based column in its line.</param>
public readonly record struct NcUnreadable(string Text, int Column);

/// <summary>The words of one NC line, read as ISO G code: address words, comments in parentheses or after a semicolon.</summary>
public sealed class NcBlock
{
    private NcBlock(List<NcWord> words, List<NcUnreadable> unreadable, string? comment, bool blockDelete, bool isProgramDelimiter)
    {
        Words = words;
        Unreadable = unreadable;
        Comment = comment;
        BlockDelete = blockDelete;
        IsProgramDelimiter = isProgramDelimiter;
    }

    /// <summary>The address words in line order.</summary>
    public IReadOnlyList<NcWord> Words { get; }

    /// <summary>The parts the reader could not read.</summary>
    public IReadOnlyList<NcUnreadable> Unreadable { get; }

    /// <summary>The comments of the line joined by spaces, or null.</summary>
    public string? Comment { get; }

    /// <summary>The line starts with the block delete mark '/'.</summary>
    public bool BlockDelete { get; }

    /// <summary>The line is a program delimiter ('%').</summary>
    public bool IsProgramDelimiter { get; }

    /// <summary>The last word of <paramref name="letter"/>, or null.</summary>
    public NcWord? Last(char letter)
    {
        for (var i = Words.Count - 1; i >= 0; i--)
            if (Words[i].Letter == letter)
                return Words[i];
        return null;
    }

    /// <summary>The values of the words of <paramref name="letter"/>, in line order.</summary>
    public IEnumerable<double> All(char letter) => Words.Where(w => w.Letter == letter).Select(w => w.Value);

    /// <summary>Reads one NC line.</summary>
    public static NcBlock Read(string? line)
    {
        line ??= "";
        var words = new List<NcWord>();
        var unreadable = new List<NcUnreadable>();
        var comments = new List<string>();
        var trimmed = line.TrimStart();
        if (trimmed.StartsWith('%'))
            return new NcBlock(words, unreadable, trimmed.Length > 1 ? trimmed[1..].Trim() : null, false, true);
        var blockDelete = false;
        var i = 0;
        while (i < line.Length && char.IsWhiteSpace(line[i]))
            i++;
        if (i < line.Length && line[i] == '/')
        {
            blockDelete = true;
            i++;
        }
        while (i < line.Length)
        {
            var c = line[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }
            if (c == '(')
            {
                var close = line.IndexOf(')', i + 1);
                var end = close < 0 ? line.Length : close;
                comments.Add(line[(i + 1)..end].Trim());
                i = close < 0 ? line.Length : close + 1;
                continue;
            }
            if (c == ';')
            {
                var text = line[(i + 1)..].Trim();
                if (text.Length > 0)
                    comments.Add(text);
                break;
            }
            var start = i;
            if (char.IsAsciiLetter(c))
            {
                var j = i + 1;
                while (j < line.Length && line[j] == ' ')
                    j++;
                var numberStart = j;
                if (j < line.Length && (line[j] == '+' || line[j] == '-'))
                    j++;
                var digits = 0;
                while (j < line.Length && char.IsAsciiDigit(line[j]))
                {
                    j++;
                    digits++;
                }
                if (j < line.Length && line[j] == '.')
                {
                    j++;
                    while (j < line.Length && char.IsAsciiDigit(line[j]))
                    {
                        j++;
                        digits++;
                    }
                }
                var endsWell = j >= line.Length || !(char.IsAsciiDigit(line[j]) || line[j] == '.' || line[j] == '#' || line[j] == '[' || line[j] == '=');
                if (digits > 0 && endsWell
                    && double.TryParse(line.AsSpan(numberStart, j - numberStart).ToString().Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    words.Add(new NcWord(char.ToUpperInvariant(c), value, line[start..j].Trim(), start));
                    i = j;
                    continue;
                }
            }
            // Anything else (macro variables, expressions, keywords) runs to the next blank or comment.
            var k = i + 1;
            while (k < line.Length && !char.IsWhiteSpace(line[k]) && line[k] != '(' && line[k] != ';')
                k++;
            unreadable.Add(new NcUnreadable(line[start..k], start));
            i = k;
        }
        return new NcBlock(words, unreadable, comments.Count > 0 ? string.Join(" ", comments) : null, blockDelete, false);
    }
}
