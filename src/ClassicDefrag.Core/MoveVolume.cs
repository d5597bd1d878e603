/*
 * Declares contracts for an open file whose layout can be read again and a volume exposing its
 * cluster bitmap, free space, refresh and cluster moves.
 */

namespace ClassicDefrag.Core;

internal interface IMoveFile:IDisposable
{
  FileLayout Read(CancellationToken cancellation);
}

internal interface IMoveVolume:IDisposable
{
  byte[] Bitmap{get;}
  long Clusters{get;}
  int ClusterBytes{get;}
  FreeSpaceIndex FreeSpace{get;}
  IMoveFile Open(FileLayout expected);
  void Refresh(CancellationToken cancellation);
  void Move(IMoveFile file,long vcn,long destination,int count,Action? beforeMove=null);
}
