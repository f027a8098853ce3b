/*
 * Declares Windows interop for starting a detached process, for job objects and for deleting an
 * app container profile, together with the mutable data types of a JSON-serializable manifest of
 * profiles, admin setups and git installs. ManifestClaim identifies a process by its pid plus its
 * start time, so a later process that reuses the pid is not taken for the claimant.
 * ManifestProfile.Copy gives a snapshot whose lists can be changed without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Principal;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace SyleMex.AiHands
{
    [SupportedOSPlatform("windows")]
    internal static partial class AiHandsNative
    {
        [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
        internal static extern int DeleteAppContainerProfile(string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(nint handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeJobHandle CreateJobObjectW(nint securityAttributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool TerminateJobObject(SafeJobHandle job, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AssignProcessToJobObject(SafeJobHandle job, nint process);

        [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreatePlainProcessW(string applicationName, System.Text.StringBuilder commandLine, nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags, nint environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        /// <summary>
        /// Tries CreateProcessW first with the detached flags plus one extra flag. If that fails
        /// with error 5, it retries once without the extra flag. Any other error, or a failed
        /// retry, throws a Win32Exception carrying the most recent error code. Both returned
        /// handles are closed before returning, so the caller gets only the pid and cannot wait on
        /// the process through this method.
        /// </summary>
        internal static int StartDetached(string commandLine, string currentDirectory)
        {
            // cb must hold the struct size for the call to accept it; every other field stays
            // zero, so the defaults apply.
            var info = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
            const uint detachedFlags = 0x00000200 | 0x00000400 | 0x00000008;
            // A fresh StringBuilder is passed on each attempt because CreateProcessW may write
            // into the command-line buffer.
            if (!CreatePlainProcessW(null, new System.Text.StringBuilder(commandLine), 0, 0, false, detachedFlags | 0x01000000, 0, currentDirectory, ref info, out var process))
            {
                var error = Marshal.GetLastWin32Error();
                if (error != 5 || !CreatePlainProcessW(null, new System.Text.StringBuilder(commandLine), 0, 0, false, detachedFlags, 0, currentDirectory, ref info, out process))
                    throw new System.ComponentModel.Win32Exception(error == 5 ? Marshal.GetLastWin32Error() : error);
            }
            // The thread and process handles are closed at once, so neither leaks; the child keeps
            // running after they are closed.
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return process.dwProcessId;
        }

        /// <summary>
        /// The field order must match the native structure, since C# structs default to sequential
        /// layout for marshalling.
        /// </summary>
        internal struct ProcessInformation
        {
            public nint hProcess;
            public nint hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Only cb is set by StartDetached; the handle and window fields are left zero.
        /// </summary>
        internal struct StartupInfo
        {
            public int cb;
            public nint lpReserved;
            public nint lpDesktop;
            public nint lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public nint lpReserved2;
            public nint hStdInput;
            public nint hStdOutput;
            public nint hStdError;
        }
    }

    [SupportedOSPlatform("windows")]
    internal sealed class SafeJobHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true marks the handle as owned, so disposal or finalization calls ReleaseHandle
        /// exactly once.
        /// </summary>
        public SafeJobHandle() : base(true) { }
        protected override bool ReleaseHandle()
        {
            return AiHandsNative.CloseHandle(handle);
        }
    }

    [SupportedOSPlatform("windows")]
    public static class AppContainerProfile
    {
        /// <summary>
        /// Returns the native result code unchanged, and the caller must interpret it; nothing here
        /// throws on failure.
        /// </summary>
        public static int Delete(string name)
        {
            return AiHandsNative.DeleteAppContainerProfile(name);
        }
    }

    public sealed class AiHandsManifest
    {
        /// <summary>
        /// New manifests start at version 1; deserialization overwrites this with the stored value.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<ManifestProfile> Profiles { get; set; } = new();
        public List<ManifestAdminSetup> AdminSetups { get; set; } = new();
        public List<ManifestGit> Gits { get; set; } = new();

        /// <summary>
        /// Matches the name ordinally and ignores case. With duplicate names the first one in list
        /// order wins, and null is returned when nothing matches.
        /// </summary>
        public ManifestProfile? Profile(string name)
        {
            return Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class ManifestProfile
    {
        public string Name { get; set; }
        public string Sid { get; set; }
        public string Admin { get; set; }
        public string State { get; set; }
        public DateTime? GrantedUtc { get; set; }
        public double? GrantSeconds { get; set; }
        public List<string> Ungranted { get; set; } = new();
        public List<string> ToolFolders { get; set; } = new();
        public List<string> Owners { get; set; } = new();
        public List<ManifestClaim> Claims { get; set; } = new();
        public ManifestClaim? RemovingBy { get; set; }
        public string? RemovalProblem { get; set; }

        /// <summary>
        /// The lists are new, but the copy is shallow: the Claims entries and RemovingBy are the
        /// same ManifestClaim objects as in the original, so mutating a claim affects both
        /// profiles.
        /// </summary>
        public ManifestProfile Copy()
        {
            return new ManifestProfile
            {
                Name = Name, Sid = Sid, Admin = Admin, State = State,
                GrantedUtc = GrantedUtc, GrantSeconds = GrantSeconds,
                Ungranted = Ungranted.ToList(), ToolFolders = ToolFolders.ToList(), Owners = Owners.ToList(),
                Claims = Claims.ToList(), RemovingBy = RemovingBy, RemovalProblem = RemovalProblem
            };
        }
    }

    public sealed class ManifestClaim
    {
        public int Pid { get; set; }
        public DateTime StartedUtc { get; set; }
        public string Owner { get; set; }

        [SupportedOSPlatform("windows")]
        public bool IsAlive()
        {
            // A claim counts as alive only if a process with this pid exists and its start time is
            // within 2 seconds of the recorded one. For example, recorded 10:00:00.0 against
            // actual 10:00:01.5 gives 1.5 and is alive, while a reused pid started minutes later
            // is not. Any exception, such as the process having exited or the start time being
            // unreadable, yields false.
            try { using var process = System.Diagnostics.Process.GetProcessById(Pid); return Math.Abs((process.StartTime.ToUniversalTime() - StartedUtc).TotalSeconds) < 2; }
            catch (Exception) { return false; }
        }

        public bool Is(ManifestClaim? other)
        {
            // Two claims are equal when the pids match and the start times differ by under one
            // second; Owner is ignored and null never matches.
            return other != null && Pid == other.Pid && Math.Abs((StartedUtc - other.StartedUtc).TotalSeconds) < 1;
        }

        public static ManifestClaim OfThisProcess(string owner)
        {
            using var current = System.Diagnostics.Process.GetCurrentProcess();
            // The start time is stored in UTC so that it compares directly with the UTC conversion
            // in IsAlive and Is.
            return new ManifestClaim { Pid = current.Id, StartedUtc = current.StartTime.ToUniversalTime(), Owner = owner };
        }
    }

    public sealed class ManifestAdminSetup
    {
        public string Name { get; set; }
        public string Sid { get; set; }
        public string Admin { get; set; }
        public List<string> AncestorsWithAce { get; set; } = new();
        public bool LoopbackReachable { get; set; }
        public DateTime CheckedUtc { get; set; }
    }

    public sealed class ManifestGit
    {
        public string Folder { get; set; }
        public string Version { get; set; }
        public string Tag { get; set; }
        public string Asset { get; set; }
        public string Sha256 { get; set; }
        public DateTime InstalledUtc { get; set; }
        public double Seconds { get; set; }
    }
}
