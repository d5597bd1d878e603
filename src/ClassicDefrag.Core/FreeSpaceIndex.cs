/*
 * Keeps the free runs of a volume bitmap sorted by start, so the mover can find the lowest run that
 * holds a file and record the clusters each move takes and frees without reading the bitmap again.
 */
namespace ClassicDefrag.Core;

internal sealed class FreeSpaceIndex
{
    private readonly List<(long Start, long Length)> runs = [];

    internal FreeSpaceIndex(byte[] bitmap, long clusters)
    {
        for (long cluster = 0; cluster < clusters; cluster++)
        {
            if (ClusterMap.IsSet(bitmap, cluster)) continue;
            var start = cluster;
            while (cluster + 1 < clusters && !ClusterMap.IsSet(bitmap, cluster + 1)) cluster++;
            runs.Add((start, cluster + 1 - start));
        }
    }

    internal long FreeClusters => runs.Sum(run => run.Length);

    /// <summary>The start of the lowest free run of at least length clusters that ends at or before
    /// limit, or -1 when there is none.</summary>
    internal long Find(long length, long limit = long.MaxValue)
    {
        foreach (var (start, size) in runs)
        {
            if (start + length > limit) break;
            if (size >= length) return start;
        }
        return -1;
    }

    /// <summary>The free clusters that follow cluster, up to the next allocated one.</summary>
    internal long FreeAfter(long cluster)
    {
        var index = Containing(cluster);
        return index < 0 ? 0 : runs[index].Start + runs[index].Length - cluster;
    }

    /// <summary>Records that a move took clusters that were free.</summary>
    internal void Take(long start, long length)
    {
        var index = Containing(start);
        if (index < 0 || runs[index].Start + runs[index].Length < start + length)
            throw new InvalidOperationException("The destination clusters are not free.");
        var run = runs[index];
        runs.RemoveAt(index);
        if (start + length < run.Start + run.Length) runs.Insert(index, (start + length, run.Start + run.Length - start - length));
        if (start > run.Start) runs.Insert(index, (run.Start, start - run.Start));
    }

    /// <summary>Records that a move freed clusters, joining them to the free runs beside them.</summary>
    internal void Release(long start, long length)
    {
        var index = runs.BinarySearch((start, 0), Comparer<(long Start, long Length)>.Create((a, b) => a.Start.CompareTo(b.Start)));
        if (index >= 0 || index < -1 && runs[~index - 1].Start + runs[~index - 1].Length > start || ~index < runs.Count && runs[~index].Start < start + length)
            throw new InvalidOperationException("The released clusters are already free.");
        index = ~index;
        if (index < runs.Count && runs[index].Start == start + length)
        {
            length += runs[index].Length;
            runs.RemoveAt(index);
        }
        if (index > 0 && runs[index - 1].Start + runs[index - 1].Length == start)
        {
            index--;
            start = runs[index].Start;
            length += runs[index].Length;
            runs.RemoveAt(index);
        }
        runs.Insert(index, (start, length));
    }

    private int Containing(long cluster)
    {
        int low = 0, high = runs.Count - 1;
        while (low <= high)
        {
            var middle = (low + high) / 2;
            if (runs[middle].Start > cluster) high = middle - 1;
            else if (runs[middle].Start + runs[middle].Length <= cluster) low = middle + 1;
            else return middle;
        }
        return -1;
    }
}
