/*
 * Immutable records carry file layout and identity, catalog entries and analysis totals; they
 * compare by value, but their array members compare by reference.
 */
namespace ClassicDefrag.Core;

/// <summary>
/// FileId, VolumeSerial and Attributes default to zero or None when omitted.
/// </summary>
public sealed record FileLayout(string Path, ClusterExtent[] Extents, long AllocatedClusters, int PhysicalRuns, ulong FileId = 0, uint VolumeSerial = 0, FileAttributes Attributes = FileAttributes.None);

public sealed record FileIdentity(uint VolumeSerial, ulong FileId, FileAttributes Attributes);

public sealed record CatalogEntry(string Path, FileAttributes Attributes);

/// <summary>
/// FragmentedFiles is null when no list is supplied.
/// </summary>
public sealed record AnalysisSummary(
    long Files,
    long Streams,
    long FragmentedStreams,
    long Directories,
    long DuplicateLinks,
    long ReparsePoints,
    long Failures,
    long IdentifiedClusters,
    long ConflictClusters,
    bool Complete,
    bool Cancelled,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    string CurrentPath,
    string[] ErrorSamples,
    FragmentedStream[]? FragmentedFiles = null);

/// <summary>
/// One run of a stream: VirtualCluster is its offset in the stream, LogicalCluster its place on the
/// volume (negative for a sparse hole) and Length its cluster count.
/// </summary>
public sealed record ClusterExtent(long VirtualCluster, long LogicalCluster, long Length);
