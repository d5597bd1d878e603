/*
 * Classifies one disk from what the device reports of itself (bus, seek penalty) and what the
 * Windows storage provider reports of it (media type, bus), and a volume from its disks. Evidence
 * that disagrees leaves the disk Unknown rather than guessing.
 */
namespace ClassicDefrag.Core;

public static class MediaClassifier
{
    // STORAGE_BUS_TYPE values shared by IOCTL_STORAGE_QUERY_PROPERTY and MSFT_Disk.BusType.
    private static readonly string[] BusNames = ["Unknown", "SCSI", "ATAPI", "ATA", "IEEE 1394", "SSA",
        "Fibre Channel", "USB", "RAID", "iSCSI", "SAS", "SATA", "SD", "MMC", "Virtual",
        "File-backed virtual", "Storage Spaces", "NVMe", "Storage class memory", "UFS"];

    public static string Label(MediaKind kind) => kind switch
    {
        MediaKind.Hdd => "Hard disk drive (HDD)",
        MediaKind.Ssd => "Solid-state drive (SSD)",
        MediaKind.StorageClassMemory => "Storage class memory",
        MediaKind.Virtual => "Virtual disk",
        MediaKind.Mixed => "Mixed storage",
        _ => "Unknown media",
    };

    internal static string BusName(uint bus) => bus < BusNames.Length ? BusNames[bus] : "Bus type " + bus;

    internal static DiskMediaInfo Classify(NativeMediaEvidence evidence, StorageInventory inventory)
    {
        var disk = inventory.Disks.FirstOrDefault(item => item.Number == evidence.Number);
        // MSFT_Disk and MSFT_PhysicalDisk share UniqueId for a plain disk; the serial number is the
        // fallback where the formats differ. The provider gives null for a disk without a serial
        // number, read here as empty.
        var physical = disk is null ? null : inventory.PhysicalDisks.FirstOrDefault(item =>
            !string.IsNullOrEmpty(item.UniqueId) && item.UniqueId == disk.UniqueId ||
            !string.IsNullOrWhiteSpace(item.SerialNumber) && item.SerialNumber.Trim() == disk.SerialNumber?.Trim());
        var bus = disk?.BusType ?? evidence.BusType;
        var model = evidence.Model.Trim().Length > 0 ? evidence.Model.Trim() : disk?.FriendlyName ?? "";
        DiskMediaInfo Result(MediaKind kind, string reason) =>
            new(evidence.Number, model, kind, BusName(bus), evidence.IncursSeekPenalty, evidence.TrimEnabled, reason);
        if (evidence.Error is not null)
            return Result(MediaKind.Unknown, "The disk could not be queried: " + evidence.Error);
        if (bus is 14 or 15)
            return Result(MediaKind.Virtual, "The disk is attached through a virtual bus.");
        if (bus == 18 || physical?.MediaType == 5)
            return Result(MediaKind.StorageClassMemory, "The disk reports storage class memory.");
        if (bus == 16 || physical is null && disk is not null && inventory.PhysicalDisks.Length > 0)
            return Result(MediaKind.Unknown, "The disk is a pooled or unlisted device; its physical media cannot be confirmed.");
        // MSFT_PhysicalDisk.MediaType: 3 is HDD and 4 is SSD; 0 is unspecified.
        var reported = physical?.MediaType switch { 3 => MediaKind.Hdd, 4 => MediaKind.Ssd, _ => MediaKind.Unknown };
        var sensed = evidence.IncursSeekPenalty switch { true => MediaKind.Hdd, false => MediaKind.Ssd, null => MediaKind.Unknown };
        if (reported != MediaKind.Unknown && sensed != MediaKind.Unknown && reported != sensed)
            return Result(MediaKind.Unknown, "The storage provider and the device disagree about the media type.");
        if (reported != MediaKind.Unknown)
            return Result(reported, "Storage provider reports " + (reported == MediaKind.Hdd ? "HDD" : "SSD") +
                (sensed == reported ? "; the device's seek penalty agrees." : "."));
        if (sensed != MediaKind.Unknown)
            return Result(sensed, "The device " + (sensed == MediaKind.Hdd ? "reports" : "does not report") + " a seek penalty.");
        return Result(MediaKind.Unknown, "Neither the storage provider nor the device reported the media type.");
    }

    internal static VolumeMediaInfo Volume(DiskMediaInfo[] disks, DateTimeOffset queriedAt, string? providerError)
    {
        var kinds = disks.Select(disk => disk.Kind).Distinct().ToArray();
        var kind = kinds.Length == 0 ? MediaKind.Unknown : kinds.Length == 1 ? kinds[0] :
            kinds.Contains(MediaKind.Unknown) ? MediaKind.Unknown : MediaKind.Mixed;
        return new(kind, disks, queriedAt, providerError);
    }
}
