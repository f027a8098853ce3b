// Stand-in for the closed HiNC SDK (Hi.*), written from this project's callers.
using Hi.Common;

namespace Hi.Cbtr;

/// <summary>A cube tree kept in a file: the file's path, relative to <see cref="BaseDirectory"/> or absolute.</summary>
public partial class CubeTreeFile : IToPresentDto
{
    /// <summary>The cube tree file, relative to <see cref="BaseDirectory"/> or absolute; empty for none.</summary>
    public string SourceFile { get; set; } = string.Empty;

    /// <summary>The folder a relative <see cref="SourceFile"/> is read against, or null.</summary>
    public string? BaseDirectory { get; set; }

    /// <inheritdoc/>
    public object ToPresentDto() => new { kind = nameof(CubeTreeFile), sourceFile = SourceFile };
}
