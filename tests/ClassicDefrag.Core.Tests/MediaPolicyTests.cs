/*
 * Exercises media classification, the maintenance policy built on it, plan revalidation and the
 * per-volume lease. Every Disk call classifies against one fixed inventory. Volume combines
 * classified disks into volume media, and the policy and planner tests are built on those volumes.
 * Changing an inventory entry therefore shifts the expected kinds in several tests.
 */
namespace ClassicDefrag.Core.Tests;

public class MediaPolicyTests
{
    /// <summary>
    /// Disk 3 carries null identifiers and a zero value, and the classification test expects it to
    /// be Unknown even with seek true.
    /// </summary>
    private static readonly StorageInventory Inventory = new(
        [new(0, "Disk Zero", "id0", 8, "S0", 1, 11), new(1, "Disk One", "id1", 8, "S1", 1, 17), new(2, "Virtual", "id2", 8, "S2", 1, 15),
         new(3, "No Serial", null!, 0, null!, 1, 11)],
        [new("No Serial", null!, 0, null!, 1, 11, 3), new("Disk Zero", "id0", 8, "S0", 1, 11, 3), new("Disk One", "id1", 8, "S1", 1, 17, 4)]);

    /// <summary>
    /// Only the number and the seek and trim answers vary, and the model and bus strings are empty.
    /// Any Model or Bus seen in a result therefore comes from the inventory, as with "Disk Zero"
    /// and "SATA" below.
    /// </summary>
    private static DiskMediaInfo Disk(uint number, bool? seek, bool? trim = null, string? error = null) =>
        MediaClassifier.Classify(new(number, "", "", 0, seek, trim, error), Inventory);

    private static VolumeMediaInfo Volume(params DiskMediaInfo[] disks) => MediaClassifier.Volume(disks, DateTimeOffset.Now, null);

    [Fact]
    public void ClassifiesDisksFromProviderAndDevice()
    {
        Assert.Equal((MediaKind.Hdd, "SATA", "Disk Zero"), (Disk(0, true).Kind, Disk(0, true).Bus, Disk(0, true).Model));
        Assert.Equal(MediaKind.Ssd, Disk(1, null).Kind);
        // Disk 0 with seek true is an HDD, but the same disk with seek false is Unknown rather
        // than SSD. Disk 1 with no seek answer is an SSD.
        Assert.Equal(MediaKind.Unknown, Disk(0, false).Kind);
        Assert.Equal(MediaKind.Virtual, Disk(2, false).Kind);
        Assert.Equal(MediaKind.Unknown, Disk(3, true).Kind);
        // A device error string forces Unknown even when TRIM is reported.
        Assert.Equal(MediaKind.Unknown, Disk(1, false, true, "Access is denied.").Kind);
        // With an empty inventory and a provider error, the device answers alone decide: seek
        // false with trim true yields SSD.
        Assert.Equal(MediaKind.Ssd, MediaClassifier.Classify(new(5, "Loose", "", 11, false, true), new([], [], "provider down")).Kind);
    }

    [Fact]
    public void PolicyDefragmentsHddsAndRetrimsOnlyTrimmedSsds()
    {
        Assert.Equal(MaintenanceKind.Defragment, MaintenancePolicy.For(Volume(Disk(0, true))));
        Assert.Equal(MaintenanceKind.Retrim, MaintenancePolicy.For(Volume(Disk(1, false, true))));
        // One SSD with an unknown TRIM answer is enough to make retrim unavailable for the whole
        // volume, and the reason names TRIM.
        var untrimmed = Volume(Disk(1, false, true), Disk(1, false, null));
        Assert.Equal(MaintenanceKind.Unavailable, MaintenancePolicy.For(untrimmed));
        Assert.Contains("TRIM", MaintenancePolicy.UnavailableReason(untrimmed));
        var mixed = Volume(Disk(0, true), Disk(1, false, true));
        Assert.Equal((MediaKind.Mixed, MaintenanceKind.Unavailable), (mixed.Kind, MaintenancePolicy.For(mixed)));
        // An HDD paired with an Unknown disk makes the volume Unknown, not Mixed.
        Assert.Equal(MediaKind.Unknown, Volume(Disk(0, true), Disk(0, false)).Kind);
        Assert.Equal(MaintenanceKind.Unavailable, MaintenancePolicy.For(null));
        Assert.Contains("Analyze", MaintenancePolicy.UnavailableReason(null));
        // A supported volume yields an empty reason rather than null.
        Assert.Equal("", MaintenancePolicy.UnavailableReason(Volume(Disk(0, true))));
    }

    [Fact]
    public void ValidateRefusesChangedOrStaleApprovals()
    {
        var now = DateTimeOffset.Now;
        var hdd = Volume(Disk(0, true));
        var approved = new OptimizationPlan("T", @"D:\", @"\\?\Volume{00000000-0000-0000-0000-000000000001}\", "Data", 100, 50, hdd, now);
        // Token and free space may change, and five minutes may pass. Changing the drive, volume
        // name or media, or letting eleven minutes pass, is refused.
        OptimizationPlanner.Validate(approved, approved with { Token = "U", FreeBytes = 40 }, now.AddMinutes(5));
        Assert.Throws<InvalidOperationException>(() => OptimizationPlanner.Validate(approved, approved with { Drive = @"E:\" }, now));
        Assert.Throws<InvalidOperationException>(() => OptimizationPlanner.Validate(approved, approved with { VolumeName = @"\\?\Volume{00000000-0000-0000-0000-000000000002}\" }, now));
        Assert.Throws<InvalidOperationException>(() => OptimizationPlanner.Validate(approved, approved with { Media = Volume(Disk(1, false, true)) }, now));
        Assert.Throws<InvalidOperationException>(() => OptimizationPlanner.Validate(approved, approved, now.AddMinutes(11)));
    }

    [Fact]
    public async Task LeaseRefusesASecondHolderUntilReleasedFromAnotherThread()
    {
        // A fresh GUID keeps this volume name distinct from names used elsewhere in the tests.
        var volume = @"\\?\Volume{" + Guid.NewGuid() + @"}\";
        var lease = MaintenanceLease.Acquire(volume);
        Assert.Throws<InvalidOperationException>(() => MaintenanceLease.Acquire(volume));
        // Disposing on a thread-pool thread checks that release does not depend on the acquiring
        // thread.
        await Task.Run(lease.Dispose);
        MaintenanceLease.Acquire(volume).Dispose();
    }
}
