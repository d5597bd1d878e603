/*
 * Turns one map snapshot into display strings for an allocation summary panel. The constructor
 * sums allocated clusters across all cells and works out every size and percentage from that
 * total. Each value is computed once, so a newer snapshot needs a new instance. When the snapshot
 * has no analysis, the scan-derived fields show a dash and the state reads "Not scanned".
 */
using System.Linq;

namespace ClassicDefrag.App;

/// <summary>Plain presentation values derived from a map snapshot.</summary>
internal sealed class AllocationSummary
{
    public string Drive { get; }
    public string Used { get; }
    public string Free { get; }
    public string FreeAtEnd { get; }
    public string Captured { get; }
    public string State { get; }

    public string Files { get; }
    public string Streams { get; }
    public string Multiple { get; }
    public string Identified { get; }
    public string Errors { get; }
    public string Clusters { get; }
    public string ClusterBytes { get; }
    public string Links { get; }
    public string Reparse { get; }
    public string Conflicts { get; }
    public string Updated { get; }

    public AllocationSummary(Core.MapSnapshot snapshot)
    {
        var analysis = snapshot.Analysis;
        // Used space is the sum of each cell's allocated clusters, not a count stored on the
        // snapshot.
        var allocated = snapshot.Cells.Sum(cell => cell.Allocated);
        Drive = snapshot.Drive;
        // The double cast makes the multiply and divides run in floating point, so fractions of a
        // GiB remain: 1,000,000 clusters × 4,096 bytes = 4,096,000,000 bytes ÷ 1024³ ≈ "3.81 GiB".
        Used = $"{allocated * (double)snapshot.BytesPerCluster / 1024 / 1024 / 1024:N2} GiB";
        Free = $"{(snapshot.TotalClusters - allocated) * (double)snapshot.BytesPerCluster / 1024 / 1024 / 1024:N2} GiB";
        FreeAtEnd = snapshot.FreeTailClusters is { } tail
            ? $"{tail * (double)snapshot.BytesPerCluster / 1024 / 1024 / 1024:N2} GiB"
            : "—";
        Captured = snapshot.CapturedAt.ToLocalTime().ToString("G");
        // The checks run in order, so a cancelled scan reads as cancelled even if it is also
        // incomplete, and a complete scan with any failure or conflict cluster is shown as
        // incomplete.
        State = analysis is null ? "Not scanned"
            : analysis.Cancelled ? "Cancelled · partial"
            : !analysis.Complete ? "Scanning"
            : analysis.Failures > 0 || analysis.ConflictClusters > 0 ? "Finished · incomplete"
            : "Finished";
        Files = analysis?.Files.ToString("N0") ?? "—";
        Streams = analysis?.Streams.ToString("N0") ?? "—";
        Multiple = analysis?.FragmentedStreams.ToString("N0") ?? "—";
        // The zero check avoids dividing by zero on an empty volume; otherwise 750 identified of
        // 1,000 allocated clusters gives "75.0%".
        Identified = analysis is null ? "—"
            : allocated == 0 ? "No used space"
            : $"{100.0 * analysis.IdentifiedClusters / allocated:N1}%";
        Errors = analysis?.Failures.ToString("N0") ?? "—";
        Clusters = snapshot.TotalClusters.ToString("N0");
        ClusterBytes = snapshot.BytesPerCluster.ToString("N0");
        Links = analysis?.DuplicateLinks.ToString("N0") ?? "—";
        Reparse = analysis?.ReparsePoints.ToString("N0") ?? "—";
        Conflicts = analysis?.ConflictClusters.ToString("N0") ?? "—";
        Updated = analysis?.UpdatedAt.ToLocalTime().ToString("G") ?? "—";
    }
}
