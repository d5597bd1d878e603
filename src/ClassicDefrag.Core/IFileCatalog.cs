/*
 * Declares the contract for listing directory entries, identifying files, naming their streams and
 * reading a stream's layout on a volume.
 */

namespace ClassicDefrag.Core;

public interface IFileCatalog
{
  IEnumerable<CatalogEntry> Enumerate(string directory);
  FileIdentity Identify(string path);
  string[] Streams(string path);
  FileLayout Read(string streamPath,uint volumeSerial,CancellationToken cancellation);
}
