using ClassicDefrag.Core.Native;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;

namespace ClassicDefrag.Core;

// CONTRACT SKELETON: filled in by the Windows implementation work.
internal static class DeviceEvidence
{
    /// <summary>One disk's own evidence; failures are reported in Error, never thrown.</summary>
    internal static NativeMediaEvidence Read(uint disk) => throw new NotImplementedException();
}
