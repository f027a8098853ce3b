// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
namespace Hi.Common.FileLines;

/// <summary>A line of a file, with the index of the file among the files a run read and its line index.</summary>
public interface IIndexedFileLine
{
    /// <summary>The file's index among the files the run read.</summary>
    int FileIndex { get; }

    /// <summary>The zero-based line index in the file.</summary>
    int LineIndex { get; }
}
