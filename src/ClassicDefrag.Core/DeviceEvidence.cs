using ClassicDefrag.Core.Native;
using System.Runtime.InteropServices;
using ClassicDefrag.Core.Native.Api;
using Microsoft.Win32.SafeHandles;

namespace ClassicDefrag.Core;

/*
 * Reads what one physical disk reports of itself through IOCTL_STORAGE_QUERY_PROPERTY, opened
 * without access rights so that it works unelevated: model, serial number and bus from the device
 * descriptor, the seek penalty and TRIM support. A property the disk does not answer stays null.
 */
internal static unsafe class DeviceEvidence
{
    /// <summary>One disk's own evidence; failures are reported in Error, never thrown.</summary>
    internal static NativeMediaEvidence Read(uint disk)
    {
        SafeFileHandle device;
        try { device = VolumeDevice.Open(@"\\.\PhysicalDrive" + disk, 0, FileShare.ReadWrite); }
        catch (IOException error) { return new(disk, "", "", 0, null, null, error.Message); }
        using (device)
        {
            var raw = Query(device, NativeMethods.StorageDeviceProperty, 1024);
            var seek = Query(device, NativeMethods.StorageDeviceSeekPenaltyProperty, sizeof(DeviceSeekPenaltyDescriptor));
            var trim = Query(device, NativeMethods.StorageDeviceTrimProperty, sizeof(DeviceTrimDescriptor));
            var descriptor = raw?.Length >= sizeof(StorageDeviceDescriptor) ? MemoryMarshal.Read<StorageDeviceDescriptor>(raw) : default;
            return new(disk,
                (Text(raw, descriptor.VendorIdOffset) + " " + Text(raw, descriptor.ProductIdOffset)).Trim(),
                Text(raw, descriptor.SerialNumberOffset),
                descriptor.BusType,
                seek?.Length >= sizeof(DeviceSeekPenaltyDescriptor) ? MemoryMarshal.Read<DeviceSeekPenaltyDescriptor>(seek).IncursSeekPenalty != 0 : null,
                trim?.Length >= sizeof(DeviceTrimDescriptor) ? MemoryMarshal.Read<DeviceTrimDescriptor>(trim).TrimEnabled != 0 : null);
        }
    }

    /// <summary>The property's descriptor as returned, asked again when its Size says it is larger
    /// than the buffer; null when the device does not answer.</summary>
    private static byte[]? Query(SafeFileHandle device, int property, int size)
    {
        var query = new StoragePropertyQuery { PropertyId = property };
        while (true)
        {
            var buffer = new byte[size];
            int returned;
            fixed (byte* output = buffer)
                if (!NativeMethods.DeviceIoControl(device, NativeMethods.IOCTL_STORAGE_QUERY_PROPERTY, &query, sizeof(StoragePropertyQuery), output, size, out returned, 0))
                    return null;
            // Every descriptor starts with Version and Size.
            var needed = returned >= 8 ? BitConverter.ToInt32(buffer, 4) : 0;
            if (needed <= size) return buffer[..returned];
            size = needed;
        }
    }

    private static string Text(byte[]? descriptor, uint offset)
    {
        if (descriptor is null || offset == 0 || offset >= descriptor.Length) return "";
        var end = Array.IndexOf(descriptor, (byte)0, (int)offset);
        return System.Text.Encoding.ASCII.GetString(descriptor, (int)offset, (end < 0 ? descriptor.Length : end) - (int)offset).Trim();
    }
}
