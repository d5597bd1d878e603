/*
 * Checks three pieces: ClusterMap.CountBits counts used clusters with the least significant bit
 * first; FreeSpaceIndex finds the lowest free run that fits and keeps its runs right through Take
 * and Release; PackingComparison turns a packing sample into rows, a headline and size texts.
 */
namespace ClassicDefrag.Core.Tests;

public class ClusterSpaceTests
{
    [Fact]
    public void CountBitsReadsLeastSignificantBitFirst()
    {
        // Bit 0 of byte 0 is cluster 0, so clusters 0 and 8 to 15 are used, plus cluster 23 from
        // the top bit of byte 2, which makes 10 in all. Clusters 12 to 23 hold 4 + 1 = 5.
        byte[] bitmap = [0b0000_0001, 0xFF, 0b1000_0000];
        Assert.Equal(1, ClusterMap.CountBits(bitmap, 0, 1));
        Assert.Equal(0, ClusterMap.CountBits(bitmap, 1, 7));
        Assert.Equal(10, ClusterMap.CountBits(bitmap, 0, 24));
        Assert.Equal(5, ClusterMap.CountBits(bitmap, 12, 12));
    }

    [Fact]
    public void FreeSpaceFindsTheLowestFittingRunAndTracksMoves()
    {
        // Clusters 0-1 used, 2-3 free, 4 used, 5-11 free, 12-15 used.
        byte[] bitmap = [0b0001_0011, 0b1111_0000];
        var free = new FreeSpaceIndex(bitmap, 16);
        // Find(3) skips the 2-cluster run at 2 and returns 5. There are 2 + 7 = 9 free clusters.
        // FreeAfter gives the length of the free run that begins at the given cluster, so 5 gives
        // 7 and a used cluster gives 0.
        Assert.Equal((2, 5, 9L), (free.Find(2), free.Find(3), free.FreeClusters));
        Assert.Equal(-1, free.Find(3, 7));
        Assert.Equal(-1, free.Find(8));
        Assert.Equal(7, free.FreeAfter(5));
        free.Take(6, 3);
        Assert.Equal((2, 9, 0L), (free.Find(2), free.Find(3), free.FreeAfter(4)));
        // Take fails when any cluster is already taken, as 6 is here. Release joins neighbouring
        // runs: 0 to 5 become one run of 6, then 0 to 11 one run of 12. Releasing 11 again fails.
        Assert.Throws<InvalidOperationException>(() => free.Take(5, 2));
        free.Release(0, 2);
        free.Release(4, 1);
        Assert.Equal((0, 6L), (free.Find(6), free.FreeAfter(0)));
        free.Release(6, 3);
        Assert.Equal((0, 12L), (free.Find(12), free.FreeAfter(0)));
        Assert.Throws<InvalidOperationException>(() => free.Release(11, 2));
    }

    [Fact]
    public void PackingComparisonShowsBeforeCurrentAndChange()
    {
        var sample = new PackingProgress(DateTimeOffset.Now, "Packing", 10, 4096,
            new(256, 3, 512, 1024), new(512, 1, 0, 1536));
        var rows = PackingComparison.Rows(sample);
        Assert.Equal(["Contiguous data", "Fragmented files in the plan", "Internal gaps", "Free space at the end"], rows.Select(row => row.Measurement));
        // At 4096 bytes per cluster, 256 clusters are 1.0 MiB and 512 are 2.0 MiB. A drop is
        // written with the minus sign, as in "−2", and a growth of the free tail from 1024 to 1536
        // clusters is the 2.0 MiB in the headline.
        Assert.Equal(("1.0 MiB", "2.0 MiB", "+1.0 MiB"), (rows[0].Before, rows[0].Current, rows[0].Change));
        Assert.Equal(("3", "1", "−2"), (rows[1].Before, rows[1].Current, rows[1].Change));
        Assert.Equal("No change", PackingComparison.Rows(sample with { Current = sample.Before })[3].Change);
        Assert.Equal("2 of 3 fragmented files joined · free space at the end grew by 2.0 MiB", PackingComparison.Headline(sample));
        Assert.Equal(("512 bytes", "1.5 KiB"), (PackingComparison.Size(512), PackingComparison.Size(1536)));
    }
}
