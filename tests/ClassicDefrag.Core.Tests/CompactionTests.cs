/*
 * Runs NativeCompaction.Prepare and Run against an InMemoryVolume reached through NativeDisk. The
 * tests check the final cluster layouts, the reply stream, the report counts and the outcome for
 * changed, busy and unmovable files, and that pause and stop act between moves. They also check
 * AnalysisPlanBuilder's limits, RecentAnalysisCache's refusals and VerificationSummary's messages
 * on the same volume. Prepared analyses the volume before its change callback runs, so every
 * change lands behind the plan.
 */
using ClassicDefrag.Stubs;

namespace ClassicDefrag.Core.Tests;

public class CompactionTests
{
    private const FileAttributes Plain = FileAttributes.Archive;
    private static readonly VolumeMediaInfo Hdd = new(MediaKind.Hdd, [new(0, "Disk", MediaKind.Hdd, "SATA", true, false, "")], DateTimeOffset.Now);

    /// <summary>
    /// The volume name passed in is what Prepare and the cache compare, so a plan named "W" no
    /// longer matches one named "V".
    /// </summary>
    private static OptimizationPlan Plan(string name = "V") => new("T", InMemoryVolume.Root, name, "", 1L << 26, 1L << 25, Hdd, DateTimeOffset.Now);

    /// <summary>
    /// Every drive opens the same InMemoryVolume, and every disk reports as an HDD.
    /// </summary>
    private static NativeDisk Disk(InMemoryVolume volume) => new(_ => volume, volume, (_, _) => Hdd);

    /// <summary>e and x leave a 3-cluster gap at 2, a is fragmented with room after its first run,
    /// r is read-only, busy cannot be opened and big needs two move requests.</summary>
    private static (InMemoryVolume, NativePreparation) Prepared(Action<InMemoryVolume>? change = null)
    {
        // The volume has 16384 clusters of 4096 bytes, which is 64 MiB. Allocated before the run:
        // 2 + 10 + 8 + 5 + 3 + 5000 = 5028 clusters, with 3384 free after big.bin at the end.
        var volume = new InMemoryVolume(16384);
        volume.Add("e.txt", Plain, (0, 2));
        volume.Add("x.txt", Plain, (5, 10));
        volume.Add("a.txt", Plain, (20, 4), (40, 4));
        volume.Add("r.sys", FileAttributes.ReadOnly, (60, 5));
        volume.Add("busy.txt", Plain, (100, 3));
        volume.Add("big.bin", Plain, (8000, 5000));
        var prepared = NativeCompaction.Prepare(InMemoryVolume.Root, _ => { }, default, Disk(volume), (_, _) => Plan());
        change?.Invoke(volume);
        return (volume, prepared);
    }

    private static Dictionary<string, string> Values(EngineReport report) => report.Rows.ToDictionary(row => row.Measurement, row => row.Value);

    [Fact]
    public void RunJoinsAndPacksWhatThePlanAllowsAndAFreshAnalysisAgrees()
    {
        // busy.txt is marked busy only after the analysis, so the plan still counts it. Of the six
        // files, five are planned and one is excluded.
        var (volume, prepared) = Prepared(volume => volume["busy.txt"].Busy = true);
        Assert.Equal((5, 1L), (prepared.Files.Length, prepared.Excluded));
        var replies = new List<WorkerReply>();
        using var control = new MoveControl();
        var report = NativeCompaction.Run(prepared, control, replies.Add, default, volume);

        Assert.Equal((0, true, false), (report.ExitCode, report.Optimization, report.StopRequested));
        Assert.Equal(prepared.Exclusions, report.Rows[..prepared.Exclusions.Length]);
        var values = Values(report);
        Assert.Equal(("1", "3", "2", "1", "1", "Completed"), (values["Files joined"], values["Files packed"], values["Packing passes"],
            values["Skipped files"], values["In use or could not be opened"], values["Run outcome"]));
        // x.txt closes the gap at 2 and a.txt is joined at 12. big.bin is packed at 103, past
        // busy.txt. That leaves gaps of 40 clusters (20 to 59) and 35 clusters (65 to 99), which
        // are the 75 gap clusters checked below, and a tail of 16384 - 5103.
        foreach (var (path, start, length) in new[] { ("e.txt", 0L, 2L), ("x.txt", 2, 10), ("a.txt", 12, 8), ("r.sys", 60, 5), ("busy.txt", 100, 3), ("big.bin", 103, 5000) })
            Assert.Equal([new ClusterExtent(0, start, length)], volume[path].Streams[""]);
        // The 5000-cluster move of big.bin went as two requests, 4096 clusters and then 904.
        Assert.Equal([4096L, 904L], replies.Where(reply => reply.Move?.Path == @"X:\big.bin::$DATA").Select(reply => reply.Move!.Clusters));
        Assert.Contains(replies, reply => reply.Kind == "move-sample" && reply.MoveSample!.SourceBefore.Length > 0);
        Assert.Equal(InMemoryVolume.Root, replies.Last(reply => reply.Kind == "performance").Performance!.Drive);
        var packing = replies.Last(reply => reply.Kind == "packing").Packing!;
        Assert.Equal((1L, 0L, 75L, 16384L - 5103), (packing.Before.FragmentedFiles, packing.Current.FragmentedFiles,
            packing.Current.GapClusters, packing.Current.FreeTailClusters));

        // A fresh read of the moved volume must agree, cell by cell, with the last map the engine
        // sent, have the same free tail and show no fragmented streams.
        var fresh = Disk(volume).Read(InMemoryVolume.Root, "", _ => { }, default, true);
        var map = replies.Last(reply => reply.Kind == "engine-map").Snapshot!;
        Assert.Equal((0L, fresh.FreeTailClusters), (fresh.Analysis!.FragmentedStreams, map.FreeTailClusters));
        Assert.Equal(fresh.Cells.Select(cell => (cell.Allocated, cell.Contiguous, cell.Fragmented)),
            map.Cells.Select(cell => (cell.Allocated, cell.Contiguous, cell.Fragmented)));
    }

    [Fact]
    public void ChangedAndRefusedFilesAreSkippedAndCounted()
    {
        var (volume, prepared) = Prepared(volume =>
        {
            // a.txt now has runs other than those analysed, so it counts as changed. big.bin
            // refuses its move. These are the two skipped files.
            volume.Relayout("a.txt", (7000, 4), (7010, 4));
            volume["big.bin"].Unmovable = true;
        });
        using var control = new MoveControl();
        // From the engine's first reply on, after it has read its free space, another program holds the gap at 2.
        var values = Values(NativeCompaction.Run(prepared, control, _ => volume.Add("late.txt", Plain, (2, 3)), default, volume));
        Assert.Equal(("2", "1", "1"), (values["Skipped files"], values["Changed since the analysis"], values["Move refused"]));
        // Neither skipped file was touched. busy.txt is not held in this test, and it ends at 15,
        // right after x.txt, because late.txt holds clusters 2 to 4.
        Assert.Equal([new ClusterExtent(0, 7000, 4), new ClusterExtent(4, 7010, 4)], volume["a.txt"].Streams[""]);
        Assert.Equal([new ClusterExtent(0, 8000, 5000)], volume["big.bin"].Streams[""]);
        Assert.Equal([new ClusterExtent(0, 15, 3)], volume["busy.txt"].Streams[""]);
    }

    [Fact]
    public async Task PauseHoldsBetweenMovesAndStopEndsTheRun()
    {
        var (volume, prepared) = Prepared();
        using var control = new MoveControl();
        using var paused = new ManualResetEventSlim();
        var moves = 0;
        var run = Task.Run(() => NativeCompaction.Run(prepared, control, reply =>
        {
            // The pause is requested from inside the first move reply. The paused reply, the 100
            // ms wait and the single move then show that the run holds between moves until Resume.
            if (reply.Kind == "move" && Interlocked.Increment(ref moves) == 1) control.Pause();
            if (reply.Kind == "paused") paused.Set();
        }, default, volume));
        Assert.True(paused.Wait(5000));
        await Task.Delay(100);
        Assert.Equal(1, moves);
        control.Resume();
        Assert.False((await run).StopRequested);
        Assert.True(moves > 1);

        (volume, prepared) = Prepared();
        using var stop = new CancellationTokenSource();
        var replies = new List<WorkerReply>();
        // Cancelling in the first move reply ends the run after that verified move. The report has
        // no exit code, and only one move reply is sent.
        var report = NativeCompaction.Run(prepared, control, reply => { replies.Add(reply); if (reply.Kind == "move") stop.Cancel(); }, stop.Token, volume);
        Assert.Equal((true, null, "Stopped after verified moves"), (report.StopRequested, report.ExitCode, Values(report)["Run outcome"]));
        Assert.Single(replies, reply => reply.Kind == "move");
    }

    [Fact]
    public void PlanningAndCacheRefuseWhatTheyShould()
    {
        var (volume, prepared) = Prepared();
        // The builder holds at most one file. Of the three streams collected, one is planned and
        // one is excluded with the limit message.
        var builder = new AnalysisPlanBuilder(1);
        builder.Collect(prepared.Files[0]);
        builder.Collect(prepared.Files[1]);
        builder.Collect(new(@"X:\m.txt", [], 0, 0, 7));
        var plan = builder.Build(Plan(), prepared.Snapshot);
        Assert.Equal((1, 1L, "Not planned: the plan holds at most 1 files."), (plan.Files.Length, plan.Excluded, plan.Exclusions.Single().Measurement));
        // A plan cannot be built from an analysis that is incomplete or cancelled.
        foreach (var analysis in new[] { prepared.Snapshot.Analysis! with { Complete = false }, prepared.Snapshot.Analysis! with { Cancelled = true } })
            Assert.Throws<InvalidOperationException>(() => builder.Build(Plan(), prepared.Snapshot with { Analysis = analysis }));
        var names = new Queue<string>(["V", "W"]);
        // The plan factory yields "V" and then "W", so the volume name differs between the plans
        // that Prepare obtains, and Prepare throws.
        Assert.Throws<IOException>(() => NativeCompaction.Prepare(InMemoryVolume.Root, _ => { }, default, Disk(volume), (_, _) => Plan(names.Dequeue())));

        var cache = new RecentAnalysisCache();
        cache.Store(prepared);
        // Take empties the cache even when it refuses, so a second Take returns null, and each
        // refused case stores the preparation again. A different name, a different drive or a time
        // 11 minutes later is each refused.
        Assert.Same(prepared, cache.Take(Plan(), DateTimeOffset.Now));
        Assert.Null(cache.Take(Plan(), DateTimeOffset.Now));
        foreach (var (current, now) in new[] { (Plan("W"), DateTimeOffset.Now), (Plan() with { Drive = @"Y:\" }, DateTimeOffset.Now), (Plan(), DateTimeOffset.Now.AddMinutes(11)) })
        {
            cache.Store(prepared);
            Assert.Null(cache.Take(current, now));
        }
        cache.Store(prepared);
        // Keeping only Y:\ drops the preparation made for X:\.
        cache.KeepOnlyDrive(@"Y:\");
        Assert.Null(cache.Take(Plan(), DateTimeOffset.Now));
    }

    [Fact]
    public void VerificationSummaryReportsFinishedIncompleteAndFailedScans()
    {
        var (volume, prepared) = Prepared();
        using var control = new MoveControl();
        var report = NativeCompaction.Run(prepared, control, _ => { }, default, volume);
        var after = Disk(volume).Read(InMemoryVolume.Root, "", _ => { }, default, true);
        // The baseline had 16384 - 5028 - 3384 = 7972 gap clusters, about 31.1 MiB. After the run,
        // 37 gap clusters remain, which is 148.0 KiB.
        var finished = VerificationSummary.Build(prepared.Snapshot, after, "", report);
        Assert.StartsWith("Verified: fragmented streams 1 → 0", finished.Message);
        Assert.Contains(new ReportRow("Verification", "Internal gaps", "31.1 MiB → 148.0 KiB"), finished.Rows);
        var incomplete = VerificationSummary.Build(prepared.Snapshot, after with { Analysis = after.Analysis! with { Complete = false } }, "", report);
        Assert.Equal("Verification did not finish, so the result is not verified.", incomplete.Message);
        // With no verification scan, the failure text wins over everything else. The stop prefix
        // comes from the report, and each after-value reads "Not measured".
        var failed = VerificationSummary.Build(prepared.Snapshot, null, "Access denied", report with { StopRequested = true });
        Assert.Equal("Defragmentation stopped by request. Verification failed: Access denied", failed.Message);
        Assert.Contains(new ReportRow("Verification", "Fragmented streams", "1 → Not measured"), failed.Rows);
    }
}
