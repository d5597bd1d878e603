/*
 * Names a drive's volume and lists the physical disks that hold it, and opens devices, files and
 * streams for the rest of the Windows code, turning the last Win32 error into an IOException.
 */
using System.Runtime.InteropServices;
using ClassicDefrag.Core.Native.Api;
using Microsoft.Win32.SafeHandles;

namespace ClassicDefrag.Core.Native;

internal static unsafe class VolumeDevice
{
    /// <summary>The 49-character \\?\Volume{GUID}\ name of a drive root such as "D:\".</summary>
    internal static string VolumeName(string drive)
    {
        var name = stackalloc char[50];
        if (!NativeMethods.GetVolumeNameForVolumeMountPoint(drive.TrimEnd('\\') + "\\", name, 50))
            throw Failure("Could not read the volume name of " + drive);
        return new string(name);
    }

    /// <summary>The physical disk numbers that hold the volume (IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS).</summary>
    internal static uint[] DiskNumbers(string drive)
    {
        using var volume = Open(@"\\.\" + drive.TrimEnd('\\'), 0, FileShare.ReadWrite);
        var buffer = new byte[8 + sizeof(DiskExtent) * 4];
        while (true)
        {
            fixed (byte* output = buffer)
                if (NativeMethods.DeviceIoControl(volume, NativeMethods.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, output, buffer.Length, out _, 0))
                    break;
            // ERROR_MORE_DATA still fills in NumberOfDiskExtents, the size the buffer needs.
            if (Marshal.GetLastWin32Error() != NativeMethods.ERROR_MORE_DATA) throw Failure("Could not list the disks of " + drive);
            buffer = new byte[8 + sizeof(DiskExtent) * BitConverter.ToInt32(buffer, 0)];
        }
        return [.. MemoryMarshal.Cast<byte, DiskExtent>(buffer.AsSpan(8, sizeof(DiskExtent) * BitConverter.ToInt32(buffer, 0)))
            .ToArray().Select(extent => extent.DiskNumber).Distinct()];
    }

    internal static SafeFileHandle Open(string path, uint access, FileShare share, uint flags = 0)
    {
        var handle = NativeMethods.CreateFile(path, access, share, 0, FileMode.Open, flags, 0);
        return handle.IsInvalid ? throw Failure("Could not open " + path) : handle;
    }

    /// <summary>A file or stream opened for its attributes, layout and moves, whoever else has it open;
    /// a reparse point itself, not its target.</summary>
    internal static SafeFileHandle OpenFile(string path) =>
        Open(path, NativeMethods.FILE_READ_ATTRIBUTES | NativeMethods.SYNCHRONIZE, FileShare.ReadWrite | FileShare.Delete,
            NativeMethods.FILE_FLAG_OPEN_REPARSE_POINT | NativeMethods.FILE_FLAG_BACKUP_SEMANTICS);

    internal static IOException Failure(string what) => Failure(what, Marshal.GetLastWin32Error());

    internal static IOException Failure(string what, int error) =>
        new(what + ": " + Marshal.GetPInvokeErrorMessage(error), unchecked((int)0x80070000) | (error & 0xFFFF));
}
