using Hi.MachiningProcs;
using Hi.MachiningSteps;
using Hi.NcOpt;

namespace SyleMex_webservice.Demo
{
    /// <summary>
    /// Pace-driven custom optimization: starts the project pace and, on a background task, waits for it to reach
    /// the end, sets per-step feed-per-tooth limits from each step's end timecode, and writes the optimized files.
    /// </summary>
    public static class DemoCustomOptimization
    {
        /// <summary>
        /// Returns as soon as the pace is started. The tuning and file output run later on a
        /// background task that is never awaited, so the caller gets no completion signal and no
        /// exceptions from it.
        /// </summary>
        public static void CustomOptimization(LocalProjectService localProjectService)
        {
            localProjectService.PacePlayer.Start();
            _ = Task.Run(() =>
            {
                // Blocks the background task until the pace reaches its end, so each step's
                // EndTimecode is read only after the run.
                localProjectService.PacePlayer.Wait();

                SessionShell sessionShell = localProjectService.SessionShell;

                for (int i = 0; i < sessionShell.StepCount; i++)
                {
                    MachiningStep? mS = sessionShell.GetMachiningStep(i);
                    // Keeps only steps whose end falls in the upper half of each 10 s window. For
                    // example, 17500 ms gives 7500 and is kept, and 12345 ms gives 2345 and is
                    // skipped.
                    if (mS is null || mS.EndTimecode.TotalMilliseconds % 10000 < 5000)
                        continue;

                    mS.UpdateNcOptOption(ncOptOption =>
                    {
                        // Min and max both get the same value, taken from the millisecond
                        // remainder. For example, 17500 ms gives (500 + 1) / 1000 = 0.501 mm, and
                        // the range is always 0.001 to 1.0 mm.
                        ncOptOption.MinFeedPerTooth_mm   = (mS.EndTimecode.TotalMilliseconds % 1000 + 1) / 1000;
                        ncOptOption.MaxFeedPerTooth_mm   = (mS.EndTimecode.TotalMilliseconds % 1000 + 1) / 1000;
                    });
                }

                // Runs only after every step's option has been updated, so the written files
                // reflect all of the limits.
                sessionShell.OptimizeToFiles("Output/Opt-[NcName]");
            });
        }
    }
}
