// Stand-in for the plug-in loader's (Dalamud's) plug-in API: only what Ætheris and the host use.
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalamud.Configuration;
using Dalamud.Plugin.Ipc;

namespace Dalamud.Plugin;

public interface IDalamudPlugin : IDisposable
{
}

public interface IDalamudPluginInterface
{
    DirectoryInfo ConfigDirectory { get; }
    UiBuilder UiBuilder { get; }
    IPluginConfiguration? GetPluginConfig();
    void SavePluginConfig(IPluginConfiguration? configuration);
    ICallGateSubscriber<TRet> GetIpcSubscriber<TRet>(string name);
    ICallGateProvider<TRet> GetIpcProvider<TRet>(string name);
}

/// <summary>
/// The loader's draw and open-main-UI events; the host raises them.
/// </summary>
public sealed class UiBuilder
{
    public event Action? Draw;
    public event Action? OpenMainUi;

    internal int HandlerCount => (Draw?.GetInvocationList().Length ?? 0) + (OpenMainUi?.GetInvocationList().Length ?? 0);
    internal void RaiseDraw() => Draw?.Invoke();
    internal void RaiseOpenMainUi() => OpenMainUi?.Invoke();
}

/// <summary>
/// One plug-in's view of the loader. The configuration is kept as JSON in
/// &lt;config root&gt;/&lt;name&gt;.json beside the plug-in's own folder &lt;config root&gt;/&lt;name&gt;/,
/// with its type name stored so that a reload gets the same class back.
/// </summary>
public sealed class DalamudPluginInterface(string internalName, string configRoot, CallGates callGates) : IDalamudPluginInterface
{
    private const string TypeKey = "$type";
    private readonly string configFile = Path.Combine(configRoot, internalName + ".json");

    public DirectoryInfo ConfigDirectory { get; } = Directory.CreateDirectory(Path.Combine(configRoot, internalName));
    public UiBuilder UiBuilder { get; } = new();

    public IPluginConfiguration? GetPluginConfig()
    {
        if (!File.Exists(configFile))
            return null;

        var node = JsonNode.Parse(File.ReadAllText(configFile))!.AsObject();
        var type = Type.GetType(node[TypeKey]!.GetValue<string>(), throwOnError: true)!;
        node.Remove(TypeKey);
        return (IPluginConfiguration?)node.Deserialize(type);
    }

    public void SavePluginConfig(IPluginConfiguration? configuration)
    {
        if (configuration is null)
            return;

        var type = configuration.GetType();
        var node = JsonSerializer.SerializeToNode(configuration, type)!.AsObject();
        node[TypeKey] = $"{type.FullName}, {type.Assembly.GetName().Name}";
        Directory.CreateDirectory(configRoot);
        File.WriteAllText(configFile, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public ICallGateSubscriber<TRet> GetIpcSubscriber<TRet>(string name) => new CallGateChannel<TRet>(name, callGates.Get(name));
    public ICallGateProvider<TRet> GetIpcProvider<TRet>(string name) => new CallGateChannel<TRet>(name, callGates.Get(name));
}
