namespace SyleMex_webservice.Common;

/// <summary>
/// One column found in a delimited source file, with its value kind, the recognized
/// datetime format when applicable, and a sample value.
/// </summary>
internal sealed record CsvColumnInfo(
    int Index,
    string Name,
    string Kind,
    CsvTimeFormat? TimeFormat,
    string Sample);

/// <summary>
/// Result of analyzing a delimited source file: the delimiter, the columns, the column
/// suggested as x, the sample lines, and the average row width in bytes.
/// </summary>
internal sealed record CsvSchema(
    char Delimiter,
    List<CsvColumnInfo> Columns,
    int SuggestedXColumn,
    List<string> SampleLines,
    double AvgRowBytes);

/// <summary>
/// One selected column of a strip, with the minimum and maximum per bucket.
/// </summary>
internal sealed record CsvStripItem(int Column, string Name, int ParsedRows, double[] Min, double[] Max);

/// <summary>
/// Reduced plot data for the current selection. Parsing means more of the file is
/// still being indexed.
/// </summary>
internal sealed record CsvStripResult(
    long Generation,
    int RowCount,
    bool Parsing,
    bool Complete,
    CsvTimeFormat XFormat,
    int Begin,
    int End,
    int RowsPerBucket,
    double[] Xs,
    int[] Rows,
    int[] Lines,
    List<CsvStripItem> Items);

/// <summary>
/// Result of locating a row: the row, its line, and whether the index is still parsing.
/// </summary>
internal sealed record CsvLocateResult(int Row, int Line, bool Parsing);
