/*
 * An NTFS volume opened as \\.\X: for moving clusters: its cluster size, its bitmap read in chunks
 * from LCN 0, and FSCTL_MOVE_FILE on the volume handle for a file opened by path and checked
 * against the id and volume serial it had when analyzed. After each move the bitmap and the free
 * space index are updated from the moved range's clusters before the move.
 */
using System.Runtime.InteropServices;
using ClassicDefrag.Core.Native.Api;
using Microsoft.Win32.SafeHandles;

namespace ClassicDefrag.Core.Native;

internal sealed unsafe class WindowsVolume : IMoveVolume
{
    /// <summary>
    /// This instance owns the handle and Dispose closes it; every bitmap and move request goes
    /// through it.
    /// </summary>
    private readonly SafeFileHandle volume;

    internal WindowsVolume(string drive)
    {
        volume = VolumeDevice.Open(@"\\.\" + drive.TrimEnd('\\'), NativeMethods.GENERIC_READ, FileShare.ReadWrite);
        try
        {
            NtfsVolumeData data;
            if (!NativeMethods.DeviceIoControl(volume, NativeMethods.FSCTL_GET_NTFS_VOLUME_DATA, null, 0, &data, sizeof(NtfsVolumeData), out _, 0))
                throw VolumeDevice.Failure("Could not read the NTFS data of " + drive);
            ClusterBytes = (int)data.BytesPerCluster;
            // Refresh fills Bitmap, Clusters and FreeSpace before the constructor returns,
            // replacing the null! placeholder.
            Refresh(CancellationToken.None);
        }
        catch
        {
            // The caller never receives the instance when construction fails, so the volume handle
            // is closed here before rethrowing.
            volume.Dispose();
            throw;
        }
    }

    public byte[] Bitmap { get; private set; } = [];
    public long Clusters { get; private set; }
    public int ClusterBytes { get; }
    public FreeSpaceIndex FreeSpace { get; private set; } = null!;

    public IMoveFile Open(FileLayout expected)
    {
        // The handle is wrapped first so that the catch below can close it if identification
        // throws.
        var file = new OpenFile(VolumeDevice.OpenFile(expected.Path), expected.Path);
        try
        {
            var identity = WindowsFileCatalog.Identity(file.Handle, expected.Path);
            // Rejects a path that, since the analysis, has come to name another file or a file on
            // another volume.
            if (identity.FileId != expected.FileId || identity.VolumeSerial != expected.VolumeSerial)
                throw new IOException("The file is no longer the one that was analyzed: " + expected.Path);
            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    public void Refresh(CancellationToken cancellation)
    {
        // Each request returns up to 1 MiB of bitmap, which covers 8,388,608 clusters.
        var buffer = new byte[sizeof(VolumeBitmapHeader) + (1 << 20)];
        byte[]? bitmap = null;
        long lcn = 0, clusters = 0;
        int error, returned;
        do
        {
            cancellation.ThrowIfCancellationRequested();
            fixed (byte* output = buffer)
                error = NativeMethods.DeviceIoControl(volume, NativeMethods.FSCTL_GET_VOLUME_BITMAP, &lcn, sizeof(long), output, buffer.Length, out returned, 0)
                    ? 0 : Marshal.GetLastWin32Error();
            if (error != 0 && error != NativeMethods.ERROR_MORE_DATA) throw VolumeDevice.Failure("Could not read the volume bitmap", error);
            // BitmapSize counts the clusters from StartingLcn to the end of the volume.
            var header = MemoryMarshal.Read<VolumeBitmapHeader>(buffer);
            // Only the first reply sizes the bitmap: StartingLcn 0 with BitmapSize 10 gives 10
            // clusters held in 2 bytes.
            if (bitmap is null)
            {
                clusters = header.StartingLcn + header.BitmapSize;
                bitmap = new byte[(clusters + 7) / 8];
            }
            // The copy is capped by both the bytes returned and the room left after StartingLcn /
            // 8. The next request starts 8 clusters further on per copied byte, so a full first
            // reply continues at LCN 8,388,608.
            var bytes = (int)Math.Min(returned - sizeof(VolumeBitmapHeader), bitmap.Length - header.StartingLcn / 8);
            Array.Copy(buffer, sizeof(VolumeBitmapHeader), bitmap, header.StartingLcn / 8, bytes);
            lcn = header.StartingLcn + bytes * 8L;
        }
        while (error == NativeMethods.ERROR_MORE_DATA);
        // The properties change only after the whole bitmap has been read, so a cancelled or
        // failed refresh keeps the previous state.
        Bitmap = bitmap;
        Clusters = clusters;
        FreeSpace = new(bitmap, clusters);
    }

    public void Move(IMoveFile file, long vcn, long destination, int count, Action? beforeMove = null)
    {
        var open = (OpenFile)file;
        // The destination is checked against the tracked free space index before any request is
        // sent.
        if (FreeSpace.FreeAfter(destination) < count)
            throw new IOException($"Clusters {destination}..{destination + count - 1} are not all free.");
        // The clusters held before the move are needed afterwards to free the ones the move
        // vacates.
        var before = WindowsFileCatalog.Layout(open.Handle, open.Path, CancellationToken.None).Extents;
        var added = false;
        // The added reference keeps the handle from being closed while its raw value sits in
        // MoveFileData. It is released only if the add succeeded.
        open.Handle.DangerousAddRef(ref added);
        try
        {
            var data = new MoveFileData { FileHandle = open.Handle.DangerousGetHandle(), StartingVcn = vcn, StartingLcn = destination, ClusterCount = (uint)count };
            beforeMove?.Invoke();
            if (!NativeMethods.DeviceIoControl(volume, NativeMethods.FSCTL_MOVE_FILE, &data, sizeof(MoveFileData), null, 0, out _, 0))
                throw VolumeDevice.Failure("Could not move clusters of " + open.Path);
        }
        finally
        {
            if (added) open.Handle.DangerousRelease();
        }
        FreeSpace.Take(destination, count);
        Mark(destination, count, true);
        // Frees only the part of each old allocated extent that falls inside [vcn, vcn + count).
        // For example, an extent at VCN 0, LCN 1000, length 100, with a move of vcn 40 and count
        // 20, frees LCN 1040 to 1059.
        foreach (var extent in before.Where(extent => extent.LogicalCluster >= 0))
        {
            var start = Math.Max(extent.VirtualCluster, vcn);
            var end = Math.Min(extent.VirtualCluster + extent.Length, vcn + count);
            if (start >= end) continue;
            FreeSpace.Release(extent.LogicalCluster + start - extent.VirtualCluster, end - start);
            Mark(extent.LogicalCluster + start - extent.VirtualCluster, end - start, false);
        }
    }

    public void Dispose() => volume.Dispose();

    /// <summary>
    /// Cluster c is bit c &amp; 7 of byte c &gt;&gt; 3, counting from the lowest bit: cluster 13 is
    /// bit 5 of byte 1.
    /// </summary>
    private void Mark(long start, long length, bool allocated)
    {
        for (var cluster = start; cluster < start + length; cluster++)
        {
            if (allocated) Bitmap[cluster >> 3] |= (byte)(1 << (int)(cluster & 7));
            else Bitmap[cluster >> 3] &= (byte)~(1 << (int)(cluster & 7));
        }
    }

    private sealed class OpenFile(SafeFileHandle handle, string path) : IMoveFile
    {
        internal SafeFileHandle Handle => handle;
        internal string Path => path;

        public FileLayout Read(CancellationToken cancellation)
        {
            // The layout is read from the same handle the moves use. Besides the extents, it
            // carries the file's current id, serial and attributes.
            var identity = WindowsFileCatalog.Identity(handle, path);
            return WindowsFileCatalog.Layout(handle, path, cancellation) with
            {
                FileId = identity.FileId,
                VolumeSerial = identity.VolumeSerial,
                Attributes = identity.Attributes,
            };
        }

        public void Dispose() => handle.Dispose();
    }
}
