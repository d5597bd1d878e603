/*
 * Times nested engine stages as exclusive time: only the innermost open scope is charged, and
 * closing it restarts its parent's clock, so a parent never counts its children. Scopes must be
 * disposed in the reverse order of Measure, since Dispose simply makes the parent active again.
 * Snapshot charges open scopes up to now and turns ticks into milliseconds, sorted by total.
 */
namespace ClassicDefrag.Core;

using System.Diagnostics;

/// <summary>One timed engine stage.</summary>
public sealed record PerformanceRow(
    string Stage, long Calls, double TotalMs, double AverageMs, double LongestMs);

/// <summary>Immutable timing state delivered to the display.</summary>
public sealed record PerformanceSnapshot(
    DateTimeOffset CapturedAt, PerformanceRow[] Rows, string Drive = "",
    double BackgroundDeliveryMs = 0, long SupersededUpdates = 0);

/// <summary>Additive attribution on the clock already used by the engine.</summary>
internal sealed class MoveTimings
{
    private sealed class Entry { internal long Calls, Ticks, Longest; }

    private sealed class Scope(MoveTimings owner, Scope? parent, Entry entry, long started) : IDisposable
    {
        internal readonly Scope? Parent = parent;
        internal readonly Entry Entry = entry;
        internal long Started = started, Elapsed;
        private bool disposed;
        public void Dispose()
        {
            if (disposed)
                return;
            var now = owner.clock();
            // Example at one tick per millisecond: A opens at 0, B opens at 10 and closes at 25, A
            // closes at 30; A gets 10 + 5 = 15 and B gets 15.
            owner.Charge(now);
            Entry.Longest = Math.Max(Entry.Longest, Elapsed);
            owner.active = Parent;
            if (Parent is not null)
                Parent.Started = now;
            disposed = true;
        }
    }

    private readonly Func<long> clock;
    private readonly double ticksPerMs;
    private readonly Dictionary<string, Entry> entries = [];
    private Scope? active;

    internal MoveTimings(Func<long>? timestamp = null, long frequency = 0)
    {
        clock = timestamp ?? Stopwatch.GetTimestamp;
        ticksPerMs = (frequency > 0 ? frequency : Stopwatch.Frequency) / 1000d;
    }

    internal IDisposable Measure(string stage)
    {
        var now = clock();
        // The scope being interrupted is charged up to now before the new one becomes active.
        Charge(now);
        if (!entries.TryGetValue(stage, out var entry))
            entries.Add(stage, entry = new());
        entry.Calls++;
        return active = new(this, active, entry, now);
    }

    private void Charge(long now)
    {
        if (active is not null)
        {
            active.Elapsed += now - active.Started;
            active.Entry.Ticks += now - active.Started;
            active.Started = now;
        }
    }

    internal PerformanceSnapshot Snapshot()
    {
        var rows = new List<PerformanceRow>();
        var open = new Dictionary<Entry, long>();
        Charge(clock());
        for (var scope = active; scope is not null; scope = scope.Parent)
            open[scope.Entry] = Math.Max(open.GetValueOrDefault(scope.Entry), scope.Elapsed);
        foreach (var (stage, entry) in entries)
        {
            var current = Math.Max(entry.Longest, open.GetValueOrDefault(entry));
            // Calls is at least one here, since an entry is only created in Measure, which also
            // counts the call.
            rows.Add(new(stage, entry.Calls, entry.Ticks / ticksPerMs,
                entry.Ticks / ticksPerMs / entry.Calls, current / ticksPerMs));
        }
        return new(DateTimeOffset.Now, rows.OrderByDescending(row => row.TotalMs).ToArray());
    }
}
