/*
 * Runs the helper's side of a local named-pipe session: it connects to the main program, reads one
 * JSON request per line and writes JSON replies back through an outbox. Cancel, pause and resume
 * requests are handled at once, while read, analyze, prepare-optimize and optimize requests run
 * one at a time on a shared HelperSession. The session keeps state between requests: a cached
 * analysis that a later prepare-optimize can reuse, and a pending plan that only the next optimize
 * request may consume. Any failure in the read loop ends the session, and cleanup then cancels and
 * drains the running operation.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

internal static class ReaderHost
{
    public static async Task RunAsync(string id)
    {
        // The pipe name is the fixed prefix plus the id passed in, and both sides must build the
        // same name; ConnectAsync gives up after 15000 ms.
        using var pipe = new NamedPipeClientStream(
            ".", "ClassicDefrag-" + id, PipeDirection.InOut, PipeOptions.Asynchronous);
        var disk = new NativeDisk();
        CancellationTokenSource? active = null;
        // Starts as a completed task so the first operation's await returns at once.
        Task running = Task.CompletedTask;
        WorkerReplyOutbox? outbox = null;
        using var shutdown = new CancellationTokenSource();
        using var session = new HelperSession();
        try
        {
            await pipe.ConnectAsync(15000);
            var reader = new StreamReader(pipe, leaveOpen: true);
            var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            outbox = new WorkerReplyOutbox(async reply =>
                await writer.WriteLineAsync(JsonSerializer.Serialize(reply)).ConfigureAwait(false), shutdown.Cancel);
            Action<WorkerReply> send = outbox.Publish;
            string? line = null;
            // Cancelling shutdown ends this pending read, and through the linked sources it also
            // cancels the running operation.
            while ((line = await reader.ReadLineAsync(shutdown.Token)) is not null) {
                // The limit counts characters, not bytes; an oversized line throws out of the loop
                // and closes the whole session instead of sending an error reply.
                if (line.Length > 32 * 1024) throw new InvalidDataException("Request too large.");
                // A JSON null literal gives a null request, which falls through to the
                // unsupported-operation reply; malformed JSON throws and ends the session.
                var request = JsonSerializer.Deserialize<WorkerRequest>(line);
                // Cancel and pause control requests skip the await below, so they act on an
                // operation that is still running.
                if (request?.Operation == "cancel") { active?.Cancel(); continue; }
                if (request?.Operation is "pause" or "resume") { session.Control(request.Operation); continue; }
                if (request?.Operation is not ("read" or "analyze" or "prepare-optimize" or "optimize"))
                { send(new("error", "Unsupported helper operation.")); continue; }
                // A new operation waits for the previous one to finish, and no further lines are
                // read meanwhile, so a cancel sent after it is only seen once that wait ends.
                await running;
                active?.Dispose();
                active = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
                // Not awaited here, so the loop can go on reading control requests while this
                // operation runs.
                running = session.RunAsync(disk, request!, send, active.Token);
            }
        }
        finally
        {
            // Cancel first and dispose the pipe next, so the operation and any blocked pipe I/O
            // can finish before the await below.
            active?.Cancel();
            pipe.Dispose();
            // IOException from the drained operation is ignored because the pipe has just been
            // closed under it.
            try { await running; } catch (IOException) { }
            // The outbox is disposed only after the operation has finished, so that operation's
            // last replies go through an outbox that is still live.
            if (outbox is not null) await outbox.DisposeAsync();
            active?.Dispose();
        }
    }

    /// <summary>
    /// Holds the state that links requests to each other; prepare-optimize fills pendingPlan and
    /// pendingVolume, and optimize clears both before it checks them, so each approval can be used
    /// only once.
    /// </summary>
    private sealed class HelperSession : IDisposable
    {
        private readonly RecentAnalysisCache recentAnalysis = new();
        private readonly MoveControl movement = new();
        private NativePreparation? pendingPlan;
        private OptimizationPlan? pendingVolume;

        public void Control(string operation)
        {
            if (operation == "pause") movement.Pause();
            else movement.Resume();
        }

        public void Dispose() { movement.Dispose(); }

        public async Task RunAsync(
            NativeDisk disk, WorkerRequest request, Action<WorkerReply> send,
            CancellationToken cancellation)
        {
            MaintenanceLease? maintenanceLease = null;
            try
            {
                if (request.Operation == "prepare-optimize")
                {
                    // Clearing first means a prepare that fails or is cancelled leaves nothing
                    // approved.
                    pendingPlan = null;
                    pendingVolume = null;
                    send(new("hardware", "Checking drive type and maintenance support…"));
                    OptimizationPlan approvedVolume = await Task.Run(
                        () => OptimizationPlanner.Prepare(request.Drive, cancellation),
                        cancellation);
                    var maintenance = MaintenancePolicy.For(approvedVolume.Media);
                    MapSnapshot? prepared = null;
                    if (maintenance == MaintenanceKind.Defragment)
                    {
                        // A null result means no cached analysis was usable, and a fresh planning
                        // scan runs instead.
                        pendingPlan = recentAnalysis.Take(approvedVolume, DateTimeOffset.Now);
                        if (pendingPlan is not null)
                        {
                            // The reuse note goes at the front of Exclusions so it comes first in
                            // the plan's report rows.
                            pendingPlan = pendingPlan with { Exclusions = [
                                new ReportRow("Plan", "Analysis", "Reused completed analysis from " + pendingPlan.Snapshot.Analysis!.UpdatedAt.ToString("G")),
                                .. pendingPlan.Exclusions] };
                            send(new("hardware", "Reusing the completed analysis. Checking current free space and file locations before moves…"));
                            send(new("engine-row", "", Row: new("Plan", "Analysis",
                                "Reused completed analysis from " + pendingPlan.Snapshot.Analysis!.UpdatedAt.ToString("G"))));
                        }
                        else
                        {
                            NativePreparation fresh = await Task.Run(
                                () => NativeCompaction.Prepare(request.Drive, send,
                                    cancellation), cancellation);
                            pendingPlan = fresh with { Exclusions = [
                                new ReportRow("Plan", "Analysis", "New planning scan completed"),
                                .. fresh.Exclusions] };
                            send(new("engine-row", "", Row: new("Plan", "Analysis",
                                "New planning scan completed")));
                        }
                        // For compaction, the volume comes from the plan itself and not from
                        // approvedVolume.
                        pendingVolume = pendingPlan.Volume;
                        prepared = pendingPlan.Snapshot;
                        send(new("engine-row", "", Row: new("Plan", "Eligible files",
                            pendingPlan.Files.Length.ToString("N0"))));
                        send(new("engine-row", "", Row: new("Plan", "Excluded allocated streams",
                            pendingPlan.Excluded.ToString("N0"))));
                    }
                    else if (maintenance == MaintenanceKind.Retrim)
                    {
                        // Retrim media never use a cached analysis, so the cache is dropped and
                        // the before-map is read directly.
                        recentAnalysis.Clear();
                        prepared = await Task.Run(
                            () => disk.Read(request.Drive, "", send, cancellation, false, approvedVolume.Media), cancellation);
                        // The name is checked again after the slow read, so a drive letter that
                        // moved to another volume during capture is rejected.
                        if (OptimizationPlanner.VolumeName(request.Drive) != approvedVolume.VolumeName)
                            throw new IOException("The selected volume changed while capturing the before map.");
                        pendingVolume = approvedVolume;
                    }
                    else throw new NotSupportedException(
                        MaintenancePolicy.UnavailableReason(approvedVolume.Media));
                    // A cancel that arrives late sends a cancelled reply instead of a plan, and
                    // the catch clears the pending state set above.
                    cancellation.ThrowIfCancellationRequested();
                    send(new("plan", "", null, prepared, Plan: pendingVolume));
                }
                else if (request.Operation == "optimize")
                {
                    recentAnalysis.Clear();
                    NativePreparation? approved = pendingPlan;
                    OptimizationPlan? approvedVolume = pendingVolume;
                    // The pending state is cleared before validation, so a wrong token or drive
                    // also throws the plan away and a new prepare-optimize is needed.
                    pendingPlan = null; pendingVolume = null;
                    if (approvedVolume is null || request.Confirmation != approvedVolume.Token
                        || request.Drive != approvedVolume.Drive)
                        throw new InvalidOperationException(
                            "Optimization requires a fresh confirmation for this drive.");
                    var maintenance = MaintenancePolicy.For(approvedVolume.Media);
                    // The lease is held for the whole run and released in the finally, whether the
                    // run succeeds or not.
                    maintenanceLease = MaintenanceLease.Acquire(
                        approvedVolume.VolumeName);
                    EngineReport finalReport;
                    if (maintenance == MaintenanceKind.Retrim)
                        finalReport = await WindowsAnalysis.RetrimAsync(approvedVolume, row => send(new(
                            "engine-row", "", Row: row)), cancellation);
                    else if (maintenance == MaintenanceKind.Defragment && approved is not null)
                    {
                        // Clears any pause left from an earlier request, so the new run does not
                        // start out stalled.
                        movement.Resume();
                        finalReport = await Task.Run(() => NativeCompaction.Run(
                            approved, movement, send, cancellation),
                            cancellation);
                    }
                    else throw new InvalidOperationException("A valid maintenance plan is required.");
                    send(new("engine-result", "", null, null, null, finalReport));
                }
                else
                {
                    pendingPlan = null; pendingVolume = null;
                    await RunReadAsync(disk, request, send, cancellation);
                }
            }
            catch (OperationCanceledException)
            {
                // Every failure drops both the cache and the pending plan, so no later request can
                // reuse state from an aborted one.
                recentAnalysis.Clear();
                pendingPlan = null; pendingVolume = null;
                send(new("cancelled", "Operation cancelled before the engine started."));
            }
            catch (Exception ex)
            {
                recentAnalysis.Clear();
                pendingPlan = null; pendingVolume = null;
                send(new("error", ex.Message));
            }
            finally
            {
                maintenanceLease?.Dispose();
            }
        }

        private async Task RunReadAsync(
            NativeDisk disk, WorkerRequest request, Action<WorkerReply> send,
            CancellationToken cancellation)
        {
            // Only a plain analyze collects planning data; a request with ExpectedVolume set is a
            // verification read and gets no builder.
            var builder = request.Operation == "analyze" && request.ExpectedVolume.Length == 0
                ? new AnalysisPlanBuilder(1000000) : null;
            string volumeName = "";
            try
            {
                recentAnalysis.KeepOnlyDrive(request.Drive);
                if (request.Operation == "analyze")
                {
                    // The volume name is taken before the scan and compared after it, so a cache
                    // entry is stored only if the drive kept the same volume the whole time.
                    recentAnalysis.Clear();
                    volumeName = OptimizationPlanner.VolumeName(request.Drive);
                }
                // Verification reads check the volume identity both before and after the scan, and
                // fail if it differs either time.
                if (request.ExpectedVolume.Length > 0
                    && OptimizationPlanner.VolumeName(request.Drive) != request.ExpectedVolume)
                    throw new IOException("The selected drive no longer refers to the optimized volume. Verification was not started.");
                var snapshot = await Task.Run(
                    () => disk.Read(request.Drive, request.Operation == "analyze" ? "" : request.FilePath,
                        send, cancellation, request.Operation == "analyze",
                        null, builder is null ? null : builder.Collect), cancellation);
                if (request.ExpectedVolume.Length > 0
                    && OptimizationPlanner.VolumeName(request.Drive) != request.ExpectedVolume)
                    throw new IOException("The volume identity changed during verification. Results cannot verify the optimized volume.");
                // The cache is filled only from a complete, uncancelled scan of fixed media; any
                // other result is still sent but not cached.
                if (builder is not null && snapshot.Analysis is { Complete: true, Cancelled: false }
                    && snapshot.Media?.Kind == MediaKind.Hdd)
                {
                    try
                    {
                        var volume = await Task.Run(
                            () => OptimizationPlanner.Prepare(request.Drive, cancellation),
                            cancellation);
                        if (volume.VolumeName == volumeName)
                        {
                            // If validation or preparation throws one of the exception types
                            // caught below, the cache is cleared and the scan result is still
                            // sent.
                            OptimizationPlanner.Validate(volume with { Media = snapshot.Media }, volume, DateTimeOffset.Now);
                            recentAnalysis.Store(builder.Build(volume, snapshot));
                        }
                    }
                    catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception
                        or NotSupportedException or InvalidOperationException)
                    {
                        recentAnalysis.Clear();
                    }
                }
                cancellation.ThrowIfCancellationRequested();
                // A scan that ended itself as cancelled is still sent with its snapshot, but with
                // the kind "cancelled".
                send(new(snapshot.Analysis?.Cancelled == true ? "cancelled" : "result", "", null, snapshot));
            }
            catch (OperationCanceledException)
            {
                recentAnalysis.Clear();
                send(new("cancelled", "Read cancelled. The displayed map may be from an earlier scan."));
            }
            catch (Exception ex)
            {
                recentAnalysis.Clear();
                send(new("error", ex.Message));
            }
        }
    }
}
