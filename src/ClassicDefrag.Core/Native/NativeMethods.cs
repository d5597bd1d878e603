/*
 * The kernel32 calls, structures and control codes that the Windows volume, file catalog, device
 * evidence and engine console use. Structures keep the Win32 layout; BOOLEAN members are bytes.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ClassicDefrag.Core.Native.Api;

internal static unsafe partial class NativeMethods
{
    internal const uint GENERIC_READ = 0x80000000, FILE_READ_ATTRIBUTES = 0x80, SYNCHRONIZE = 0x100000;
    internal const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    internal const int ERROR_ACCESS_DENIED = 5, ERROR_HANDLE_EOF = 38, ERROR_MORE_DATA = 234;

    internal const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
    internal const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    internal const uint FSCTL_GET_NTFS_VOLUME_DATA = 0x00090064;
    internal const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;
    internal const uint FSCTL_GET_RETRIEVAL_POINTERS = 0x00090073;
    internal const uint FSCTL_MOVE_FILE = 0x00090074;

    // STORAGE_PROPERTY_ID values queried with PropertyStandardQuery.
    internal const int StorageDeviceProperty = 0, StorageDeviceSeekPenaltyProperty = 7, StorageDeviceTrimProperty = 8;

    internal const uint TH32CS_SNAPPROCESS = 0x2, CTRL_C_EVENT = 0;
    internal const nint INVALID_HANDLE_VALUE = -1;

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial SafeFileHandle CreateFile(string path, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool DeviceIoControl(SafeFileHandle device, uint code, void* input, int inputSize, void* output, int outputSize, out int returned, nint overlapped);

    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumeNameForVolumeMountPointW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetVolumeNameForVolumeMountPoint(string mountPoint, char* name, int length);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    /// <summary>level 0 is FindStreamInfoStandard; returns INVALID_HANDLE_VALUE on failure.</summary>
    [LibraryImport("kernel32.dll", EntryPoint = "FindFirstStreamW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial nint FindFirstStream(string path, int level, out FindStreamData data, uint flags);

    [LibraryImport("kernel32.dll", EntryPoint = "FindNextStreamW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool FindNextStream(nint find, out FindStreamData data);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool FindClose(nint find);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint process);

    [LibraryImport("kernel32.dll", EntryPoint = "Process32FirstW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool Process32First(SafeFileHandle snapshot, ref ProcessEntry entry);

    [LibraryImport("kernel32.dll", EntryPoint = "Process32NextW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool Process32Next(SafeFileHandle snapshot, ref ProcessEntry entry);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool AttachConsole(uint process);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool FreeConsole();

    /// <summary>With a null handler, add true makes this process ignore Ctrl+C and false restores it.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool SetConsoleCtrlHandler(nint handler, [MarshalAs(UnmanagedType.Bool)] bool add);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint processGroup);
}

/// <summary>DISK_EXTENT; VOLUME_DISK_EXTENTS holds a DWORD count and, from offset 8, these.</summary>
internal struct DiskExtent
{
    internal uint DiskNumber;
    internal long StartingOffset;
    internal long ExtentLength;
}

/// <summary>STORAGE_PROPERTY_QUERY.</summary>
internal struct StoragePropertyQuery
{
    internal int PropertyId;
    internal int QueryType;
    internal byte AdditionalParameters;
}

/// <summary>STORAGE_DEVICE_DESCRIPTOR; the offsets point at ASCII strings after it (0 when absent).</summary>
internal struct StorageDeviceDescriptor
{
    internal uint Version;
    internal uint Size;
    internal byte DeviceType;
    internal byte DeviceTypeModifier;
    internal byte RemovableMedia;
    internal byte CommandQueueing;
    internal uint VendorIdOffset;
    internal uint ProductIdOffset;
    internal uint ProductRevisionOffset;
    internal uint SerialNumberOffset;
    internal uint BusType;
    internal uint RawPropertiesLength;
    internal byte RawDeviceProperties;
}

/// <summary>DEVICE_SEEK_PENALTY_DESCRIPTOR.</summary>
internal struct DeviceSeekPenaltyDescriptor
{
    internal uint Version;
    internal uint Size;
    internal byte IncursSeekPenalty;
}

/// <summary>DEVICE_TRIM_DESCRIPTOR.</summary>
internal struct DeviceTrimDescriptor
{
    internal uint Version;
    internal uint Size;
    internal byte TrimEnabled;
}

/// <summary>NTFS_VOLUME_DATA_BUFFER.</summary>
internal struct NtfsVolumeData
{
    internal long VolumeSerialNumber;
    internal long NumberSectors;
    internal long TotalClusters;
    internal long FreeClusters;
    internal long TotalReserved;
    internal uint BytesPerSector;
    internal uint BytesPerCluster;
    internal uint BytesPerFileRecordSegment;
    internal uint ClustersPerFileRecordSegment;
    internal long MftValidDataLength;
    internal long MftStartLcn;
    internal long Mft2StartLcn;
    internal long MftZoneStart;
    internal long MftZoneEnd;
}

/// <summary>The head of VOLUME_BITMAP_BUFFER; the bitmap bytes follow at offset 16.</summary>
internal struct VolumeBitmapHeader
{
    internal long StartingLcn;
    internal long BitmapSize;
}

/// <summary>The head of RETRIEVAL_POINTERS_BUFFER; ExtentCount RetrievalExtent entries follow at offset 16.</summary>
internal struct RetrievalPointersHeader
{
    internal uint ExtentCount;
    internal long StartingVcn;
}

/// <summary>One RETRIEVAL_POINTERS_BUFFER extent: it ends before NextVcn and starts at Lcn (-1 for none).</summary>
internal struct RetrievalExtent
{
    internal long NextVcn;
    internal long Lcn;
}

/// <summary>MOVE_FILE_DATA.</summary>
internal struct MoveFileData
{
    internal nint FileHandle;
    internal long StartingVcn;
    internal long StartingLcn;
    internal uint ClusterCount;
}

/// <summary>BY_HANDLE_FILE_INFORMATION; its FILETIMEs are 4-byte aligned.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct ByHandleFileInformation
{
    internal uint FileAttributes;
    internal long CreationTime;
    internal long LastAccessTime;
    internal long LastWriteTime;
    internal uint VolumeSerialNumber;
    internal uint FileSizeHigh;
    internal uint FileSizeLow;
    internal uint NumberOfLinks;
    internal uint FileIndexHigh;
    internal uint FileIndexLow;
}

/// <summary>WIN32_FIND_STREAM_DATA: the stream name is "::$DATA" or ":name:$DATA".</summary>
internal unsafe struct FindStreamData
{
    internal long StreamSize;
    internal fixed char StreamName[296];
}

/// <summary>PROCESSENTRY32W.</summary>
internal unsafe struct ProcessEntry
{
    internal uint Size;
    internal uint Usage;
    internal uint ProcessId;
    internal nuint DefaultHeapId;
    internal uint ModuleId;
    internal uint Threads;
    internal uint ParentProcessId;
    internal int PriorityClassBase;
    internal uint Flags;
    internal fixed char ExeFile[260];
}
