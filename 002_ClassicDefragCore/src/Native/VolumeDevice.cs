// CONTRACT SKELETON: filled in by the Windows implementation work.
namespace ClassicDefrag.Core.Native.Api { internal static class NativeMethods { } }

namespace ClassicDefrag.Core.Native
{
    internal static class VolumeDevice
    {
        /// <summary>The 49-character \\?\Volume{GUID}\ name of a drive root such as "D:\".</summary>
        internal static string VolumeName(string drive) => throw new NotImplementedException();
        /// <summary>The physical disk numbers that hold the volume (IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS).</summary>
        internal static uint[] DiskNumbers(string drive) => throw new NotImplementedException();
    }
}
