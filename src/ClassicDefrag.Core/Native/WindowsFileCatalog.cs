/*
 * Reads an NTFS volume's files for the analysis: a folder's direct entries with their own
 * attributes (a reparse point is not followed), a file's id and volume serial, its $DATA streams,
 * and a stream's clusters from FSCTL_GET_RETRIEVAL_POINTERS, where a file held in the MFT has none.
 */
using System.IO.Enumeration;
using System.Runtime.InteropServices;
using ClassicDefrag.Core.Native.Api;
using Microsoft.Win32.SafeHandles;

namespace ClassicDefrag.Core.Native;

/// <summary>
/// Lists, identifies and maps files by path. Its Layout and Identity helpers also work on handles
/// that are already open, and WindowsVolume calls them on its own open files.
/// </summary>
internal sealed unsafe class WindowsFileCatalog : IFileCatalog
{
    /// <summary>
    /// AttributesToSkip = 0 keeps the hidden and system entries that the default options would
    /// skip. IgnoreInaccessible = false lets an access error throw instead of dropping the entry.
    /// ToArray reads the whole folder during this call, so any such error surfaces here.
    /// </summary>
    public IEnumerable<CatalogEntry> Enumerate(string directory) =>
        new FileSystemEnumerable<CatalogEntry>(directory, (ref FileSystemEntry entry) => new(entry.ToFullPath(), entry.Attributes),
            new EnumerationOptions { AttributesToSkip = 0, IgnoreInaccessible = false }).ToArray();

    public FileIdentity Identify(string path)
    {
        using var file = VolumeDevice.OpenFile(path);
        return Identity(file, path);
    }

    public string[] Streams(string path)
    {
        // An invalid handle with ERROR_HANDLE_EOF means the path has no streams, which gives an
        // empty array; any other error throws.
        var find = NativeMethods.FindFirstStream(path, 0, out var data, 0);
        if (find == NativeMethods.INVALID_HANDLE_VALUE)
            return Marshal.GetLastWin32Error() == NativeMethods.ERROR_HANDLE_EOF ? [] : throw VolumeDevice.Failure("Could not list the streams of " + path);
        try
        {
            var streams = new List<string>();
            // Each stream name has the form ":name:$DATA", so the unnamed stream of C:\a.txt
            // becomes C:\a.txt::$DATA.
            do streams.Add(path + new string(data.StreamName));
            while (NativeMethods.FindNextStream(find, out data));
            // The loop ends when FindNextStream returns false. Only ERROR_HANDLE_EOF means the
            // list is complete, and the finally closes the search handle either way.
            if (Marshal.GetLastWin32Error() != NativeMethods.ERROR_HANDLE_EOF) throw VolumeDevice.Failure("Could not list the streams of " + path);
            return [.. streams];
        }
        finally { NativeMethods.FindClose(find); }
    }

    public FileLayout Read(string streamPath, uint volumeSerial, CancellationToken cancellation)
    {
        using var file = VolumeDevice.OpenFile(streamPath);
        // Layout does not fill in the volume serial, so the serial passed in is set here.
        return Layout(file, streamPath, cancellation) with { VolumeSerial = volumeSerial };
    }

    /// <summary>
    /// The 64-bit file id joins the two index halves: a high half of 1 and a low half of 5 give
    /// 0x100000005.
    /// </summary>
    internal static FileIdentity Identity(SafeFileHandle file, string path) =>
        NativeMethods.GetFileInformationByHandle(file, out var information)
            ? new(information.VolumeSerialNumber, (ulong)information.FileIndexHigh << 32 | information.FileIndexLow, (FileAttributes)information.FileAttributes)
            : throw VolumeDevice.Failure("Could not identify " + path);

    /// <summary>The open stream's extents from VCN 0, holes with LogicalCluster -1, its allocated
    /// clusters and its physically separate runs.</summary>
    internal static FileLayout Layout(SafeFileHandle file, string path, CancellationToken cancellation)
    {
        var extents = new List<ClusterExtent>();
        // There is room for 512 extents per request. A longer list returns ERROR_MORE_DATA, and
        // the loop asks again from the last NextVcn.
        var buffer = new byte[sizeof(RetrievalPointersHeader) + sizeof(RetrievalExtent) * 512];
        long vcn = 0;
        int error;
        do
        {
            cancellation.ThrowIfCancellationRequested();
            fixed (byte* output = buffer)
                error = NativeMethods.DeviceIoControl(file, NativeMethods.FSCTL_GET_RETRIEVAL_POINTERS, &vcn, sizeof(long), output, buffer.Length, out _, 0)
                    ? 0 : Marshal.GetLastWin32Error();
            // A file held in the MFT, or an empty one, has no clusters to report.
            if (error == NativeMethods.ERROR_HANDLE_EOF) break;
            if (error != 0 && error != NativeMethods.ERROR_MORE_DATA) throw VolumeDevice.Failure("Could not read the layout of " + path, error);
            var header = MemoryMarshal.Read<RetrievalPointersHeader>(buffer);
            vcn = header.StartingVcn;
            foreach (var extent in MemoryMarshal.Cast<byte, RetrievalExtent>(buffer.AsSpan(sizeof(RetrievalPointersHeader), sizeof(RetrievalExtent) * (int)header.ExtentCount)))
            {
                // Each extent's length is its NextVcn minus the one before it. For example,
                // StartingVcn 0 followed by NextVcn 10 at LCN 500 and NextVcn 25 at LCN 900 gives
                // (0, 500, 10) and (10, 900, 15).
                extents.Add(new(vcn, extent.Lcn, extent.NextVcn - vcn));
                vcn = extent.NextVcn;
            }
        }
        while (error == NativeMethods.ERROR_MORE_DATA);
        // end starts at -1, which no allocated LCN equals, so the first extent always opens a run.
        // Holes are skipped, so extents at LCN 500 length 10 and LCN 510 length 5 count as one run
        // of 15 allocated clusters.
        long allocated = 0, end = -1;
        var runs = 0;
        foreach (var extent in extents.Where(extent => extent.LogicalCluster >= 0))
        {
            allocated += extent.Length;
            if (extent.LogicalCluster != end) runs++;
            end = extent.LogicalCluster + extent.Length;
        }
        return new(path, [.. extents], allocated, runs);
    }
}
