// CONTRACT SKELETON: filled in by the Windows implementation work.
namespace ClassicDefrag.Core;

internal sealed class EngineConsole : IDisposable
{
    internal bool RequestStop() => throw new NotImplementedException();
    public void Dispose() { }
}
