/*
 * Collects a movement plan during a full analysis: each allocated stream layout that
 * MoveEligibility accepts is kept, up to the limit, and the rest are counted by reason. Build turns
 * a complete, uncancelled analysis into a NativePreparation whose exclusion rows list those counts.
 */
namespace ClassicDefrag.Core;

public sealed class AnalysisPlanBuilder(int limit)
{
    private readonly List<FileLayout> files = [];
    private readonly Dictionary<string, long> excluded = [];

    /// <summary>Streams with no allocated clusters have nothing to move and are not counted.</summary>
    public void Collect(FileLayout layout)
    {
        if (layout.AllocatedClusters == 0) return;
        var reason = MoveEligibility.Reason(layout, layout.Attributes);
        if (reason.Length == 0 && files.Count < limit) files.Add(layout);
        else
        {
            if (reason.Length == 0) reason = $"Not planned: the plan holds at most {limit:N0} files.";
            excluded[reason] = excluded.GetValueOrDefault(reason) + 1;
        }
    }

    public NativePreparation Build(OptimizationPlan volume, MapSnapshot snapshot)
    {
        if (snapshot.Analysis is not { Complete: true, Cancelled: false })
            throw new InvalidOperationException("The analysis did not complete, so no movement plan was made. Analyze the drive again.");
        return new(volume, snapshot, [.. files], excluded.Values.Sum(),
            [.. excluded.OrderByDescending(pair => pair.Value).Select(pair => new ReportRow("Plan", pair.Key, pair.Value.ToString("N0")))]);
    }
}
