/*
 * Runs one saved maintenance schedule from start to finish and returns an exit code. RunAsync
 * checks rights and its install location, reads the schedule, then takes a lease on the volume and
 * starts a stop-file watcher. It confirms the volume identity several times, picks HDD
 * defragmentation or SSD retrim from the media type, and saves the report after each stage through
 * SaveAsync. The report record is replaced with `with` copies as it grows, and the capture
 * callback keeps the latest performance and packing data for it. Capture renders the before and
 * after maps into PNG images.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using ClassicDefrag.Core;

namespace ClassicDefrag.App;

internal static class ScheduleRunner
{
    /// <summary>
    /// ParseExact with "N" accepts only 32 hex digits and throws otherwise, and reformatting gives
    /// a lowercase folder name, so the result is always a direct child of Reports.
    /// </summary>
    internal static string ReportDirectory(string id) => Path.Combine(ScheduleStore.Root, "Reports", Guid.ParseExact(id, "N").ToString("N"));

    /// <summary>
    /// Returns 0 on success or when the schedule is missing or disabled, 1 on failure or an
    /// incomplete engine result, and 2 when stopped by request. Exceptions thrown before the outer
    /// try, from the rights check, the location check, directory setup or reading the schedule,
    /// propagate instead of producing a code.
    /// </summary>
    internal static async Task<int> RunAsync(string id)
    {
        var live = default(ScheduleLive);
        using var control = new MoveControl();
        using var operation = new CancellationTokenSource();
        var report = new BetaReport
        {
            Maintenance = true,
            Operation = "Scheduled maintenance",
        };
        using var stop = new CancellationTokenSource();
        var watcher = Task.CompletedTask;
        var reportPath = ReportDirectory(id);
        var stopPath = ScheduleStore.SettingsPath(id) + ".stop";
        var disk = new NativeDisk();
        MapSnapshot? before = null;
        EngineReport? final = null;
        PerformanceSnapshot? performance = null;
        PackingProgress? packing = null;
        // Forwards every worker reply to the live view once it exists and keeps only the most
        // recent performance and packing values, which the report picks up later.
        Action<WorkerReply> capture = reply =>
        {
            live?.Publish(reply);
            if (reply.Performance is PerformanceSnapshot current) performance = current;
            if (reply.Packing is PackingProgress progress) packing = progress;
        };
        var exitCode = 0;
        MaintenanceLease? lease = null;
        NativePreparation? prepared = null;
        ScheduleStore.RequireAdministrator();
        var runtime = Path.GetFullPath(AppContext.BaseDirectory);
        // The trailing separator means a sibling folder such as Runtime2 does not match the
        // prefix. The comparison ignores case.
        if (!runtime.StartsWith(Path.Combine(ScheduleStore.Root, "Runtime") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Scheduled maintenance must run from the protected scheduler installation.");
        MaintenanceLease.EnsureProtectedDirectory(ScheduleStore.Root);
        MaintenanceLease.EnsureProtectedDirectory(Path.Combine(ScheduleStore.Root, "Reports"));
        MaintenanceLease.EnsureProtectedDirectory(reportPath);
        var settings = ScheduleStore.Read(id);
        // A missing or disabled schedule ends here with 0, before any lease, viewer or report is
        // created.
        if (settings is null || !settings.Enabled) return 0;
        report = report with { Drive = settings.Drive };
        try
        {
            try
            {
                // The lease is taken inside the try, so a failure here is still recorded as "Not
                // completed" and saved by the finally block. In that case live is still null, so
                // no viewer is finished.
                lease = MaintenanceLease.Acquire(settings.Volume);
                live = new ScheduleLive(settings, operation, control, null, report.FileName);
                await Task.Run(() => ScheduleStore.OpenScheduledViewer(id));
                // An old stop file is removed before the watcher starts, so an earlier stop
                // request cannot cancel this run.
                File.Delete(stopPath);
                watcher = WatchStopAsync(stopPath, operation, stop.Token);
                await SaveAsync(report with { Outcome = "Checking the selected drive." }, reportPath);
                // The volume name is compared again after planning, after analysis or the SSD
                // read, and around the final read, so a letter that is remapped at any stage
                // aborts the run.
                if (OptimizationPlanner.VolumeName(settings.Drive) != settings.Volume)
                    throw new IOException("Skipped: the drive letter now refers to a different volume. Update the schedule in ClassicDefrag.");
                var plan = await Task.Run(() => OptimizationPlanner.Prepare(settings.Drive, operation.Token));
                if (plan.VolumeName != settings.Volume)
                    throw new IOException("The scheduled volume changed during identification. No maintenance started.");
                var kind = MaintenancePolicy.For(plan.Media);
                if (kind == MaintenanceKind.Unavailable)
                    throw new IOException(MaintenancePolicy.UnavailableReason(plan.Media));
                report = report with { Media = plan.Media, Operation = kind == MaintenanceKind.Retrim ? "Scheduled SSD optimization (TRIM)" : "Scheduled HDD defragmentation", Outcome = "Preparing the drive." };
                await SaveAsync(report, reportPath);
                if (kind == MaintenanceKind.Defragment)
                {
                    live.Phase("Analyzing", "Analyzing the HDD before scheduled defragmentation…");
                    // Only the HDD path sets prepared. Later, that decides whether
                    // NativeCompaction.Run or RetrimAsync is used.
                    prepared = await Task.Run(() => NativeCompaction.Prepare(settings.Drive, capture, operation.Token));
                    if (prepared.Volume.VolumeName != settings.Volume) throw new IOException("The scheduled volume changed during analysis. No moves started.");
                    before = prepared.Snapshot;
                }
                else
                {
                    live.Phase("Preparing", "Reading SSD space usage before optimization…");
                    // The SSD map is read first and the plan is prepared again afterwards, so
                    // identity and TRIM support are confirmed as close as possible to the start of
                    // the task.
                    before = await Task.Run(() => disk.Read(settings.Drive, "", capture, operation.Token, false, plan.Media));
                    plan = await Task.Run(() => OptimizationPlanner.Prepare(settings.Drive, operation.Token));
                    if (plan.VolumeName != settings.Volume || MaintenancePolicy.For(plan.Media) != MaintenanceKind.Retrim)
                        throw new IOException("The SSD identity or maintenance support changed. No task started.");
                }
                // The before-maintenance snapshot is stored as Before and later passed to
                // VerificationSummary as the baseline.
                live.Publish(new WorkerReply("snapshot", "", null, before));
                report = report with { Before = before, BeforeImage = Capture(before), Outcome = "Maintenance is running. Completion has not been recorded." };
                report = report with { BeforeImageNote = report.BeforeImage is null ? "The before map image could not be captured." : "Scheduled run: drive map before maintenance; no desktop content." };
                await SaveAsync(report, reportPath);
                if (prepared is not null)
                {
                    live.Phase("Defragmenting", "Scheduled defragmentation is running…");
                    final = await Task.Run(() => NativeCompaction.Run(prepared, control, capture, operation.Token));
                }
                else
                {
                    live.Phase("Optimizing SSD", "Scheduled SSD optimization is running…");
                    final = await WindowsAnalysis.RetrimAsync(plan, row => capture(new WorkerReply("engine-row", "", null, null, row)), operation.Token);
                }
                live.Publish(new WorkerReply("engine-result", "", null, null, null, final));
                live.Phase("Verifying", kind == MaintenanceKind.Defragment ? "Verifying the resulting file layout…" : "Refreshing SSD space usage…");
                // This save happens before the final read, so the engine rows are on disk even if
                // verification fails or is stopped.
                report = report with { Rows = final.Rows, Performance = performance, Packing = packing, Outcome = "Maintenance ended. Checking the result." };
                await SaveAsync(report, reportPath);
                if (OptimizationPlanner.VolumeName(settings.Drive) != settings.Volume)
                    throw new IOException("The volume changed before the final check. The result could not be verified.");
                // The boolean argument is true only for HDD runs, and the read uses the media type
                // from the latest plan.
                var after = await Task.Run(() => disk.Read(settings.Drive, "", capture, operation.Token,
                    kind == MaintenanceKind.Defragment, plan.Media));
                live.Publish(new WorkerReply("snapshot", "", null, after));
                if (OptimizationPlanner.VolumeName(settings.Drive) != settings.Volume)
                    throw new IOException("The volume changed during the final check. The result could not be verified.");
                if (kind == MaintenanceKind.Defragment)
                {
                    var verify = VerificationSummary.Build(before, after, "", final);
                    // The verification rows are appended after the engine rows, and the
                    // verification message replaces the outcome.
                    report = report with { Outcome = verify.Message, Rows = [.. final.Rows, .. verify.Rows] };
                }
                else
                {
                    report = report with { Outcome = "SSD optimization: " + PerformanceWindow.SsdOutcome(final), Rows = [.. final.Rows, new("Run", "Observed SSD task time", PerformanceWindow.SsdDuration(final))] };
                }
                // Any nonzero exit code, stop request or waiting stop gives 1. For example,
                // ExitCode 0 with StopRequested true still returns 1.
                exitCode = final.ExitCode == 0 && !final.StopRequested && !final.StoppedWaiting ? 0 : 1;
                report = report with { After = after, AfterImage = Capture(after) };
                report = report with { AfterImageNote = report.AfterImage is null ? "The after map image could not be captured." : "Scheduled run: drive map after the task; SSD optimization does not rearrange files." };
            }
            catch (OperationCanceledException)
            {
                // When final is set, the engine finished and only the final check was interrupted,
                // so the message says so.
                report = report with { Outcome = final is null ? "Stopped by request. No completed result is claimed." : "Stopped by request. Maintenance ended, but its final check did not finish." };
                exitCode = 2;
            }
            catch (Exception error)
            {
                report = report with { Outcome = "Not completed: " + error.Message };
                exitCode = 1;
            }
        }
        finally
        {
            // The watcher is cancelled and awaited first, so it cannot cancel the operation after
            // this point. The nested finally blocks still finish the viewer and release the lease
            // even if the last save throws.
            stop.Cancel();
            await watcher;
            report = report with { Finished = true, CapturedAt = DateTimeOffset.Now, Performance = performance, Packing = packing };
            try
            {
                await SaveAsync(report, reportPath);
            }
            finally
            {
                try
                {
                    if (live is not null) { live.Finish(report.Outcome, report.FileName); await live.DisposeAsync(); }
                }
                finally
                {
                    lease?.Dispose();
                }
            }
        }
        return exitCode;
    }

    /// <summary>
    /// Polls once a second and cancels the operation on every pass while the stop file exists.
    /// Cancelling stop ends the delay, and that exception is swallowed so awaiting the watcher
    /// never throws.
    /// </summary>
    private static async Task WatchStopAsync(string path, CancellationTokenSource operation, CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                if (File.Exists(path)) operation.Cancel();
                await Task.Delay(1000, stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Writes the full report under its own file name, then overwrites latest.json with a short
    /// summary of the newest state.
    /// </summary>
    private static async Task SaveAsync(BetaReport report, string directory)
    {
        await ReportJournal.WriteAsync(Path.Combine(directory, report.FileName), report);
        File.WriteAllText(Path.Combine(directory, "latest.json"), JsonSerializer.Serialize(new { report.Outcome, report.Finished, report.FileName, Updated = DateTimeOffset.Now }));
    }

    /// <summary>
    /// Lays out a DiskMapView off screen at a fixed width of 1176 at 96 DPI, with the height taken
    /// from layout. Any rendering or encoding exception returns null, and the caller records that
    /// in the image note.
    /// </summary>
    private static byte[]? Capture(MapSnapshot snapshot)
    {
        var view = new DiskMapView { Snapshot = snapshot };
        try
        {
            const double width = 1176;
            view.SetViewportWidth(width);
            view.Measure(new System.Windows.Size(width, double.PositiveInfinity));
            view.Arrange(new Rect(0, 0, width, view.Height));
            view.UpdateLayout();
            // The height is rounded up and kept at least 1 pixel. For example, a layout height of
            // 0 gives a 1176×1 bitmap, and 300.2 gives 301.
            var image = new RenderTargetBitmap((int)width, Math.Max(1, (int)Math.Ceiling(view.Height)), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            image.Render(view);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
        catch (Exception) { return null; }
    }
}
