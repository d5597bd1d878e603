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
