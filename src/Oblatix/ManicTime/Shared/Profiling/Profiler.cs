using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Measures named tasks: each disposal adds the task's run time and count to its name's totals.
/// </summary>
public static class Profiler
{
    private static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable Task(string name, object? details = null) => new ProfilerTask(name);

    public static IDisposable NewTask(string name) => new ProfilerTask(name);

    /// <summary>
    /// Takes the totals measured so far and starts again from none.
    /// </summary>
    internal static IReadOnlyList<(string Name, int Count, TimeSpan Total)> TakeTotals()
    {
        var totals = Totals.Select(t => (t.Key, t.Value.Count, t.Value.Total)).OrderBy(t => t.Key).ToArray();
        Totals.Clear();
        return totals;
    }

    private sealed class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() =>
            Totals.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
    }
}
