/*
 * Drives NativeDisk against an in-memory volume of 16384 clusters to check whole-volume analysis,
 * single-file reads and cancellation. Volume() builds one fixed layout with overlapping extents,
 * sparse holes, a reparse point and unreadable entries. Each test reads that layout through
 * Disk(), which injects the volume and an identify callback. Every expected total is derived from
 * this layout, so editing one extent changes several asserted numbers at once.
 */
using ClassicDefrag.Stubs;

namespace ClassicDefrag.Core.Tests;

public class NativeDiskTests
{
    private const FileAttributes Folder = FileAttributes.Directory, Plain = FileAttributes.Archive;

    /// <summary>
    /// Extents are (start, length) in clusters, and start -1 is an unallocated hole. e.txt's
    /// clusters 4 and 5 lie inside a.txt's 0 to 7, producing the two conflict clusters, and c.txt
    /// is a hard link to a.txt.
    /// </summary>
    private static InMemoryVolume Volume()
    {
        var volume = new InMemoryVolume(16384);
        volume.Add("d", Folder);
        volume.Add(@"d\a.txt", Plain, (0, 8));
        volume.Add(@"d\b.txt", Plain, (8, 2), (20, 2));
        volume.Add(@"d\b.txt:meta", Plain, (300, 1));
        volume.Link(@"d\a.txt", @"d\c.txt");
        // s.dat's allocated runs 40 to 55 and 56 to 71 are physically adjacent, so its hole does
        // not fragment it. h.dat's runs at 400 and 450 give two fragments.
        volume.Add("s.dat", FileAttributes.SparseFile, (40, 16), (-1, 16), (56, 16));
        volume.Add("h.dat", FileAttributes.SparseFile, (-1, 64), (400, 16), (450, 16));
        volume.Add("e.txt", Plain, (4, 2));
        volume.Add("r.sys", FileAttributes.ReadOnly, (500, 1), (600, 3));
        volume.Add("j", Folder | FileAttributes.ReparsePoint);
        volume.Add(@"j\x.txt", Plain, (100, 4));
        // The unreadable folder and file are the two failures. bad.txt and j\x.txt still occupy
        // allocated clusters but are never identified.
        volume.Add("locked", Folder).Unreadable = true;
        volume.Add("bad.txt", Plain, (200, 4)).Unreadable = true;
        return volume;
    }

    /// <summary>
    /// identify throws unless media is supplied, so the analysis tests also prove Read skips
    /// identification when media is passed in.
    /// </summary>
    private static NativeDisk Disk(InMemoryVolume volume, VolumeMediaInfo? identified = null) =>
        new(_ => volume, volume, (_, _) => identified ?? throw new InvalidOperationException("identify called"));

    [Fact]
    public void AnalysisCountsClaimsAndListsEveryStream()
    {
        var volume = Volume();
        var collected = new List<FileLayout>();
        var media = new VolumeMediaInfo(MediaKind.Hdd, [], DateTimeOffset.Now);
        var snapshot = Disk(volume).Read(InMemoryVolume.Root, "", _ => { }, default, true, media, collected.Add);
        var analysis = snapshot.Analysis!;
        // Files counts a, b, s, h, e and r. c is the duplicate link, j the reparse point, and the
        // two unreadable entries are the failures.
        Assert.Equal((6L, 7L, 3L, 3L, 1L, 1L, 2L, 81L, 2L, true, false),
            (analysis.Files, analysis.Streams, analysis.FragmentedStreams, analysis.Directories, analysis.DuplicateLinks, analysis.ReparsePoints,
             analysis.Failures, analysis.IdentifiedClusters, analysis.ConflictClusters, analysis.Complete, analysis.Cancelled));
        Assert.Equal(2, analysis.ErrorSamples.Length);
        // 16384 clusters fold into 4096 cells of four clusters each.
        Assert.Equal((4096, 4L), (snapshot.Cells.Length, snapshot.Cells.Max(cell => cell.Length)));
        Assert.All(snapshot.Cells, cell => Assert.Equal(4, cell.Length));
        // Allocated 89 counts every used cluster: a 8, b 4, meta 1, s 32, h 32, r 4, x 4 and bad
        // 4, with e's two clusters inside a's. Identified 81 drops x and bad. Of those, 40 belong
        // to the fragmented b, h and r, and 39 to the contiguous streams (a's six unshared
        // clusters, meta and s), leaving 2 conflicts.
        Assert.Equal((89L, 39L, 40L, 2L), (snapshot.Cells.Sum(cell => cell.Allocated), snapshot.Cells.Sum(cell => cell.Contiguous),
            snapshot.Cells.Sum(cell => cell.Fragmented), snapshot.Cells.Sum(cell => cell.Conflicts)));
        // Cell 1 covers clusters 4 to 7, where e.txt overlaps a.txt.
        Assert.Equal(new MapCell(4, 4, 4, 0, false, 2, 0, 2), snapshot.Cells[1]);
        Assert.Equal(new MapCell(100, 4, 4, 0, false, 0, 0, 0), snapshot.Cells[25]);
        // The highest used cluster is r.sys's last one, 602, so the free tail starts at 603.
        Assert.Equal((16384L - 603, media, media.Summary), (snapshot.FreeTailClusters, snapshot.Media, snapshot.MediaEvidence));
        Assert.Null(snapshot.File);
        Assert.Equal([@"X:\d\b.txt::$DATA", @"X:\h.dat::$DATA", @"X:\r.sys::$DATA"], analysis.FragmentedFiles!.Select(stream => stream.Path).Order());
        var b = analysis.FragmentedFiles!.Single(stream => stream.Path.StartsWith(@"X:\d"));
        var r = analysis.FragmentedFiles!.Single(stream => stream.Path.StartsWith(@"X:\r"));
        // With 4096-byte clusters, b's two 2-cluster runs are 8192 bytes each and 16384 in all.
        Assert.Equal((16384L, 2, 8192L, 8192L, 2, ""), (b.AllocatedBytes, b.Fragments, b.SmallestBytes, b.LargestBytes, b.FragmentsAtMost64MiB, b.ExclusionReason));
        Assert.Equal([4096L, 12288L], r.FragmentSizesBytes);
        Assert.StartsWith("Excluded by app: ReadOnly", r.ExclusionReason);
        var h = analysis.FragmentedFiles!.Single(stream => stream.Path.StartsWith(@"X:\h"));
        // h's leading hole adds no fragment: 32 clusters in two 16-cluster runs.
        Assert.Equal((131072L, 2, 65536L, 65536L), (h.AllocatedBytes, h.Fragments, h.SmallestBytes, h.LargestBytes));
        // c.txt shares a.txt's stream and x.txt and bad.txt are never read, so seven layouts
        // arrive, b's named stream among them.
        Assert.Equal([@"X:\d\a.txt::$DATA", @"X:\d\b.txt::$DATA", @"X:\d\b.txt:meta:$DATA", @"X:\e.txt::$DATA", @"X:\h.dat::$DATA", @"X:\r.sys::$DATA", @"X:\s.dat::$DATA"],
            collected.Select(layout => layout.Path).Order());
        Assert.All(collected, layout => Assert.Equal((volume[layout.Path].Id, InMemoryVolume.Serial, volume[layout.Path].Attributes),
            (layout.FileId, layout.VolumeSerial, layout.Attributes)));
    }

    [Fact]
    public void FileReadMarksItsClustersAndIdentifiesTheDrive()
    {
        var volume = Volume();
        var media = new VolumeMediaInfo(MediaKind.Ssd, [], DateTimeOffset.Now);
        // A non-empty path reads one file and, with no media given, asks the identify callback.
        var snapshot = Disk(volume, media).Read(InMemoryVolume.Root, @"X:\d\b.txt", _ => { }, default);
        Assert.Equal((@"X:\d\b.txt::$DATA", volume[@"d\b.txt"].Id, 2), (snapshot.File.Path, snapshot.File.FileId, snapshot.File.PhysicalRuns));
        // b.txt's runs at 8 and 20 fall in cells 2 and 5, with two selected clusters each.
        Assert.Equal([2L, 2L], snapshot.Cells.Where(cell => cell.Selected > 0).Select(cell => cell.Selected));
        Assert.Equal((20L, media, (AnalysisSummary?)null), (snapshot.Cells.Last(cell => cell.Selected > 0).Start, snapshot.Media, snapshot.Analysis));
    }

    [Fact]
    public void CancellationSendsThePartialMapThenThrows()
    {
        var volume = Volume();
        using var cancellation = new CancellationTokenSource();
        var replies = new List<WorkerReply>();
        // The layout callback cancels on the first stream. The final reply therefore carries a
        // partial analysis with one stream before the exception surfaces.
        Assert.Throws<OperationCanceledException>(() => Disk(volume).Read(InMemoryVolume.Root, "", replies.Add, cancellation.Token, true,
            new VolumeMediaInfo(MediaKind.Hdd, [], DateTimeOffset.Now), _ => cancellation.Cancel()));
        var last = replies[^1];
        Assert.Equal(("analysis", true, false, 1L), (last.Kind, last.Snapshot!.Analysis!.Cancelled, last.Snapshot.Analysis.Complete, last.Snapshot.Analysis.Streams));
    }
}
