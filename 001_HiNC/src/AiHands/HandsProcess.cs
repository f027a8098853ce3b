/*
 * Launches a helper executable inside an AppContainer, optionally with the internetClient
 * capability, with its standard streams redirected to anonymous pipes and, when asked, placed in a
 * Job object from the moment it is created. Start builds every native structure, creates the
 * process and hands the job, process handle and parent pipe ends to a new instance. Its finally
 * block frees everything else it allocated, whether or not the launch succeeded. The other members
 * share a lock and a disposed flag, so waiting, listing job processes and terminating stay valid
 * while Dispose runs on another thread.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace SyleMex.AiHands;

/// <summary>The hands' helper, running in an AppContainer held by a Job.</summary>
[SupportedOSPlatform("windows")]
public sealed class HandsProcess : IDisposable
{
    /// <summary>
    /// Win32 values: job limit flags and information classes, the enabled-group SID attribute,
    /// STARTF_USESTDHANDLES, HANDLE_FLAG_INHERIT and CreateProcess creation flags.
    /// </summary>
    private const uint JobObjectLimitKillOnJobClose = 0x2000;
    private const uint JobObjectLimitDieOnUnhandledException = 0x400;
    private const int JobObjectExtendedLimitInformationClass = 9;
    private const int JobObjectBasicProcessIdListClass = 3;
    private const int SeGroupEnabled = 0x4;
    private const int StartfUseStdHandles = 0x100;
    private const int HandleFlagInherit = 0x1;
    private const uint ExtendedStartupInfoPresent = 0x80000;
    private const uint CreateUnicodeEnvironment = 0x400;
    private const uint CreateNoWindow = 0x08000000;

    /// <summary>
    /// The job, the process handle and disposed are used only under gate, and Dispose closes the
    /// handles there, so no other method reaches a closed handle.
    /// </summary>
    private readonly SafeJobHandle job;
    private readonly SafeProcessHandle processHandle;
    private bool disposed;
    private readonly object gate = new();

    /// <summary>
    /// Takes ownership of all six arguments; only Start calls it, after the process has been
    /// created.
    /// </summary>
    private HandsProcess(SafeJobHandle job, SafeProcessHandle processHandle, int processId,
        Stream input, Stream output, Stream error)
    {
        this.job = job;
        this.processHandle = processHandle;
        ProcessId = processId;
        Input = input;
        Output = output;
        Error = error;
    }

    /// <summary>Pid of the hands' helper.</summary>
    public int ProcessId { get; }

    /// <summary>The helper's protocol stream, upward: requests.</summary>
    public Stream Input { get; }

    /// <summary>The helper's protocol stream, downward: responses.</summary>
    public Stream Output { get; }

    /// <summary>The helper's standard error.</summary>
    public Stream Error { get; }

    public static HandsProcess Start(HandsLaunch launch)
    {
        var job = AiHandsNative.CreateJobObjectW(IntPtr.Zero, null);
        if (job.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateJobObject failed.");
        }

        var limits = new AiHandsNative.JobObjectExtendedLimitInformation();
        // Kill-on-close makes closing the last job handle end every process in it; the
        // unhandled-exception flag is added only when the launch asks for it.
        limits.BasicLimitInformation.LimitFlags = JobObjectLimitKillOnJobClose
                                                  | (launch.DieOnUnhandledException
                                                      ? JobObjectLimitDieOnUnhandledException
                                                      : 0u);
        // The try block has not begun yet, so the job is disposed here by hand.
        if (!AiHandsNative.SetInformationJobObject(job, JobObjectExtendedLimitInformationClass,
                ref limits, Marshal.SizeOf<AiHandsNative.JobObjectExtendedLimitInformation>()))
        {
            var error = Marshal.GetLastWin32Error();
            job.Dispose();
            throw new Win32Exception(error, "SetInformationJobObject failed.");
        }

        // Cleanup actions for SIDs and unmanaged buffers, run in order of addition by the finally
        // block on success and failure alike; pipe ends and the attribute list are tracked in the
        // locals below, where zero means nothing to close.
        var releasers = new List<Action>();
        var stdinRead = IntPtr.Zero;
        var stdinWrite = IntPtr.Zero;
        var stdoutRead = IntPtr.Zero;
        var stdoutWrite = IntPtr.Zero;
        var stderrRead = IntPtr.Zero;
        var stderrWrite = IntPtr.Zero;
        var attributeList = IntPtr.Zero;
        var attributeListInitialized = false;
        try
        {
            if (!AiHandsNative.ConvertStringSidToSidW(launch.AppContainerSid, out var containerSid))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Not a SID: {launch.AppContainerSid}");
            }

            // ConvertStringSidToSid allocates the SID with LocalAlloc, so LocalFree releases it.
            releasers.Add(() => AiHandsNative.LocalFree(containerSid));

            var capabilityCount = launch.InternetClient ? 1 : 0;
            var capabilities = IntPtr.Zero;
            if (capabilityCount > 0)
            {
                if (!AiHandsNative.ConvertStringSidToSidW("S-1-15-3-1", out var internet))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Not a SID: internetClient");
                }

                releasers.Add(() => AiHandsNative.LocalFree(internet));
                // A 16-byte SID_AND_ATTRIBUTES entry: the SID pointer at offset 0, the attributes
                // at 8 and four zeroed padding bytes at 12.
                capabilities = Marshal.AllocHGlobal(16);
                releasers.Add(() => Marshal.FreeHGlobal(capabilities));
                // Attributes: SE_GROUP_ENABLED (0x4) — the capability is switched on.
                Marshal.WriteIntPtr(capabilities, 0, internet);
                Marshal.WriteInt32(capabilities, 8, SeGroupEnabled);
                Marshal.WriteInt32(capabilities, 12, 0);
            }

            // SECURITY_CAPABILITIES in 24 bytes: the container SID, the capability array (zero
            // when there is none), its count of 0 or 1, and a reserved zero.
            var securityCapabilities = Marshal.AllocHGlobal(24);
            releasers.Add(() => Marshal.FreeHGlobal(securityCapabilities));
            Marshal.WriteIntPtr(securityCapabilities, 0, containerSid);
            Marshal.WriteIntPtr(securityCapabilities, 8, capabilities);
            Marshal.WriteInt32(securityCapabilities, 16, capabilityCount);
            Marshal.WriteInt32(securityCapabilities, 20, 0);

            // Inheritance is off for all six pipe ends; only the child's three are made
            // inheritable later, just around CreateProcess.
            var saAttr = new AiHandsNative.SecurityAttributes
            {
                nLength = Marshal.SizeOf<AiHandsNative.SecurityAttributes>(),
                bInheritHandle = 0,
            };
            // The pipes are stdin (child reads, parent writes), stdout and stderr (child writes,
            // parent reads); if a later CreatePipe fails, the earlier ends are closed in finally.
            if (!AiHandsNative.CreatePipe(out stdinRead, out stdinWrite, ref saAttr, 0)
                || !AiHandsNative.CreatePipe(out stdoutRead, out stdoutWrite, ref saAttr, 0)
                || !AiHandsNative.CreatePipe(out stderrRead, out stderrWrite, ref saAttr, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreatePipe failed.");
            }

            // One slot per attribute set below: the security capabilities, the handle list and,
            // with InJob, the job list.
            var attributeCount = launch.InJob ? 3 : 2;
            var listSize = IntPtr.Zero;
            // This first call only reports the needed size in listSize; its failure is expected
            // and not checked.
            AiHandsNative.InitializeProcThreadAttributeList(IntPtr.Zero, attributeCount, 0, ref listSize);
            attributeList = Marshal.AllocHGlobal(listSize);
            if (!AiHandsNative.InitializeProcThreadAttributeList(attributeList, attributeCount, 0, ref listSize))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "InitializeProcThreadAttributeList failed.");
            }

            // From here on, finally must call DeleteProcThreadAttributeList before the memory is
            // freed.
            attributeListInitialized = true;
            if (!AiHandsNative.UpdateProcThreadAttribute(attributeList, 0,
                    AiHandsNative.ProcThreadAttributeSecurityCapabilities, securityCapabilities,
                    24, IntPtr.Zero, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The container attribute could not be set.");
            }

            // With the job-list attribute the process is created already inside the job instead of
            // being assigned after it starts.
            if (launch.InJob)
            {
                var jobList = Marshal.AllocHGlobal(IntPtr.Size);
                releasers.Add(() => Marshal.FreeHGlobal(jobList));
                Marshal.WriteIntPtr(jobList, job.DangerousGetHandle());
                if (!AiHandsNative.UpdateProcThreadAttribute(attributeList, 0,
                        AiHandsNative.ProcThreadAttributeJobList, jobList, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "The job attribute could not be set.");
                }
            }

            // The handle list limits what the child inherits to exactly these three ends, although
            // CreateProcess is told to inherit handles.
            var handleList = Marshal.AllocHGlobal(3 * IntPtr.Size);
            releasers.Add(() => Marshal.FreeHGlobal(handleList));
            Marshal.WriteIntPtr(handleList, 0, stdinRead);
            Marshal.WriteIntPtr(handleList, IntPtr.Size, stdoutWrite);
            Marshal.WriteIntPtr(handleList, 2 * IntPtr.Size, stderrWrite);
            if (!AiHandsNative.UpdateProcThreadAttribute(attributeList, 0,
                    AiHandsNative.ProcThreadAttributeHandleList, handleList,
                    3 * IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The handle list could not be set.");
            }

            var startupInfo = new AiHandsNative.StartupInfoEx();
            startupInfo.StartupInfo.cb = Marshal.SizeOf<AiHandsNative.StartupInfoEx>();
            startupInfo.StartupInfo.dwFlags = StartfUseStdHandles;
            startupInfo.StartupInfo.hStdInput = stdinRead;
            startupInfo.StartupInfo.hStdOutput = stdoutWrite;
            startupInfo.StartupInfo.hStdError = stderrWrite;
            startupInfo.lpAttributeList = attributeList;

            // StringToHGlobalUni appends its own terminating null after the block's final one.
            var environment = Marshal.StringToHGlobalUni(EnvironmentBlock(launch.Environment));
            releasers.Add(() => Marshal.FreeHGlobal(environment));

            // CreateProcess writes into this buffer: it cannot be a string.
            var commandLine = new StringBuilder($"\"{launch.ExePath}\" {launch.Arguments}".TrimEnd());
            var flags = ExtendedStartupInfoPresent | CreateNoWindow | CreateUnicodeEnvironment;
            foreach (var handle in new[] { stdinRead, stdoutWrite, stderrWrite })
            {
                // So the child can take its standard streams.
                AiHandsNative.SetHandleInformation(handle, HandleFlagInherit, HandleFlagInherit);
            }

            var started = AiHandsNative.CreateProcessW(launch.ExePath, commandLine, IntPtr.Zero, IntPtr.Zero,
                true, flags, environment, launch.WorkingDirectory, ref startupInfo, out var processInfo);
            // Must be saved now: the calls below would clobber it.
            var lastError = Marshal.GetLastWin32Error();
            // The parent closes its copies of the child's ends whether or not the process started,
            // so reads on stdout and stderr end when the child side closes.
            foreach (var handle in new[] { stdinRead, stdoutWrite, stderrWrite })
            {
                AiHandsNative.CloseHandle(handle);
            }

            // Zeroed so finally does not close them a second time.
            stdinRead = IntPtr.Zero;
            stdoutWrite = IntPtr.Zero;
            stderrWrite = IntPtr.Zero;

            if (!started)
            {
                throw new Win32Exception(lastError,
                    $"The hands' helper could not be started in the container ({launch.ExePath}).");
            }

            // The primary thread's handle is not needed; only the process handle is kept.
            AiHandsNative.CloseHandle(processInfo.hThread);
            var streams = new[]
            {
                new SafeFileHandle(stdinWrite, ownsHandle: true),
                new SafeFileHandle(stdoutRead, ownsHandle: true),
                new SafeFileHandle(stderrRead, ownsHandle: true),
            };
            // The SafeFileHandles now own the parent ends, so the locals are zeroed to keep
            // finally from closing them.
            stdinWrite = stdoutRead = stderrRead = IntPtr.Zero;

            FileStream input;
            FileStream output;
            FileStream error;
            try
            {
                // A buffer size of 1 turns off FileStream's buffering, so each write to Input
                // reaches the pipe at once; the read streams buffer 4096 bytes.
                input = new FileStream(streams[0], FileAccess.Write, bufferSize: 1, isAsync: false);
                output = new FileStream(streams[1], FileAccess.Read, bufferSize: 4096, isAsync: false);
                error = new FileStream(streams[2], FileAccess.Read, bufferSize: 4096, isAsync: false);
            }
            catch
            {
                // All three handles are disposed even if only a later stream failed, and the job
                // is ended before the error is rethrown.
                foreach (var stream in streams)
                {
                    stream.Dispose();
                }

                AiHandsNative.TerminateJobObject(job, 1);
                AiHandsNative.CloseHandle(processInfo.hProcess);
                throw;
            }

            var handsProcess = new HandsProcess(job, new SafeProcessHandle(processInfo.hProcess, ownsHandle: true),
                processInfo.dwProcessId, input, output, error);
            // Ownership of the job passes to the instance; nulling the local stops finally from
            // disposing it, which through kill-on-close would end the helper.
            job = null;
            return handsProcess;
        }
        finally
        {
            foreach (var handle in new[] { stdinRead, stdoutWrite, stderrWrite, stdinWrite, stdoutRead, stderrRead })
            {
                if (handle != IntPtr.Zero)
                {
                    AiHandsNative.CloseHandle(handle);
                }
            }

            if (attributeListInitialized)
            {
                AiHandsNative.DeleteProcThreadAttributeList(attributeList);
            }

            if (attributeList != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(attributeList);
            }

            foreach (var release in releasers)
            {
                release();
            }

            // Holds a job only on failure; disposing it closes the last handle, and kill-on-close
            // ends any process in it.
            job?.Dispose();
        }
    }

    /// <summary>The process's environment in the block format CreateProcess
    /// expects: NAME=value pairs, each ended by a null character, sorted by
    /// their names folded to upper case, the block ended by one more null.
    /// Pairs with an empty or invalid name or a null value are left out.</summary>
    private static string EnvironmentBlock(IReadOnlyDictionary<string, string> environment)
    {
        var block = new StringBuilder();
        // A null dictionary gives an empty block. Example: {path="a", HOME="b"} sorts by HOME then
        // PATH, giving "HOME=b\0path=a\0\0".
        foreach (var pair in (environment ?? new Dictionary<string, string>())
                     .Where(p => !string.IsNullOrEmpty(p.Key) && p.Value != null
                                 && !p.Key.Contains('=') && !p.Key.Contains('\0') && !p.Value.Contains('\0'))
                     .OrderBy(p => p.Key.ToUpperInvariant(), StringComparer.Ordinal))
        {
            block.Append(pair.Key).Append('=').Append(pair.Value).Append('\0');
        }

        // With no pairs the block is this single null, and StringToHGlobalUni supplies the second.
        block.Append('\0');
        return block.ToString();
    }

    /// <summary>The helper and every process it starts.</summary>
    public IReadOnlyList<int> JobProcessIds()
    {
        const int Capacity = 1024;
        // Room for the two 4-byte counts and 1024 eight-byte ids: 8 + 8 × 1024 = 8200 bytes.
        var buffer = Marshal.AllocHGlobal(8 + sizeof(long) * Capacity);
        try
        {
            int returned;
            lock (gate)
            {
                // Disposal and a failed query both give an empty list; the query runs under the
                // gate so the job handle cannot be closed mid-call.
                if (disposed || !AiHandsNative.QueryInformationJobObject(job,
                        JobObjectBasicProcessIdListClass, buffer, 8 + sizeof(long) * Capacity,
                        out returned))
                {
                    return Array.Empty<int>();
                }
            }

            // The second count, at offset 4, is how many ids were written; each id is an 8-byte
            // value from offset 8 on, narrowed to int.
            var count = Marshal.ReadInt32(buffer, 4);
            var ids = new List<int>(count);
            for (var i = 0; i < count; i++)
            {
                ids.Add((int)Marshal.ReadInt64(buffer, 8 + i * 8));
            }

            return ids;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Polls with a zero timeout; after Dispose it reports true.
    /// </summary>
    public bool HasExited => WaitForExit(0);

    /// <summary>
    /// True when the process handle is signalled within the timeout or the instance is disposed;
    /// milliseconds is cast to uint, so -1 becomes 0xFFFFFFFF and waits without limit.
    /// </summary>
    public bool WaitForExit(int milliseconds)
    {
        var acquired = false;
        try
        {
            // Under the gate: a concurrent Dispose could close the handle here.
            lock (gate)
            {
                if (disposed)
                {
                    return true;
                }

                // The added reference keeps the handle open until DangerousRelease even if Dispose
                // runs meanwhile, so the wait can run outside the lock without blocking Terminate
                // or Dispose.
                processHandle.DangerousAddRef(ref acquired);
            }

            // WaitForSingleObject returns 0 when the process has ended; a timeout or failure gives
            // false.
            return WaitForSingleObject(processHandle.DangerousGetHandle(), (uint)milliseconds) == 0;
        }
        finally
        {
            if (acquired)
            {
                processHandle.DangerousRelease();
            }
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    /// <summary>
    /// Ends every process in the job with exit code 1 but keeps the handles and streams open; does
    /// nothing after Dispose.
    /// </summary>
    public void Terminate()
    {
        lock (gate)
        {
            if (!disposed)
            {
                AiHandsNative.TerminateJobObject(job, 1);
            }
        }
    }

    /// <summary>
    /// Only the first call ends the job and closes the job and process handles, all under the gate
    /// so concurrent waits and queries see disposed set first.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            AiHandsNative.TerminateJobObject(job, 1);
            job.Dispose();
            processHandle.Dispose();
        }

        // The streams are disposed outside the lock, after the helper has been ended.
        foreach (var stream in new Stream[] { Input, Output, Error })
        {
            try
            {
                stream.Dispose();
            }
            catch (IOException)
            {
                // A stream blocked in a read: the pipe is gone with the helper.
            }
        }
    }
}
