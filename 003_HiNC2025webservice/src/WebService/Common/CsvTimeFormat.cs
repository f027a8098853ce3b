namespace SyleMex_webservice.Common;

/// <summary>
/// How the cells of a CSV column are read as x: as a plain number, or as one of the time notations <see cref="CsvCell"/> parses. A time
/// is shipped as seconds: a clock as seconds from zero, a date and time as seconds since 1970-01-01 (its zone, when written, is ignored).
/// </summary>
public enum CsvTimeFormat
{
    /// <summary>Asked for only: the column's own format, as its schema found it, or <see cref="Number"/> when it holds no time.</summary>
    Auto,

    /// <summary>A plain number, read with the invariant culture; also the x of a strip that runs over row numbers.</summary>
    Number,

    /// <summary><c>H:MM:SS</c>, with optional sign, up to nine digits of hours and a fraction of a second.</summary>
    ClockHms,

    /// <summary><c>M:SS</c>, with optional sign, up to nine digits of minutes and a fraction of a second.</summary>
    ClockMs,

    /// <summary><c>yyyy-MM-ddTHH:mm:ss</c>, with an optional fraction and zone.</summary>
    IsoDateTime,

    /// <summary><c>yyyy-MM-dd HH:mm:ss</c>, with an optional fraction and zone.</summary>
    DateTimeSpace,

    /// <summary><c>yyyy/MM/dd HH:mm:ss</c>, with an optional fraction and zone.</summary>
    DateTimeSlash,
}
