using System;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class ProfilerController
{
    /// <summary>
    /// Writes the totals of the profiled tasks to the application log, with the time the
    /// application has run.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Profiler stopped after {0}", getAppTime());
        foreach (var (name, count, total) in Profiler.TakeTotals())
        {
            ApplicationLog.WriteInfo("Profiled {0}: {1} times, {2} in all", name, count, total);
        }
    }
}
