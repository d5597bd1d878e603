/*
 * A packing sample compares the layout measured before the run with the layout now: contiguous data,
 * fragmented files in the plan, internal gaps (free clusters before the last allocated one) and free
 * space at the end. PackingComparison turns one sample into display rows and text.
 */
namespace ClassicDefrag.Core;

/// <summary>
/// Measures are kept in clusters alongside the cluster size in bytes, and PackingComparison
/// converts them to bytes only when formatting, multiplying as double so a large cluster count
/// times the size cannot overflow a long. Rows gives each measure as before, current and signed
/// change, and Headline sums up joined files and the change in free space at the end.
/// </summary>
public sealed record PackingMeasure(long ContiguousClusters, long FragmentedFiles, long GapClusters, long FreeTailClusters);

public sealed record PackingProgress(
    DateTimeOffset CapturedAt,
    string Phase,
    long MovedClusters,
    int ClusterBytes,
    PackingMeasure Before,
    PackingMeasure Current);

public sealed record PackingComparisonRow(string Measurement, string Before, string Current, string Change);

public static class PackingComparison
{
    public static PackingComparisonRow[] Rows(PackingProgress sample)
    {
        string Bytes(long clusters) => Size(clusters * (double)sample.ClusterBytes);
        // A zero change prints "No change"; otherwise the sign is added to the formatted
        // magnitude, so 10 before and 4 now gives "−" with the text for 6.
        string Signed(long change, Func<long, string> text) =>
            change == 0 ? "No change" : (change > 0 ? "+" : "−") + text(Math.Abs(change));
        PackingComparisonRow Row(string name, long before, long current, Func<long, string> text) =>
            new(name, text(before), text(current), Signed(current - before, text));
        return
        [
            Row("Contiguous data", sample.Before.ContiguousClusters, sample.Current.ContiguousClusters, Bytes),
            Row("Fragmented files in the plan", sample.Before.FragmentedFiles, sample.Current.FragmentedFiles, count => count.ToString("N0")),
            Row("Internal gaps", sample.Before.GapClusters, sample.Current.GapClusters, Bytes),
            Row("Free space at the end", sample.Before.FreeTailClusters, sample.Current.FreeTailClusters, Bytes),
        ];
    }

    public static string Headline(PackingProgress sample)
    {
        // Joined turns negative when more files are fragmented now than before the run.
        var joined = sample.Before.FragmentedFiles - sample.Current.FragmentedFiles;
        var tail = (sample.Current.FreeTailClusters - sample.Before.FreeTailClusters) * (double)sample.ClusterBytes;
        return $"{joined:N0} of {sample.Before.FragmentedFiles:N0} fragmented files joined · free space at the end " +
            (tail >= 0 ? "grew by " + Size(tail) : "shrank by " + Size(-tail));
    }

    public static string Size(double bytes)
    {
        string[] units = ["bytes", "KiB", "MiB", "GiB", "TiB", "PiB"];
        var unit = 0;
        // Divides by 1024 until below 1024 or at PiB: 1,536 bytes gives 1.5 KiB and 1,023 gives
        // "1,023 bytes"; Abs lets negative sizes scale while keeping their sign.
        for (; unit < units.Length - 1 && Math.Abs(bytes) >= 1024; unit++) bytes /= 1024;
        return unit == 0 ? $"{bytes:N0} {units[0]}" : $"{bytes:N1} {units[unit]}";
    }
}
