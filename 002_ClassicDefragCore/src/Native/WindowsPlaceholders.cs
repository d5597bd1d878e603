// TEMPORARY: replaced by the Windows implementation branch; delete on merge.
namespace ClassicDefrag.Core.Native;

internal sealed class WindowsVolume : IMoveVolume
{
    internal WindowsVolume(string drive) => throw new NotImplementedException();
    public byte[] Bitmap => throw new NotImplementedException();
    public long Clusters => throw new NotImplementedException();
    public int ClusterBytes => throw new NotImplementedException();
    public FreeSpaceIndex FreeSpace => throw new NotImplementedException();
    public IMoveFile Open(FileLayout expected) => throw new NotImplementedException();
    public void Refresh(CancellationToken cancellation) => throw new NotImplementedException();
    public void Move(IMoveFile file, long vcn, long destination, int count, Action? beforeMove = null) => throw new NotImplementedException();
    public void Dispose() { }
}

internal sealed class WindowsFileCatalog : IFileCatalog
{
    public IEnumerable<CatalogEntry> Enumerate(string directory) => throw new NotImplementedException();
    public FileIdentity Identify(string path) => throw new NotImplementedException();
    public string[] Streams(string path) => throw new NotImplementedException();
    public FileLayout Read(string streamPath, uint volumeSerial, CancellationToken cancellation) => throw new NotImplementedException();
}
