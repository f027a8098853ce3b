using Hi.Common.PathUtils;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;

namespace SyleMex_webservice.Common {

    /// <summary>
    /// A file-to-file copy that creates its destination new, runs a confirm
    /// against the destination's own handle before any bytes move, and pulls
    /// the new file back (RemoveRefusedNew) if that confirm refuses.
    /// </summary>
    internal static class ConfirmedFileCopy {

        /// <summary>
        /// The nine permission bits, and nothing beside them: the copy's mode
        /// comes from the source.
        /// </summary>
        internal const UnixFileMode PermissionBits =
              UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead
            | UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead
            | UnixFileMode.UserExecute  | UnixFileMode.UserWrite  | UnixFileMode.UserRead;

        /// <summary>
        /// Opens the source for reading, sharing Read and Delete; on Windows a
        /// sharing violation retries with Write shared as well.
        /// </summary>
        internal static FileStream OpenSource(string file) {
            // Sharing Delete lets the source be deleted or renamed while the copy reads it.
            try {
                // A buffer size of 0 turns off the stream's own buffering; CopyTo below brings its
                // own buffer.
                return new FileStream(file, FileMode.Open, FileAccess.Read,
                                      FileShare.Read | FileShare.Delete, 0,
                                      FileOptions.SequentialScan);
            } catch (IOException e) when (OperatingSystem.IsWindows() && e.HResult == unchecked((int)0x80070020)) {
                // This retry also admits a process that holds the file open for writing; the copy
                // takes the bytes as they stand while read.
                return new FileStream(file, FileMode.Open, FileAccess.Read,
                                      FileShare.Read | FileShare.Write | FileShare.Delete, 0,
                                      FileOptions.SequentialScan);
            }
        }

        /// <summary>
        /// CreateNew, then the confirm run against the stream's own handle,
        /// before any source bytes move; RemoveRefusedNew pulls back a file
        /// the confirm refuses.
        /// </summary>
        internal static FileStream OpenNew(string file, FileStreamOptions options, Action<SafeFileHandle, string, PathAccess> confirm) {
            // CreateNew fails when the file already exists, so an existing file is never opened,
            // confirmed or removed here.
            options.Mode = FileMode.CreateNew;
            var stream = new FileStream(file, options);
            try {
                // The confirm checks the handle just created, not a path, so it judges the very
                // file that was opened.
                confirm(stream.SafeFileHandle, file, PathAccess.Write);
                return stream;
            } catch {
                // The refused file is pulled back through the stream, for the same reason, and the
                // refusal is rethrown.
                PathPolicy.RemoveRefusedNew(stream);
                throw;
            }
        }

        /// <summary>
        /// Copies the source with a 1 MB buffer into a stream OpenNew already
        /// confirmed; made() runs right before the first write. Attributes or
        /// mode and the last write time follow the source.
        /// </summary>
        internal static void CopyNew(FileStream source, string copyFile, Action<SafeFileHandle, string, PathAccess> confirm, Action made) {
            // Sharing None keeps every other opener off the destination until the copy closes it.
            using (var destination = OpenNew(copyFile,
                                             new FileStreamOptions {
                                                 Access = FileAccess.Write,
                                                 Share = FileShare.None,
                                                 BufferSize = 0
                                             },
                                             confirm)) {
                // made() runs only once the file exists and has been confirmed, before any bytes
                // are written.
                made();
                // 1 << 20 is 1,048,576 bytes per read.
                source.CopyTo(destination, 1 << 20);
                // Any pending write lands here, before the time is set below, so it cannot move
                // the last write time afterwards.
                destination.Flush();
                // Attributes over the handles the copy holds, not by path.
                if (OperatingSystem.IsWindows()) {
                    // Normal is dropped because it may not be combined with other attributes, and
                    // Archive is added to the new file.
                    File.SetAttributes(destination.SafeFileHandle,
                        (File.GetAttributes(source.SafeFileHandle) & ~FileAttributes.Normal) | FileAttributes.Archive);
                } else {
                    try {
                        // The mask drops setuid, setgid and sticky from the source's mode and
                        // keeps only the nine permission bits.
                        File.SetUnixFileMode(destination.SafeFileHandle, File.GetUnixFileMode(source.SafeFileHandle) & PermissionBits);
                    } catch (UnauthorizedAccessException) {
                        // The bytes are written; the mode is what this process
                        // may not set on this file.
                    }
                }
                // The date is best-effort for the same reason the mode is.
                var sourceTime = File.GetLastWriteTimeUtc(source.SafeFileHandle);
                if (OperatingSystem.IsWindows()) {
                    // On Windows a refusal to set the time is not caught, so it fails the copy.
                    File.SetLastWriteTimeUtc(destination.SafeFileHandle, sourceTime);
                } else {
                    try {
                        File.SetLastWriteTimeUtc(destination.SafeFileHandle, sourceTime);
                    } catch (UnauthorizedAccessException) {
                    }
                }
            }
        }
    }
}
