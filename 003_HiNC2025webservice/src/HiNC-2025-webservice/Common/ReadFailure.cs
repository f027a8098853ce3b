using SyleMex_webservice.Geom;
using System;
using System.IO;

namespace SyleMex_webservice.Common;

/// <summary>
/// Gives the text that says why a read-back could not happen in machine vocabulary, with
/// absolute paths scrubbed from it.
///
/// This does not rename the exception itself; its reason rides along as
/// <c>detail</c>.
///
/// The one exception is an STL file the saved program released: the exception carries
/// a path only its reference named, so the text has that path scrubbed and a
/// <c>reason</c> control code with the path as its extra.
/// </summary>
public static class ReadFailure
{
    private const string ReleasedStlGoneLead = "The released STL mesh cannot be read back, the file is gone: ";

    /// <summary>
    /// The text and, where a control code applies, the extra of the answer, for the
    /// exception that rode up to the request's handler.
    /// </summary>
    public static object From(Exception ex, NamedRootResolver roots)
    {
        var detail = MessageOf(ex, roots);
        // Recognised by an exact ordinal prefix of the message, so that text and
        // ReleasedStlGoneLead must change together.
        if (ex is FileNotFoundException missing && ex.Message.StartsWith(ReleasedStlGoneLead, StringComparison.Ordinal))
        {
            // The exception's FileName is preferred; when it is null, the path is cut from the
            // message after the lead.
            var path = Scrub(roots, missing.FileName ?? ex.Message.Substring(ReleasedStlGoneLead.Length));
            return new { detail, reason = "StlReleasedFileGone", extra = new { path } };
        }
        // Reason and extra are present even when null, so every answer has the same shape.
        return new { detail, reason = (string)null, extra = (object)null };
    }

    /// <summary>
    /// The reason the read failed, with absolute paths scrubbed from it.
    /// </summary>
    public static string MessageOf(Exception ex, NamedRootResolver roots)
        => Scrub(roots, StlReadFailure.Reason(ex));

    /// <summary>
    /// With no resolver, the text is returned unscrubbed.
    /// </summary>
    private static string Scrub(NamedRootResolver roots, string text)
        => roots is null ? text : roots.ScrubAbsolutePaths(text);
}
