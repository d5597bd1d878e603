/*
 * Identifies the media of drives without elevation: each volume's disks, each disk's own evidence,
 * and the Windows storage provider's inventory, read once for all the drives asked about. A drive
 * whose disks cannot be listed maps to null; a provider failure is kept as ProviderError.
 */
using ClassicDefrag.Core.Native;

namespace ClassicDefrag.Core;

public static class DiskMediaProbe
{
    public static async Task<Dictionary<string, VolumeMediaInfo?>> IdentifyDrivesAsync(string[] drives, CancellationToken cancellation)
    {
        var inventory = await WindowsStorageInventory.ReadAsync(cancellation).ConfigureAwait(false);
        return await Task.Run(() => drives.ToDictionary(drive => drive, drive => Identify(drive, inventory, cancellation),
            StringComparer.OrdinalIgnoreCase), cancellation).ConfigureAwait(false);
    }

    internal static VolumeMediaInfo? Identify(string drive, CancellationToken cancellation) =>
        Identify(drive, WindowsStorageInventory.ReadAsync(cancellation).GetAwaiter().GetResult(), cancellation);

    private static VolumeMediaInfo? Identify(string drive, StorageInventory inventory, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        uint[] disks;
        try { disks = VolumeDevice.DiskNumbers(drive); }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { return null; }
        if (disks.Length == 0) return null;
        return MediaClassifier.Volume([.. disks.Select(number => MediaClassifier.Classify(DeviceEvidence.Read(number), inventory))],
            DateTimeOffset.Now, inventory.Error);
    }
}
