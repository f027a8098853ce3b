using System;
using System.IO;

namespace SyleMex_webservice.Common;

/// <summary>
/// Copies a file named relative to one project directory into another project directory,
/// refusing a source that resolves outside its root -- where a plain copy would follow a
/// link out of it (PRODUCT.md § 'Save as' carries every file the project names along).
/// A name that is absolute or still climbs out is refused too: unequal roots would
/// otherwise copy an un-named file under another project's directory.
/// </summary>
public static partial class ProjectFileCopy
{
    private static bool StreamsAreIdentical(FileStream sa, FileStream sb)
    {
        if (sa.Length != sb.Length) return false;
        // ReadAtLeast keeps both streams at the same offset and reads until EOF or the
        // buffer is full.
        var ba = new byte[64 * 1024];
        var bb = new byte[64 * 1024];

        while (true)
        {
            var ra = sa.ReadAtLeast(ba, ba.Length, throwOnEndOfStream: false);
            var rb = sb.ReadAtLeast(bb, bb.Length, throwOnEndOfStream: false);
            if (ra != rb) return false;
            if (ra == 0) return true;
            if (!ba.AsSpan(0, ra).SequenceEqual(bb.AsSpan(0, rb))) return false;
        }
    }
}
