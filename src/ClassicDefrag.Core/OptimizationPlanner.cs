/*
 * Prepares the approval that maintenance runs against: a fresh token for one ready, local, fixed
 * NTFS drive, its volume name, size and identified media. Validate rejects an approval whose drive,
 * volume or maintenance kind no longer agree with the drive now, or that is no longer recent.
 */
using System.Security.Cryptography;
using ClassicDefrag.Core.Native;

namespace ClassicDefrag.Core;

public static class OptimizationPlanner
{
    internal static readonly TimeSpan ApprovalLifetime = TimeSpan.FromMinutes(10);

    /// <summary>The drive's \\?\Volume{GUID}\ name.</summary>
    public static string VolumeName(string drive) => VolumeDevice.VolumeName(drive);

    public static OptimizationPlan Prepare(string drive, CancellationToken cancellation = default)
    {
        var info = new DriveInfo(drive);
        cancellation.ThrowIfCancellationRequested();
        if (!info.IsReady || info.DriveType != DriveType.Fixed || info.DriveFormat != "NTFS")
            throw new IOException("Maintenance requires a ready, local fixed NTFS drive.");
        var volume = VolumeName(drive);
        var media = DiskMediaProbe.Identify(drive, cancellation) ??
            new(MediaKind.Unknown, [], DateTimeOffset.Now, "The drive's disks could not be identified.");
        return new(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), drive, volume, info.VolumeLabel,
            info.TotalSize, info.TotalFreeSpace, media, DateTimeOffset.Now);
    }

    public static void Validate(OptimizationPlan approved, OptimizationPlan current, DateTimeOffset now)
    {
        if (!string.Equals(approved.Drive, current.Drive, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(approved.VolumeName, current.VolumeName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The selected drive now refers to a different volume. Prepare the maintenance again.");
        if (MaintenancePolicy.For(approved.Media) != MaintenancePolicy.For(current.Media))
            throw new InvalidOperationException("The drive's media type or maintenance support changed. Prepare the maintenance again.");
        if (now - approved.PreparedAt > ApprovalLifetime || approved.PreparedAt > now + TimeSpan.FromMinutes(1))
            throw new InvalidOperationException("The maintenance approval is no longer recent. Prepare the maintenance again.");
    }
}
