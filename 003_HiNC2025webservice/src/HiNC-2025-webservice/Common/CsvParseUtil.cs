/*
 * Parses single CSV cells given as UTF-8 bytes into numbers, clock durations and dated timestamps,
 * and returns false instead of throwing on a malformed token. TryParseTime dispatches on the
 * format. Clock formats go to TryParseClock with day 0. Dated formats go to TryParseDateTime,
 * which turns the calendar date into a day count through DaysFromCivil. Both parsers trim first,
 * then move one cursor index through the span with Expect, ReadDigits and ReadFraction, and
 * succeed only if that cursor ends exactly at the span's end.
 */
using System.Buffers.Text;
using System.Globalization;

namespace SyleMex_webservice.Common;

/// <summary>
/// CSVセル1つ分（UTF-8 のバイト列）を読むための low-level の関数群。
///
/// 処理系に共通する規約に従う:
/// <list type="bullet">
/// <item>浮動小数点は <see cref="CultureInfo.InvariantCulture"/>。</item>
/// <item>不正なトークンでは例外を投げず <c>false</c>。</item>
/// </list>
/// </summary>
internal static class CsvCell
{
    /// <summary>
    /// True for the three formats whose cells carry a calendar date; for the other formats
    /// TryParseTime reports day 0.
    /// </summary>
    public static bool IsDated(CsvTimeFormat format) =>
        format is CsvTimeFormat.IsoDateTime or CsvTimeFormat.DateTimeSpace
               or CsvTimeFormat.DateTimeSlash;

    /// <summary>
    /// Only space, tab and carriage return count as blank, so Trim keeps a line feed.
    /// </summary>
    private static bool IsSpace(byte c) => c is (byte)' ' or (byte)'\t' or (byte)'\r';

    public static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> s)
    {
        // a moves forward from the start and b moves back from the end; on an all-blank cell they
        // meet and an empty span is returned.
        int a = 0, b = s.Length;
        while (a < b && IsSpace(s[a])) a++;
        while (b > a && IsSpace(s[b - 1])) b--;
        return s[a..b];
    }

    /// <summary>空白だけ（空セルを含む）のセル。</summary>
    public static bool IsBlank(ReadOnlySpan<byte> s)
    {
        // An empty span has no bytes to test, so it counts as blank.
        foreach (byte c in s) if (!IsSpace(c)) return false;
        return true;
    }

    /// <summary>
    /// NumberStyles.Float with the invariant culture accepts a sign, surrounding white space, a '.'
    /// decimal point and an exponent, but no thousands separators.
    /// </summary>
    public static bool TryParseNumber(ReadOnlySpan<byte> s, out double value) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    // -------------------------------------------------------------
    // 時刻トークン
    // -------------------------------------------------------------

    /// <summary><c>±?H{1,9}:MM:SS(.f{1,})?</c> または <c>±?M{1,9}:SS(.f{1,})?</c>。戻り値は秒。</summary>
    public static bool TryParseClock(ReadOnlySpan<byte> s, bool hoursFirst, out double seconds)
    {
        // NaN is the value seconds holds whenever false is returned.
        seconds = double.NaN;
        s = Trim(s);
        int i = 0;
        bool neg = false;
        // The sign applies to the whole value, so in minutes-first mode "-1:30" gives -90 seconds.
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) { neg = s[i] == '-'; i++; }

        // The leading field takes one to nine digits and has no upper bound, so more than 24 hours
        // or more than 60 minutes is allowed; a colon must follow it.
        if (!ReadDigits(s, ref i, 1, 9, out long lead) || !Expect(s, ref i, (byte)':')) return false;

        double secs;
        if (hoursFirst)
        {
            // Minutes must be below 60, while seconds may be 60 here and in minutes-first mode.
            if (!ReadDigits(s, ref i, 1, 2, out long mm) || mm >= 60) return false;
            if (!Expect(s, ref i, (byte)':')) return false;
            if (!ReadDigits(s, ref i, 1, 2, out long ss) || ss > 60) return false;
            // Example: "1:02:03.5" gives 3600 + 120 + 3 = 3723, and the fraction then adds 0.5 for
            // 3723.5.
            secs = lead * 3600 + mm * 60 + ss;
        }
        else
        {
            if (!ReadDigits(s, ref i, 1, 2, out long ss) || ss > 60) return false;
            secs = lead * 60 + ss;
        }

        if (i < s.Length && s[i] == '.')
        {
            i++;
            if (!ReadFraction(s, ref i, out double f)) return false;
            secs += f;
        }
        // Any byte left after the last field or fraction, such as a third colon group in
        // minutes-first mode, rejects the whole cell.
        if (i != s.Length) return false;
        seconds = neg ? -secs : secs;
        return true;
    }

    /// <summary>日付つき時刻。日は 1970-01-01 からの日数、時刻はその日の秒。</summary>
    public static bool TryParseDateTime(ReadOnlySpan<byte> s, CsvTimeFormat format,
                                        out long day, out double secondsOfDay)
    {
        day = 0; secondsOfDay = double.NaN;
        s = Trim(s);
        // Only the slash format uses '/'; the ISO and space formats both separate date fields with
        // '-'.
        byte datesep = format == CsvTimeFormat.DateTimeSlash ? (byte)'/' : (byte)'-';
        int i = 0;
        // The year must be exactly four digits, because a fifth digit is left unread and then
        // fails the separator check.
        if (!ReadDigits(s, ref i, 4, 4, out long y) || !Expect(s, ref i, datesep)
            || !ReadDigits(s, ref i, 1, 2, out long mo) || mo is < 1 or > 12
            || !Expect(s, ref i, datesep)
            || !ReadDigits(s, ref i, 1, 2, out long d) || d is < 1 or > 31) return false;

        if (format == CsvTimeFormat.IsoDateTime)
        {
            if (!Expect(s, ref i, (byte)'T')) return false;
        }
        else
        {
            // The space-separated formats need at least one space between date and time and accept
            // several.
            if (i >= s.Length || s[i] != ' ') return false;
            while (i < s.Length && s[i] == ' ') i++;
        }
        if (!ReadDigits(s, ref i, 1, 2, out long hh) || hh > 23
            || !Expect(s, ref i, (byte)':')
            || !ReadDigits(s, ref i, 1, 2, out long mi) || mi > 59
            || !Expect(s, ref i, (byte)':')
            || !ReadDigits(s, ref i, 1, 2, out long ss) || ss > 60) return false;
        double secs = hh * 3600 + mi * 60 + ss;
        if (i < s.Length && s[i] == '.')
        {
            i++;
            if (!ReadFraction(s, ref i, out double f)) return false;
            secs += f;
        }
        // タイムゾーン表記（"Z" や "+09:00"）は読み飛ばす。
        if (i < s.Length)
        {
            if (s[i] == 'Z') i++;
            else if (s[i] is (byte)'+' or (byte)'-')
            {
                i++;
                // An offset needs two hour digits; if anything follows, it also needs two minute
                // digits with an optional colon, so "+09", "+0900" and "+09:00" all pass. The
                // offset values are discarded and never added to secondsOfDay.
                if (!ReadDigits(s, ref i, 2, 2, out _)) return false;
                if (i < s.Length)
                {
                    if (s[i] == ':') i++;
                    if (!ReadDigits(s, ref i, 2, 2, out _)) return false;
                }
            }
        }
        if (i != s.Length) return false;
        // day and secondsOfDay together describe the time as written, counted from 1970-01-01.
        day = DaysFromCivil((int)y, (int)mo, (int)d);
        secondsOfDay = secs;
        return true;
    }

    public static bool TryParseTime(ReadOnlySpan<byte> s, CsvTimeFormat format,
                                    out long day, out double seconds)
    {
        switch (format)
        {
            case CsvTimeFormat.ClockHms:
                day = 0; return TryParseClock(s, hoursFirst: true, out seconds);
            case CsvTimeFormat.ClockMs:
                day = 0; return TryParseClock(s, hoursFirst: false, out seconds);
            case CsvTimeFormat.IsoDateTime:
            case CsvTimeFormat.DateTimeSpace:
            case CsvTimeFormat.DateTimeSlash:
                return TryParseDateTime(s, format, out day, out seconds);
            // An unknown format value yields false with NaN seconds, not an exception.
            default:
                day = 0; seconds = double.NaN;
                return false;
        }
    }

    // -------------------------------------------------------------
    // パーサ下請け
    // -------------------------------------------------------------

    private static bool Expect(ReadOnlySpan<byte> s, ref int i, byte c)
    {
        if (i < s.Length && s[i] == c) { i++; return true; }
        return false;
    }

    private static bool ReadDigits(ReadOnlySpan<byte> s, ref int i, int min, int max,
                                   out long value)
    {
        value = 0;
        int start = i;
        // The i - start < max test stops after max digits even if more follow, and leaves them for
        // the next check to reject.
        while (i < s.Length && i - start < max && s[i] is >= (byte)'0' and <= (byte)'9')
        {
            // At most nine digits are ever requested, so value stays well within a long.
            value = value * 10 + (s[i] - '0');
            i++;
        }
        // Returns false when fewer than min digits were read, for example an empty field.
        return i - start >= min;
    }

    private static bool ReadFraction(ReadOnlySpan<byte> s, ref int i, out double fraction)
    {
        fraction = 0;
        double scale = 1;
        int start = i;
        while (i < s.Length && s[i] is >= (byte)'0' and <= (byte)'9')
        {
            // Digits past the fifteenth are consumed but not added, which keeps fraction and scale
            // exact in a double; ".125" gives 125 / 1000 = 0.125.
            if (scale < 1e15) { fraction = fraction * 10 + (s[i] - '0'); scale *= 10; }
            i++;
        }
        fraction /= scale;
        // A '.' with no digits after it fails.
        return i > start;
    }

    /// <summary>proleptic グレゴリオ暦 → 1970-01-01 からの日数。</summary>
    public static long DaysFromCivil(int y, int m, int d)
    {
        // Years are counted from March so that the leap day falls at the end of the year; January
        // and February belong to the previous year.
        y -= m <= 2 ? 1 : 0;
        // Floor-divides into 400-year eras of 146097 days; the -399 makes negative years round
        // down.
        long era = (y >= 0 ? y : y - 399) / 400;
        long yoe = y - era * 400L;
        // Day of the March-based year: (153 * month + 2) / 5 yields the cumulative days of the
        // repeating 30/31-day month pattern.
        long doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
        long doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
        // 719468 is the count for 1970-01-01 in this scheme. Trace for 1970-01-01: y=1969, era 4,
        // yoe 369, doy 306, doe 135080, and 4 * 146097 + 135080 - 719468 = 0.
        return era * 146097 + doe - 719468;
    }
}
