// Stand-in for the Penumbra plug-in: it provides, through the loader's call gates, the API version and
// the collection list the host reads from the game state file, and announces its load and unload.
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;

namespace Penumbra;

public sealed class PenumbraPlugin : IDalamudPlugin
{
    private readonly ICallGateProvider<(int, int)> apiVersion;
    private readonly ICallGateProvider<Dictionary<Guid, string>> collections;
    private readonly ICallGateProvider<object> disposed;

    public PenumbraPlugin(IDalamudPluginInterface pluginInterface, (int Breaking, int Features) version, IReadOnlyDictionary<Guid, string> collectionNames)
    {
        apiVersion = pluginInterface.GetIpcProvider<(int, int)>("Penumbra.ApiVersion");
        collections = pluginInterface.GetIpcProvider<Dictionary<Guid, string>>("Penumbra.GetCollections.V5");
        disposed = pluginInterface.GetIpcProvider<object>("Penumbra.Disposed");
        apiVersion.RegisterFunc(() => version);
        collections.RegisterFunc(() => new Dictionary<Guid, string>(collectionNames));
        pluginInterface.GetIpcProvider<object>("Penumbra.Initialized").SendMessage();
    }

    public void Dispose()
    {
        disposed.SendMessage();
        apiVersion.UnregisterFunc();
        collections.UnregisterFunc();
    }
}
