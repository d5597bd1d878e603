/*
 * Records carry one disk's raw evidence, where seek-penalty and trim may be null, and the
 * resulting media kind, with a reason string.
 */
namespace ClassicDefrag.Core;

public sealed record NativeMediaEvidence(
    uint Number,
    string Model,
    string SerialNumber,
    uint BusType,
    bool? IncursSeekPenalty,
    bool? TrimEnabled,
    string? Error = null);

public sealed record DiskMediaInfo(
    uint Number,
    string Model,
    MediaKind Kind,
    string Bus,
    bool? IncursSeekPenalty,
    bool? TrimEnabled,
    string Reason);

/// <summary>
/// The media of one volume: the kind that all its disks share (Mixed when they differ), each
/// disk's classification and the storage provider's error, if it gave one.
/// </summary>
public sealed record VolumeMediaInfo(
    MediaKind Kind,
    DiskMediaInfo[] Disks,
    DateTimeOffset QueriedAt,
    string? ProviderError = null)
{
    public string Summary => MediaClassifier.Label(Kind) + (Disks.Length == 0 ? "" : " · " +
        string.Join("; ", Disks.Select(disk => $"Disk {disk.Number}: {disk.Model} ({disk.Bus})")));
}
