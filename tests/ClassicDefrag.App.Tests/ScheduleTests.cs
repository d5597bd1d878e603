/*
 * Tests ScheduleSettings, ScheduleLive and MoveControl. For ScheduleSettings they check when the
 * next run falls, which field values Validate rejects, and what the Task Scheduler XML contains.
 * For ScheduleLive they check how the live state file follows a run and how the control codes 1, 2
 * and 3 pause, resume and stop it. Settings builds a Sunday schedule for D:\ whose volume path is
 * made from a GUID, and that GUID decides the schedule's Id. The live tests need
 * ScheduleStore.SettingsDirectory to exist before ScheduleLive writes its file there.
 */
using System.Globalization;
using System.Xml.Linq;
using ClassicDefrag.Core;

namespace ClassicDefrag.App.Tests;

public class ScheduleTests
{
    /// <summary>
    /// By default the schedule is weekly and enabled. The expected times in the cases below show
    /// that it runs at 02:00.
    /// </summary>
    internal static ScheduleSettings Settings(ScheduleFrequency frequency = ScheduleFrequency.Weekly, int monthDay = 1, int anchor = 1,
        bool enabled = true, string guid = "0d5f3c1e-2a4b-4c6d-8e9f-a0b1c2d3e4f5") =>
        new(@"D:\", @"\\?\Volume{" + guid + @"}\", frequency, 2, 0, DayOfWeek.Sunday, monthDay, anchor, enabled);

    /// <summary>
    /// The first case runs from Wednesday 2025-01-08 to Sunday the 12th. The second starts exactly
    /// at a run time and moves on a week, so Next must be strictly later than now. In the third,
    /// MonthDay 0 picks the month's last day, 29 February in the leap year 2028. In the fourth,
    /// frequency 3 with anchor month 2 skips March and April and lands on 15 May.
    /// </summary>
    [Theory]
    [InlineData(1, 1, 1, "2025-01-08 10:00", "2025-01-12 02:00")]
    [InlineData(1, 1, 1, "2025-01-12 02:00", "2025-01-19 02:00")]
    [InlineData(2, 0, 1, "2028-02-10 00:00", "2028-02-29 02:00")]
    [InlineData(3, 15, 2, "2025-03-01 00:00", "2025-05-15 02:00")]
    public void NextIsTheFirstMatchingTimeStrictlyAfterNow(int frequency, int monthDay, int anchor, string now, string next) =>
        Assert.Equal(DateTime.Parse(next, CultureInfo.InvariantCulture),
            Settings((ScheduleFrequency)frequency, monthDay, anchor).Next(DateTime.Parse(now, CultureInfo.InvariantCulture)));

    [Fact]
    public void ValidateRejectsEveryFieldOutOfRange()
    {
        var valid = Settings();
        valid.Validate();
        // Each copy breaks one field: a lowercase drive, a volume path without its brace, day 29,
        // hour 24, month 13, and a frequency outside the enum. The valid original passes first, so
        // each throw comes from that one field.
        foreach (var bad in new[] { valid with { Drive = @"d:\" }, valid with { Volume = valid.Volume.Replace('{', '(') },
                     valid with { MonthDay = 29 }, valid with { Hour = 24 }, valid with { AnchorMonth = 13 },
                     valid with { Frequency = (ScheduleFrequency)4 } })
            Assert.Throws<InvalidDataException>(bad.Validate);
    }

    [Fact]
    public void TaskXmlRunsTheScheduleInItsMonthsAndKeepsItOff()
    {
        XNamespace task = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        // The schedule is quarterly, anchored on February, runs on the last day of the month, and
        // is disabled, so the XML must carry that month list, "Last" and Enabled false.
        var settings = Settings(ScheduleFrequency.Quarterly, 0, 2, enabled: false);
        var xml = XDocument.Parse(settings.TaskXml(Path.Combine(Path.GetTempPath(), "ClassicDefrag.exe")));
        Assert.Equal(["February", "May", "August", "November"], xml.Descendants(task + "Months").Elements().Select(month => month.Name.LocalName));
        Assert.Equal("Last", xml.Descendants(task + "Day").Single().Value);
        Assert.Equal("S-1-5-18", xml.Descendants(task + "UserId").Single().Value);
        Assert.Equal("--scheduled " + settings.Id, xml.Descendants(task + "Arguments").Single().Value);
        Assert.Equal("false", xml.Descendants(task + "Settings").Elements(task + "Enabled").Single().Value);
        // An executable path that is not rooted is refused.
        Assert.Throws<InvalidDataException>(() => settings.TaskXml("ClassicDefrag.exe"));
    }

    static MapSnapshot Snapshot() => new(@"D:\", 64, 4096, DateTimeOffset.Now, [new(0, 64, 10, 0, true, 10, 0, 0)], "", new("", [], 0, 0));

    /// <summary>
    /// Creating ScheduleLive writes a fresh state file at once, in phase Checking, with this
    /// process's id and the report name. The snapshot and engine-map replies each raise
    /// SnapshotVersion, which gives 2. The move reply raises MoveVersion to 1, and paused sets
    /// Paused.
    /// </summary>
    [Fact]
    public async Task LiveFileFollowsTheRunUntilItCompletes()
    {
        var settings = Settings();
        Directory.CreateDirectory(ScheduleStore.SettingsDirectory);
        using var control = new MoveControl();
        using var operation = new CancellationTokenSource();
        var live = new ScheduleLive(settings, operation, control, null, "a.zip");
        var started = ScheduleLive.Read(settings.Id)!;
        Assert.True(started.Fresh);
        Assert.Equal(("Checking", Environment.ProcessId, "a.zip"), (started.Phase, started.ProcessId, started.ReportName));
        live.Publish(new("snapshot", "", null, Snapshot()));
        live.Publish(new("engine-map", "", null, Snapshot()));
        live.Publish(new("move", "", Move: new("x", 1, 2, 3, "moved")));
        live.Publish(new("paused", "Paused between moves."));
        live.Phase("Defragmenting", "Running");
        var running = ScheduleLive.Read(settings.Id)!;
        Assert.Equal((started.RunId, 2L, 1L, true, "Running"), (running.RunId, running.SnapshotVersion, running.MoveVersion, running.Paused, running.Message));
        live.Publish(new("resumed", ""));
        // Finishing after a resume leaves the state Completed and no longer paused, with the final
        // message and report name.
        live.Finish("Done.", "b.zip");
        await live.DisposeAsync();
        var finished = ScheduleLive.Read(settings.Id)!;
        Assert.Equal((true, false, "Done.", "b.zip"), (finished.Completed, finished.Paused, finished.Message, finished.ReportName));
        // A live file copied under another schedule's Id reads as null, as does a schedule that
        // has no file, so Read accepts only the file written for its own schedule.
        File.Copy(ScheduleStore.SettingsPath(settings.Id) + ".live.json", ScheduleStore.SettingsPath(Settings(guid: "1d5f3c1e-2a4b-4c6d-8e9f-a0b1c2d3e4f5").Id) + ".live.json", true);
        Assert.Null(ScheduleLive.Read(Settings(guid: "1d5f3c1e-2a4b-4c6d-8e9f-a0b1c2d3e4f5").Id));
        Assert.Null(ScheduleLive.Read(Settings(guid: "2d5f3c1e-2a4b-4c6d-8e9f-a0b1c2d3e4f5").Id));
    }

    [Fact]
    public async Task ControlPausesResumesAndStopsTheRun()
    {
        var settings = Settings();
        Directory.CreateDirectory(ScheduleStore.SettingsDirectory);
        using var control = new MoveControl();
        using var operation = new CancellationTokenSource();
        var live = new ScheduleLive(settings, operation, control, null, "a.zip");
        ScheduleLiveState State() => ScheduleLive.Read(settings.Id)!;
        // Code 1 only records the pause request. The worker's Check then blocks and reports
        // "paused". The test waits for that reply before sending code 2, which fixes the order as
        // paused, then resumed.
        live.Control(1);
        Assert.True(State().PauseRequested);
        var kinds = new List<string>();
        var worker = Task.Run(() => control.Check(operation.Token, reply => { lock (kinds) kinds.Add(reply.Kind); }));
        Assert.True(SpinWait.SpinUntil(() => { lock (kinds) return kinds.Count > 0; }, 5000));
        live.Control(2);
        await worker;
        Assert.Equal(["paused", "resumed"], kinds);
        // Code 3 marks the run as stopping, clears the pause request and cancels the operation's
        // token.
        live.Control(3);
        Assert.Equal((true, false), (State().Stopping, State().PauseRequested));
        Assert.True(operation.IsCancellationRequested);
        await live.DisposeAsync();
    }
}
