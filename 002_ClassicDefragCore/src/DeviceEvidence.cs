using ClassicDefrag.Core.Native;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Principal;

namespace ClassicDefrag.Core;
