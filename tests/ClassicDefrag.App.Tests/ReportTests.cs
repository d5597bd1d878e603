/*
 * Tests that the report text hides paths and keeps each row on one tab-separated line, that the
 * report journal keeps one archive per report holding its newest checkpoint, and that the
 * allocation state follows the order of the analysis flags. Analysis builds a summary whose scan
 * error and fragmented stream both lie under D:\Data, and Snapshot wraps it in a 1000-cluster map
 * with one cell.
 */
using System.IO.Compression;
using ClassicDefrag.Core;

namespace ClassicDefrag.App.Tests;

public class ReportTests
{
    /// <summary>
    /// Only completeness, cancellation and the failure count vary. Every path sits under D:\Data,
    /// so the test's check for "Data" catches any path that was not omitted.
    /// </summary>
    static AnalysisSummary Analysis(bool complete = true, bool cancelled = false, long failures = 0) =>
        new(10, 12, 2, 3, 0, 0, failures, 300, 0, complete, cancelled, DateTimeOffset.Now, DateTimeOffset.Now, @"D:\Data\last.txt",
            [@"Access denied: D:\Data\secret.txt"], [new(@"D:\Data\big.bin", 1048576, 3, 4096, 1040384, 3, [4096, 4096, 1040384], "Busy")]);

    static MapSnapshot Snapshot(AnalysisSummary? analysis) =>
        new(@"D:\", 1000, 4096, DateTimeOffset.Now, [new(0, 1000, 400, 0, false, 300, 100, 0)], "", new("", [], 0, 0), analysis);

    [Fact]
    public void ReportTextOmitsPathsAndKeepsEachRowOnOneLine()
    {
        // The outcome holds a newline and the row holds a tab and a UNC path. The asserts show
        // that both the newline and the tab become a single space, and that both paths are
        // replaced.
        var text = BetaReportFormat.Text(new BetaReport
        {
            Outcome = "Failed on D:\\Data\\a.txt\nretry",
            After = Snapshot(Analysis()),
            Rows = [new("Run", "Message", "open \\\\server\\share\\x\tdenied")],
        });
        Assert.Contains("Outcome\tFailed on [path omitted] retry", text);
        Assert.Contains("Run\tMessage\topen [path omitted] denied", text);
        Assert.Contains("Scan error\tAccess denied: [path omitted]", text);
        Assert.Contains("Fragmented stream (path omitted)\t1.0 MiB; 3 fragments; Busy", text);
        // Before is never set, so its section reports that no snapshot was received.
        Assert.Contains($"BEFORE SNAPSHOT{Environment.NewLine}No snapshot received.", text);
        Assert.DoesNotContain("Data", text);
    }

    [Fact]
    public async Task JournalKeepsTheNewestCheckpointOfAReport()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var journal = new ReportJournal(directory);
        var report = new BetaReport { Outcome = "newer", BeforeImage = [1, 2, 3] };
        await journal.SaveAsync(report);
        // The second save has the same file name but an earlier CapturedAt. It must not replace
        // the archive, so exactly one file remains and it still says "newer".
        await journal.SaveAsync(report with { Outcome = "older", CapturedAt = report.CapturedAt.AddSeconds(-1) });
        Assert.Equal([Path.Combine(directory, report.FileName)], Directory.GetFiles(directory));
        using var archive = ZipFile.OpenRead(Path.Combine(directory, report.FileName));
        // BeforeImage was set, so the archive holds the image next to the report text, in this
        // order.
        Assert.Equal(["report.txt", "before.png"], archive.Entries.Select(entry => entry.FullName));
        Assert.Contains("Outcome\tnewer", new StreamReader(archive.GetEntry("report.txt")!.Open()).ReadToEnd());
    }

    [Fact]
    public void AllocationStateReadsTheAnalysisInOrder()
    {
        // These cases show the precedence of the flags. No analysis gives Not scanned, and
        // cancellation is checked before completeness. An incomplete scan that was not cancelled
        // reads as Scanning. A complete scan with even one failure reads as incomplete.
        Assert.Equal("Not scanned", new AllocationSummary(Snapshot(null)).State);
        Assert.Equal("Cancelled · partial", new AllocationSummary(Snapshot(Analysis(complete: false, cancelled: true))).State);
        Assert.Equal("Scanning", new AllocationSummary(Snapshot(Analysis(complete: false))).State);
        Assert.Equal("Finished · incomplete", new AllocationSummary(Snapshot(Analysis(failures: 1))).State);
        Assert.Equal("Finished", new AllocationSummary(Snapshot(Analysis())).State);
    }
}
