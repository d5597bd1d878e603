/*
 * Reads a drive map: the volume bitmap in at most 4096 cells of equal width (the last may be
 * shorter), the free clusters after the last allocated one and the drive's media. With a file path
 * it counts that file's clusters as selected. With analyze it walks the drive from its root without
 * following reparse points, skips file ids seen before as duplicate links, reads every stream's
 * layout, hands it to collect and claims its clusters as contiguous or fragmented (a cluster claimed
 * twice becomes a conflict), sends the partial map as an "analysis" reply about once a second and,
 * when cancelled, sends it marked Cancelled before rethrowing.
 */
using System.ComponentModel;

namespace ClassicDefrag.Core;

/// <summary>
/// Read fills parallel per-cell arrays and builds snapshots through the local Snapshot function,
/// which reads those arrays at the moment it is called, so periodic, cancelled and final replies
/// each show whatever the walk has counted so far. The volume is opened once and held for the whole
/// call, because the bitmap, cluster count and cluster size all come from it. Claim keeps two
/// per-cluster bit arrays that decide whether a cluster adds to a contiguous or fragmented count or
/// becomes a conflict. The public constructor wires in the Windows volume, catalog and media probe;
/// the internal one accepts substitutes.
/// </summary>
public sealed class NativeDisk
{
    private const long MaximumCells = 4096;
    /// <summary>
    /// Only the first 1000 fragmented streams keep a detailed entry and only the first five error
    /// messages are kept, while the stream and failure counts keep growing past both limits.
    /// </summary>
    private const int MaximumFragmentedFiles = 1000, MaximumErrorSamples = 5;
    private readonly Func<string, IMoveVolume> open;
    private readonly IFileCatalog catalog;
    private readonly Func<string, CancellationToken, VolumeMediaInfo?> identify;

    public NativeDisk() : this(drive => new Native.WindowsVolume(drive), new Native.WindowsFileCatalog(), DiskMediaProbe.Identify) { }

    internal NativeDisk(Func<string, IMoveVolume> open, IFileCatalog catalog, Func<string, CancellationToken, VolumeMediaInfo?> identify)
    {
        this.open = open;
        this.catalog = catalog;
        this.identify = identify;
    }

    public MapSnapshot Read(string drive, string filePath, Action<WorkerReply> send, CancellationToken cancellation,
        bool analyze = false, VolumeMediaInfo? media = null, Action<FileLayout>? collect = null)
    {
        cancellation.ThrowIfCancellationRequested();
        media ??= identify(drive, cancellation);
        using var volume = open(drive);
        var bitmap = volume.Bitmap;
        var clusters = volume.Clusters;
        // Width is the ceiling of clusters / 4096, at least 1. For example, 10,000 clusters give
        // width 3 and 3,334 cells, and the last cell holds only cluster 9,999; 4,096 or fewer
        // clusters give one cluster per cell, and zero clusters give no cells.
        var width = Math.Max(1, (clusters + MaximumCells - 1) / MaximumCells);
        var count = (int)((clusters + width - 1) / width);
        var allocated = new long[count];
        long[] selected = new long[count], contiguous = new long[count], fragmented = new long[count], conflicts = new long[count];
        for (var cell = 0; cell < count; cell++)
            allocated[cell] = ClusterMap.CountBits(bitmap, cell * width, Math.Min(width, clusters - cell * width));
        // Scans back to the highest allocated cluster, jumping a whole byte when last sits on bit
        // 7 and that byte is zero. With 20 clusters and only cluster 3 set: 19 steps to 15, 15
        // jumps to 7, then single steps reach 3, so the free tail is 20 - 1 - 3 = 16; an empty
        // bitmap ends at -1 and the tail is every cluster.
        var last = clusters - 1;
        while (last >= 0 && !ClusterMap.IsSet(bitmap, last))
            last -= (last & 7) == 7 && bitmap[last >> 3] == 0 ? 8 : 1;
        FileLayout? file = null;
        if (filePath.Length > 0)
        {
            var identity = catalog.Identify(filePath);
            // The layout read from the file's default data stream takes its file id, volume serial
            // and attributes from Identify.
            file = catalog.Read(filePath + "::$DATA", identity.VolumeSerial, cancellation) with
                { FileId = identity.FileId, VolumeSerial = identity.VolumeSerial, Attributes = identity.Attributes };
            // Extents with a negative logical cluster are skipped, clusters past the volume's end
            // are cut off, and only clusters set in the bitmap count as selected.
            foreach (var extent in file.Extents.Where(extent => extent.LogicalCluster >= 0))
                for (var cluster = extent.LogicalCluster; cluster < Math.Min(clusters, extent.LogicalCluster + extent.Length); cluster++)
                    if (ClusterMap.IsSet(bitmap, cluster)) selected[cluster / width]++;
        }
        // Without media information the snapshot carries the policy's unavailable reason instead.
        var evidence = media?.Summary ?? MaintenancePolicy.UnavailableReason(null);
        MapSnapshot Snapshot(AnalysisSummary? analysis) => new(drive, clusters, volume.ClusterBytes, DateTimeOffset.Now,
            [.. Enumerable.Range(0, count).Select(cell => new MapCell(cell * width, Math.Min(width, clusters - cell * width), allocated[cell],
                selected[cell], false, contiguous[cell], fragmented[cell], conflicts[cell]))],
            evidence, file!, analysis, media, clusters - 1 - last);
        if (!analyze)
            return Snapshot(null);

        // Per cluster: claimed set means one stream holds it, kind set then says it is fragmented;
        // kind set without claimed means two or more streams hold it.
        byte[] claimed = new byte[bitmap.Length], kind = new byte[bitmap.Length];
        long files = 0, streams = 0, fragmentedStreams = 0, directories = 0, duplicates = 0, reparsePoints = 0, failures = 0, identified = 0, conflicting = 0;
        var current = drive;
        var startedAt = DateTimeOffset.Now;
        var errors = new List<string>();
        var fragmentedFiles = new List<FragmentedStream>();
        var seen = new HashSet<ulong>();
        var pending = new Stack<string>([drive]);
        var next = Environment.TickCount64 + 1000;
        AnalysisSummary Summary(bool complete, bool cancelled) => new(files, streams, fragmentedStreams, directories, duplicates,
            reparsePoints, failures, identified, conflicting, complete, cancelled, startedAt, DateTimeOffset.Now, current, [.. errors], [.. fragmentedFiles]);
        void Fail(string path, Exception error)
        {
            failures++;
            if (errors.Count < MaximumErrorSamples) errors.Add(path + ": " + error.Message);
        }
        void Claim(FileLayout layout)
        {
            var isFragmented = layout.PhysicalRuns > 1;
            foreach (var extent in layout.Extents.Where(extent => extent.LogicalCluster >= 0))
                for (var cluster = extent.LogicalCluster; cluster < Math.Min(clusters, extent.LogicalCluster + extent.Length); cluster++)
                {
                    if (!ClusterMap.IsSet(bitmap, cluster)) continue;
                    var cell = cluster / width;
                    var bit = (byte)(1 << (int)(cluster & 7));
                    // A second claim takes the cluster back out of whichever count the first claim
                    // added it to and records a conflict; it then leaves kind set and claimed
                    // clear, so a third or later claim matches neither branch and counts nothing
                    // more.
                    if (ClusterMap.IsSet(claimed, cluster))
                    {
                        if (ClusterMap.IsSet(kind, cluster)) fragmented[cell]--; else contiguous[cell]--;
                        conflicts[cell]++;
                        conflicting++;
                        claimed[cluster >> 3] &= (byte)~bit;
                        kind[cluster >> 3] |= bit;
                    }
                    else if (!ClusterMap.IsSet(kind, cluster))
                    {
                        // Identified counts each cluster once, on its first claim only.
                        identified++;
                        claimed[cluster >> 3] |= bit;
                        if (isFragmented) { kind[cluster >> 3] |= bit; fragmented[cell]++; } else contiguous[cell]++;
                    }
                }
        }
        try
        {
            while (pending.Count > 0)
            {
                // Directories come off a stack, so the walk is depth first; current records the
                // path that summaries report.
                var directory = current = pending.Pop();
                directories++;
                CatalogEntry[] entries;
                // The listing is copied into an array so that listing errors surface here; the
                // directory has already been counted and is recorded as a failure.
                try { entries = [.. catalog.Enumerate(directory)]; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception) { Fail(directory, error); continue; }
                foreach (var entry in entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    current = entry.Path;
                    // Reparse points are counted and neither entered nor read, whether they are
                    // directories or files.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) reparsePoints++;
                    else if ((entry.Attributes & FileAttributes.Directory) != 0) pending.Push(entry.Path);
                    else
                        try
                        {
                            var identity = catalog.Identify(entry.Path);
                            // A file id seen before is a further link to a file already read, so
                            // it is counted as a duplicate before files is incremented.
                            if (!seen.Add(identity.FileId)) { duplicates++; continue; }
                            files++;
                            foreach (var stream in catalog.Streams(entry.Path))
                            {
                                // A failure on any stream ends that file, but streams read before
                                // it have already been claimed and passed to collect.
                                var layout = catalog.Read(stream, identity.VolumeSerial, cancellation) with
                                    { FileId = identity.FileId, VolumeSerial = identity.VolumeSerial, Attributes = identity.Attributes };
                                streams++;
                                Claim(layout);
                                if (layout.PhysicalRuns > 1 && ++fragmentedStreams <= MaximumFragmentedFiles)
                                    fragmentedFiles.Add(Fragmented(layout, volume.ClusterBytes));
                                collect?.Invoke(layout);
                            }
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception) { Fail(entry.Path, error); }
                    // The clock is checked after every entry, including reparse points and
                    // duplicates, and the next deadline is a second from the time of sending.
                    if (Environment.TickCount64 >= next)
                    {
                        send(new("analysis", "", null, Snapshot(Summary(false, false))));
                        next = Environment.TickCount64 + 1000;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only a cancellation of this token sends the partial map marked Cancelled; the
            // exception is then rethrown.
            send(new("analysis", "", null, Snapshot(Summary(false, true))));
            throw;
        }
        return Snapshot(Summary(true, false));
    }

    /// <summary>A fragmented stream's physical runs in bytes and the reason the app would not move it.</summary>
    private static FragmentedStream Fragmented(FileLayout layout, int clusterBytes)
    {
        // Runs merges extents that meet physically, so the run count can be lower than the extent
        // count; the last value counts runs of at most 64 MiB.
        var runs = NativeCompaction.Runs(layout, 0, long.MaxValue).Select(run => run.Length * clusterBytes).ToList();
        return new(layout.Path, layout.AllocatedClusters * clusterBytes, runs.Count, runs.Min(), runs.Max(),
            runs.Count(size => size <= 64L << 20), [.. runs], MoveEligibility.Reason(layout, layout.Attributes));
    }
}
