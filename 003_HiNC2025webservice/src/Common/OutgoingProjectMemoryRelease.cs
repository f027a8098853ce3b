using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using Hi.MachiningProcs;

namespace SyleMex_webservice.Common;

// Gives the memory released by an outgoing project back to the machine. On each project change the heap is collected, finalizers are run
// and the heap is collected again; on Linux the glibc heap is then asked to trim. The working set before and after is logged.
public sealed class OutgoingProjectMemoryRelease
{
    private readonly ILogger<OutgoingProjectMemoryRelease> _logger;

    public OutgoingProjectMemoryRelease(LocalProjectService projectService, ILogger<OutgoingProjectMemoryRelease> logger)
    {
        _logger = logger;
        projectService.MachiningProjectChanged += OnMachiningProjectChanged;
    }

    private void OnMachiningProjectChanged(MachiningProject project, string projectPath)
    {
        var watch = Stopwatch.StartNew();
        long before = Environment.WorkingSet;
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        bool trimmed = TryMallocTrim();
        long after = Environment.WorkingSet;
        _logger.LogInformation("Project change: collected, finalized{Trim} in {Ms} ms; working set {Before} -> {After} MB", trimmed ? " and trimmed" : "", watch.ElapsedMilliseconds, before >> 20, after >> 20);
    }

    private static bool TryMallocTrim()
    {
        if (!OperatingSystem.IsLinux()) return false;
        try { malloc_trim(0); return true; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    [DllImport("libc", SetLastError = false)]
    private static extern int malloc_trim(nuint pad);
}
