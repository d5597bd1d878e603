/*
 * Record of one scheduled run's status, with checks for recency and whether it can be paused.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

/// <summary>
/// Optional fields default to the starting "Checking" state, with zero versions and no map or
/// report data.
/// </summary>
internal sealed record ScheduleLiveState(string Id, string RunId, string Drive,
    string Volume, int ProcessId, DateTimeOffset UpdatedAt, string Phase = "Checking",
    string Message = "Checking the scheduled drive…", bool PauseRequested = false,
    bool Paused = false, bool Stopping = false, bool Completed = false,
    long SnapshotVersion = 0, long MoveVersion = 0, MapSnapshot? Snapshot = null,
    MoveUpdate? Move = null, PerformanceSnapshot? Performance = null,
    PackingProgress? Packing = null, EngineReport? Engine = null,
    string ReportName = "")
{
    /// <summary>
    /// Recent only if stamped under eight seconds ago and at most two seconds ahead, so a
    /// ten-second-old stamp fails.
    /// </summary>
    internal bool Fresh => DateTimeOffset.UtcNow - UpdatedAt < TimeSpan.FromSeconds(8) &&
        UpdatedAt <= DateTimeOffset.UtcNow.AddSeconds(2);
    /// <summary>
    /// Requires the exact phase "Defragmenting" and no completion or stop.
    /// </summary>
    internal bool CanPause => !Completed && !Stopping && Phase == "Defragmenting";
}
