/*
 * Chooses the maintenance a volume may get: defragmentation only for an identified HDD, retrim only
 * for an SSD whose every disk reports TRIM, and nothing for any other or unidentified media.
 */
namespace ClassicDefrag.Core;

public static class MaintenancePolicy
{
    public static MaintenanceKind For(VolumeMediaInfo? media) => media switch
    {
        { Kind: MediaKind.Hdd, Disks.Length: > 0 } => MaintenanceKind.Defragment,
        { Kind: MediaKind.Ssd, Disks.Length: > 0 } when media.Disks.All(disk => disk.TrimEnabled == true) => MaintenanceKind.Retrim,
        _ => MaintenanceKind.Unavailable,
    };

    public static string UnavailableReason(VolumeMediaInfo? media) => media switch
    {
        null => "The drive type has not been identified. Analyze the drive to identify it before maintenance.",
        _ when For(media) != MaintenanceKind.Unavailable => "",
        { Kind: MediaKind.Ssd } => "This SSD does not report TRIM support, so retrim is not offered.",
        { Kind: MediaKind.Mixed } => "The volume spans disks of different media types; no single maintenance suits it.",
        { Kind: MediaKind.Virtual } => "Virtual disks are maintained by their host; no maintenance is offered here.",
        { Kind: MediaKind.StorageClassMemory } => "Storage class memory needs no defragmentation or retrim.",
        _ => "The media type could not be confirmed" + (string.IsNullOrWhiteSpace(media.ProviderError) ? "" : " (" + media.ProviderError.Trim() + ")") +
             ". Check the drive in Windows Disk Management, then analyze it again.",
    };
}
