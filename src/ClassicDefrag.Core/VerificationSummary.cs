/*
 * Compares the planning baseline with the verification scan that follows a defragmentation run:
 * fragmented streams, free space at the end, internal gaps (free space before it), and the scan's
 * completeness and failures. The message says plainly when verification failed or did not finish.
 */
namespace ClassicDefrag.Core;

/// <summary>
/// Builds the verification report that follows a defragmentation run, comparing the before and
/// after snapshots measure by measure as "before → after" rows, then adding rows for scan state,
/// read failures and any failure text. The message picks one case: a failure text wins, then an
/// unfinished or cancelled scan reads as not verified, and otherwise the verified counts follow. A
/// stop request prefixes every case.
/// </summary>
public sealed record VerificationSummary(string Message, ReportRow[] Rows)
{
    public static VerificationSummary Build(MapSnapshot? before, MapSnapshot? after, string failure, EngineReport? engine)
    {
        var analysis = after?.Analysis;
        var rows = new List<ReportRow>();
        void Compare(string measurement, Func<MapSnapshot, long?> measure, Func<long, string> text)
        {
            // Each side falls back to "Not measured" on its own when its snapshot is null or the
            // measure yields null.
            string Value(MapSnapshot? snapshot) => snapshot is not null && measure(snapshot) is { } value ? text(value) : "Not measured";
            rows.Add(new("Verification", measurement, Value(before) + " → " + Value(after)));
        }
        string Bytes(long clusters) => PackingComparison.Size(clusters * (double)(after ?? before)!.BytesPerCluster);
        // Free clusters that are not in the tail, e.g. 1000 total − 700 allocated − 200 tail =
        // 100. A null tail makes the whole result null.
        long? Gaps(MapSnapshot snapshot) =>
            snapshot.TotalClusters - snapshot.Cells.Sum(cell => cell.Allocated) - snapshot.FreeTailClusters;
        Compare("Fragmented streams", snapshot => snapshot.Analysis?.FragmentedStreams, count => count.ToString("N0"));
        Compare("Free space at the end", snapshot => snapshot.FreeTailClusters, Bytes);
        Compare("Internal gaps", Gaps, Bytes);
        rows.Add(new("Verification", "Scan", analysis is null ? "Not received" : analysis.Cancelled ? "Cancelled; partial results"
            : analysis.Complete ? "Complete" : "Did not finish"));
        if (analysis is not null) rows.Add(new("Verification", "Read or enumeration failures", analysis.Failures.ToString("N0")));
        if (failure.Length > 0) rows.Add(new("Verification", "Failure", failure));
        var run = engine?.StopRequested == true ? "Defragmentation stopped by request. " : "";
        // In the last branch, analysis is not null, so after is not null either, which makes
        // after! hold.
        var message = failure.Length > 0 ? run + "Verification failed: " + failure
            : analysis is not { Complete: true, Cancelled: false } ? run + "Verification did not finish, so the result is not verified."
            : run + $"Verified: fragmented streams {before?.Analysis?.FragmentedStreams.ToString("N0") ?? "not measured"} → {analysis.FragmentedStreams:N0}" +
              (after!.FreeTailClusters is { } tail ? $"; free space at the end {Bytes(tail)}" : "") +
              (analysis.Failures > 0 ? $"; {analysis.Failures:N0} items could not be read" : "") + ".";
        return new(message, [.. rows]);
    }
}
