/*
 * Holds the movement plan of the helper's last complete analysis, so that a prepare-optimize soon
 * after it can skip a second scan. Take hands the plan out once, and only for the same drive and
 * volume while OptimizationPlanner.Validate still accepts it.
 */
namespace ClassicDefrag.Core;

public sealed class RecentAnalysisCache
{
    private NativePreparation? stored;

    public void Store(NativePreparation preparation) => stored = preparation;

    public NativePreparation? Take(OptimizationPlan plan, DateTimeOffset now)
    {
        var preparation = stored;
        stored = null;
        if (preparation is null) return null;
        try { OptimizationPlanner.Validate(preparation.Volume, plan, now); }
        catch (InvalidOperationException) { return null; }
        return preparation;
    }

    public void KeepOnlyDrive(string drive)
    {
        if (stored is not null && !string.Equals(stored.Volume.Drive, drive, StringComparison.OrdinalIgnoreCase))
            stored = null;
    }

    public void Clear() => stored = null;
}
