/*
 * Record of one scheduled run's status, with checks for recency and whether it can be paused.
 * ScheduleLive publishes a run's record in its live file beside the schedule's settings, rewritten
 * every second so that it stays fresh, and serves the run's control pipe, which takes one command
 * byte: 1 pauses, 2 resumes, 3 stops.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using ClassicDefrag.Core;
using Microsoft.Win32.SafeHandles;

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

internal sealed class ScheduleLive : IAsyncDisposable
{
    private readonly object sync = new();
    private readonly string path;
    private readonly CancellationTokenSource operation, lifetime = new();
    private readonly MoveControl control;
    private readonly Task heartbeat, server;
    private ScheduleLiveState state;

    /// <summary>
    /// Writes the starting state, with the starting map if one is given, at once, so a viewer opened
    /// next finds it fresh.
    /// </summary>
    internal ScheduleLive(ScheduleSettings settings, CancellationTokenSource operation, MoveControl control, MapSnapshot? snapshot, string reportName)
    {
        path = LivePath(settings.Id);
        this.operation = operation;
        this.control = control;
        state = new(settings.Id, Guid.NewGuid().ToString("N"), settings.Drive, settings.Volume, Environment.ProcessId,
            DateTimeOffset.UtcNow, Snapshot: snapshot, ReportName: reportName);
        Write();
        heartbeat = BeatAsync();
        server = Task.Run(() => ServeAsync(settings.ViewerSid));
    }

    /// <summary>
    /// Keeps the newest snapshot, move, measurements and engine report; each new snapshot or move
    /// raises its version, and Paused follows the paused and resumed replies.
    /// </summary>
    internal void Publish(WorkerReply reply)
    {
        lock (sync)
            state = state with
            {
                Message = reply.Message.Length > 0 ? reply.Message : state.Message,
                Paused = reply.Kind == "paused" || reply.Kind != "resumed" && state.Paused,
                Snapshot = reply.Snapshot ?? state.Snapshot,
                SnapshotVersion = state.SnapshotVersion + (reply.Snapshot is null ? 0 : 1),
                Move = reply.Move ?? state.Move,
                MoveVersion = state.MoveVersion + (reply.Move is null ? 0 : 1),
                Performance = reply.Performance ?? state.Performance,
                Packing = reply.Packing ?? state.Packing,
                Engine = reply.Engine ?? state.Engine,
            };
    }

    internal void Phase(string phase, string message)
    {
        lock (sync) state = state with { Phase = phase, Message = message };
        Write();
    }

    internal void Finish(string outcome, string reportName)
    {
        lock (sync) state = state with { Completed = true, Paused = false, Message = outcome, ReportName = reportName };
        Write();
    }

    /// <summary>
    /// 1 pauses the moves, 2 resumes them, 3 cancels the operation and marks Stopping. Other bytes
    /// change nothing.
    /// </summary>
    internal void Control(byte command)
    {
        if (command is 1 or 2)
        {
            if (command == 1) control.Pause(); else control.Resume();
            lock (sync) state = state with { PauseRequested = command == 1 };
        }
        else if (command == 3)
        {
            lock (sync) state = state with { Stopping = true };
            operation.Cancel();
        }
        Write();
    }

    /// <summary>
    /// Writes the whole state to "&lt;live file&gt;.tmp", which the viewers' "*.json.live.json" pattern
    /// does not match, then replaces the live file with it. Readers share the live file for
    /// deletion, so the replace never waits on a reader and a read always gets a whole state.
    /// </summary>
    private void Write()
    {
        lock (sync)
        {
            state = state with { UpdatedAt = DateTimeOffset.UtcNow };
            using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
                JsonSerializer.Serialize(stream, state);
            File.Move(path + ".tmp", path, true);
        }
    }

    private async Task BeatAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(lifetime.Token))
                try { Write(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// One connection at a time, named after the run; a client has five seconds to send its byte.
    /// A pipe that cannot be served leaves the run going without remote control.
    /// </summary>
    private async Task ServeAsync(string viewer)
    {
        try
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new(new SecurityIdentifier(viewer), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            while (!lifetime.IsCancellationRequested)
            {
                await using var pipe = NamedPipeServerStreamAcl.Create(PipeName(state.RunId), PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1, 1, security);
                await pipe.WaitForConnectionAsync(lifetime.Token);
                try
                {
                    using var work = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    work.CancelAfter(TimeSpan.FromSeconds(5));
                    var command = new byte[1];
                    await pipe.ReadExactlyAsync(command, work.Token);
                    Control(command[0]);
                }
                catch (Exception error) when (error is IOException or OperationCanceledException) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Trace.WriteLine("Scheduled control: " + error.Message); }
    }

    /// <summary>
    /// The stopped loops write nothing more, so the last state written stays in the file.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lifetime.Cancel();
        await heartbeat;
        await server;
        lifetime.Dispose();
    }

    /// <summary>
    /// Null when the file is missing, unreadable, half written or holds another schedule's state.
    /// </summary>
    internal static ScheduleLiveState? Read(string id)
    {
        try
        {
            using var stream = new FileStream(LivePath(id), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var state = JsonSerializer.Deserialize<ScheduleLiveState>(stream);
            return state?.Id == id ? state : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Sends one command byte to the run, after checking that the run's own process serves the pipe.
    /// </summary>
    internal static async Task SendAsync(ScheduleLiveState state, byte command)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var pipe = new NamedPipeClientStream(".", PipeName(state.RunId), PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token);
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server) || server != state.ProcessId)
            throw new IOException("The scheduled task's control channel belongs to another process.");
        await pipe.WriteAsync(new[] { command }, timeout.Token);
    }

    private static string LivePath(string id) => ScheduleStore.SettingsPath(id) + ".live.json";

    private static string PipeName(string runId) => "ClassicDefrag-Schedule-" + runId;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
}
