/*
 * Immutable records hold two separate lists, logical disks and physical disks, for one inventory.
 * A nullable error string can travel alongside either list.
 */
namespace ClassicDefrag.Core;

public sealed record WindowsDisk(
    uint Number,
    string FriendlyName,
    string UniqueId,
    uint UniqueIdFormat,
    string SerialNumber,
    ulong Size,
    uint BusType);

public sealed record WindowsPhysicalDisk(
    string FriendlyName,
    string UniqueId,
    uint UniqueIdFormat,
    string SerialNumber,
    ulong Size,
    uint BusType,
    uint MediaType);

public sealed record StorageInventory(
    WindowsDisk[] Disks,
    WindowsPhysicalDisk[] PhysicalDisks,
    string? Error = null);
