/*
 * Stand-in for a Windows NTFS volume (a device this machine lacks): an in-memory volume of root X:\
 * that implements IMoveVolume and IFileCatalog over a real cluster bitmap. A test adds folders,
 * files and named streams with attributes, ids and runs (a run at -1 is a sparse hole), hard links
 * (two paths, one entry), and marks entries unreadable, busy (Open refuses) or unmovable (Move
 * refuses). Move relocates clusters as FSCTL_MOVE_FILE does and refuses a destination that is not
 * free. FreeSpace is read from the bitmap at first use and at Refresh and kept by Move, so Add and
 * Relayout after first use change the volume behind the engine's back.
 */
using ClassicDefrag.Core;

namespace ClassicDefrag.Stubs;

internal sealed class InMemoryVolume(long clusters, int clusterBytes = 4096) : IMoveVolume, IFileCatalog
{
    internal const string Root = @"X:\";
    internal const uint Serial = 0x5EED1234;

    internal sealed class Entry(ulong id, FileAttributes attributes)
    {
        internal ulong Id => id;
        internal FileAttributes Attributes { get; set; } = attributes;
        /// <summary>Listing, Identify, Streams and Read fail.</summary>
        internal bool Unreadable { get; set; }
        /// <summary>Open refuses it as in use.</summary>
        internal bool Busy { get; set; }
        /// <summary>Move refuses it.</summary>
        internal bool Unmovable { get; set; }
        /// <summary>Extents by stream name; "" is the default stream.</summary>
        internal Dictionary<string, ClusterExtent[]> Streams { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class Handle(string path, Entry entry) : IMoveFile
    {
        internal string Path => path;
        internal Entry Entry => entry;
        public FileLayout Read(CancellationToken cancellation) =>
            Layout(path, entry.Streams[Split(path).Stream]) with { FileId = entry.Id, VolumeSerial = Serial, Attributes = entry.Attributes };
        public void Dispose() { }
    }

    private readonly Dictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);
    private FreeSpaceIndex? free;
    private ulong nextId = 100;

    public byte[] Bitmap { get; } = new byte[(clusters + 7) / 8];
    public long Clusters => clusters;
    public int ClusterBytes => clusterBytes;
    public FreeSpaceIndex FreeSpace => free ??= new(Bitmap, clusters);

    /// <summary>Adds a folder (attributes with Directory), a file, or for "file:name" a named stream of
    /// an existing file, with runs of (LogicalCluster, Length) from cluster 0 of the stream; paths are
    /// full or relative to Root. The runs' clusters are marked allocated, even where already set.</summary>
    internal Entry Add(string path, FileAttributes attributes, params (long Logical, long Length)[] runs)
    {
        var (file, stream) = Split(path);
        if (!entries.TryGetValue(file, out var entry))
            entries[file] = entry = new(nextId++, attributes);
        if ((attributes & FileAttributes.Directory) == 0)
            Place(entry, stream, runs);
        return entry;
    }

    /// <summary>A hard link: path names the same entry as existing.</summary>
    internal void Link(string existing, string path) => entries[Full(path)] = entries[Full(existing)];

    internal Entry this[string path] => entries[Split(path).File];

    /// <summary>Gives a stream new runs behind the engine's back: the bitmap follows, FreeSpace does
    /// not until Refresh.</summary>
    internal void Relayout(string path, params (long Logical, long Length)[] runs)
    {
        var (file, stream) = Split(path);
        foreach (var extent in entries[file].Streams[stream])
            Mark(extent.LogicalCluster, extent.Length, false);
        Place(entries[file], stream, runs);
    }

    public IEnumerable<CatalogEntry> Enumerate(string directory)
    {
        var folder = Full(directory).TrimEnd('\\');
        if (folder.Length > 2 && !entries.ContainsKey(folder))
            throw new DirectoryNotFoundException(directory);
        if (folder.Length > 2 && entries[folder].Unreadable)
            throw new UnauthorizedAccessException("Access to " + directory + " is denied.");
        return [.. entries.Where(pair => pair.Key[..pair.Key.LastIndexOf('\\')].Equals(folder, StringComparison.OrdinalIgnoreCase))
            .Select(pair => new CatalogEntry(pair.Key, pair.Value.Attributes))];
    }

    public FileIdentity Identify(string path)
    {
        var entry = Readable(path);
        return new(Serial, entry.Id, entry.Attributes);
    }

    public string[] Streams(string path) => [.. Readable(path).Streams.Keys.Select(name => Full(path) + ":" + name + ":$DATA")];

    public FileLayout Read(string streamPath, uint volumeSerial, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        return Readable(streamPath).Streams.TryGetValue(Split(streamPath).Stream, out var extents)
            ? Layout(streamPath, extents) with { VolumeSerial = volumeSerial }
            : throw new FileNotFoundException("No such stream.", streamPath);
    }

    public IMoveFile Open(FileLayout expected)
    {
        if (!entries.TryGetValue(Split(expected.Path).File, out var entry))
            throw new FileNotFoundException("No such file.", expected.Path);
        if (entry.Busy)
            throw new IOException("The process cannot access the file because it is being used by another process.");
        if (entry.Id != expected.FileId || expected.VolumeSerial != Serial)
            throw new IOException("The file is no longer the one that was analyzed.");
        return new Handle(expected.Path, entry);
    }

    public void Refresh(CancellationToken cancellation) => free = new(Bitmap, clusters);

    public void Move(IMoveFile file, long vcn, long destination, int count, Action? beforeMove = null)
    {
        var handle = (Handle)file;
        var stream = Split(handle.Path).Stream;
        var extents = handle.Entry.Streams[stream];
        var index = FreeSpace;
        beforeMove?.Invoke();
        var source = extents.Where(extent => extent.VirtualCluster < vcn + count && extent.VirtualCluster + extent.Length > vcn).ToArray();
        if (handle.Entry.Unmovable || vcn < 0 || count <= 0 || destination < 0 || destination + count > clusters ||
            source.Any(extent => extent.LogicalCluster < 0) ||
            source.Sum(extent => Math.Min(extent.VirtualCluster + extent.Length, vcn + count) - Math.Max(extent.VirtualCluster, vcn)) != count ||
            ClusterMap.CountBits(Bitmap, destination, count) != 0)
            throw new IOException("The move was refused: the range is not movable or a destination cluster is not free.");
        var layout = new List<ClusterExtent>();
        var released = new List<(long Start, long Length)>();
        foreach (var extent in extents)
        {
            var end = extent.VirtualCluster + extent.Length;
            foreach (var (start, stop, moves) in new[] { (extent.VirtualCluster, Math.Min(end, vcn), false),
                (Math.Max(extent.VirtualCluster, vcn), Math.Min(end, vcn + count), true), (Math.Max(extent.VirtualCluster, vcn + count), end, false) })
            {
                if (stop <= start) continue;
                var old = extent.LogicalCluster < 0 ? -1 : extent.LogicalCluster + start - extent.VirtualCluster;
                if (moves) released.Add((old, stop - start));
                var logical = moves ? destination + start - vcn : old;
                var last = layout.Count - 1;
                if (last >= 0 && (layout[last].LogicalCluster < 0 ? logical < 0 : layout[last].LogicalCluster + layout[last].Length == logical))
                    layout[last] = layout[last] with { Length = layout[last].Length + stop - start };
                else
                    layout.Add(new(start, logical, stop - start));
            }
        }
        handle.Entry.Streams[stream] = [.. layout];
        Mark(destination, count, true);
        index.Take(destination, count);
        foreach (var (start, length) in released)
        {
            Mark(start, length, false);
            index.Release(start, length);
        }
    }

    public void Dispose() { }

    private Entry Readable(string path)
    {
        var file = Split(path).File;
        if (!entries.TryGetValue(file, out var entry))
            throw new FileNotFoundException("No such file.", path);
        return entry.Unreadable ? throw new IOException("The stand-in cannot read " + path + ".") : entry;
    }

    private void Place(Entry entry, string stream, (long Logical, long Length)[] runs)
    {
        long vcn = 0;
        entry.Streams[stream] = [.. runs.Select(run => new ClusterExtent((vcn += run.Length) - run.Length, run.Logical, run.Length))];
        foreach (var run in runs)
            Mark(run.Logical, run.Length, true);
    }

    private void Mark(long start, long length, bool allocated)
    {
        for (var cluster = start; start >= 0 && cluster < start + length; cluster++)
            if (allocated) Bitmap[cluster >> 3] |= (byte)(1 << (int)(cluster & 7));
            else Bitmap[cluster >> 3] &= (byte)~(1 << (int)(cluster & 7));
    }

    private static FileLayout Layout(string path, ClusterExtent[] extents)
    {
        long allocated = 0, next = -1;
        var runs = 0;
        foreach (var extent in extents.Where(extent => extent.LogicalCluster >= 0))
        {
            if (extent.LogicalCluster != next) runs++;
            allocated += extent.Length;
            next = extent.LogicalCluster + extent.Length;
        }
        return new(path, extents, allocated, runs);
    }

    private static string Full(string path) => path.StartsWith(Root, StringComparison.OrdinalIgnoreCase) ? path : Root + path;

    /// <summary>Splits "X:\a.txt::$DATA", "X:\a.txt:name:$DATA" or "a.txt:name" into file and stream name.</summary>
    private static (string File, string Stream) Split(string path)
    {
        path = Full(path);
        if (path.EndsWith(":$DATA", StringComparison.OrdinalIgnoreCase)) path = path[..^6];
        var colon = path.IndexOf(':', 2);
        return colon < 0 ? (path, "") : (path[..colon], path[(colon + 1)..]);
    }
}
