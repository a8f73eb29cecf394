// Stand-in for the loader's services (Dalamud.Plugin.Services): what Ætheris calls, and setters for
// the host that plays the game.
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.Command;

namespace Dalamud.Plugin.Services;

public interface ICommandManager
{
    bool AddHandler(string command, CommandInfo info);
    bool RemoveHandler(string command);
    bool ProcessCommand(string content);
}

public sealed class CommandManager : ICommandManager
{
    private readonly Dictionary<string, CommandInfo> handlers = new(StringComparer.OrdinalIgnoreCase);

    internal IReadOnlyCollection<string> Commands => handlers.Keys;

    public bool AddHandler(string command, CommandInfo info) => handlers.TryAdd(command, info);
    public bool RemoveHandler(string command) => handlers.Remove(command);

    /// <summary>
    /// Splits "/command arguments" at the first space and calls the matching handler.
    /// </summary>
    public bool ProcessCommand(string content)
    {
        var parts = content.Trim().Split(' ', 2);
        if (!handlers.TryGetValue(parts[0], out var info))
            return false;

        info.Handler(parts[0], parts.Length > 1 ? parts[1] : string.Empty);
        return true;
    }
}

public interface IPluginLog
{
    void Debug(string message);
    void Information(string message);
    void Warning(string message);
}

/// <summary>
/// Writes to the console. Debug lines are left out, as at the loader's default level.
/// </summary>
public sealed class PluginLog(string pluginName) : IPluginLog
{
    public void Debug(string message)
    {
    }

    public void Information(string message) => Console.WriteLine($"[{pluginName}] {message}");
    public void Warning(string message) => Console.WriteLine($"[{pluginName}] Warnung: {message}");
}

public interface IClientState
{
    delegate void LogoutDelegate(int type, int code);

    bool IsLoggedIn { get; }
    bool IsGPosing { get; }
    bool IsPvP { get; }
    event Action<uint>? TerritoryChanged;
    event LogoutDelegate? Logout;
}

public sealed class ClientState : IClientState
{
    public bool IsLoggedIn { get; set; }
    public bool IsGPosing { get; set; }
    public bool IsPvP { get; set; }
    public event Action<uint>? TerritoryChanged;
    public event IClientState.LogoutDelegate? Logout;

    internal int HandlerCount => (TerritoryChanged?.GetInvocationList().Length ?? 0) + (Logout?.GetInvocationList().Length ?? 0);

    public void ChangeTerritory(uint territoryType) => TerritoryChanged?.Invoke(territoryType);

    public void LogOut(int type, int code)
    {
        IsLoggedIn = false;
        Logout?.Invoke(type, code);
    }
}

public interface IObjectTable
{
    IPlayerCharacter? LocalPlayer { get; }
}

/// <summary>
/// The local player exists only while the client state is logged in.
/// </summary>
public sealed class ObjectTable(ClientState clientState) : IObjectTable
{
    public IPlayerCharacter? Player { get; set; }
    public IPlayerCharacter? LocalPlayer => clientState.IsLoggedIn ? Player : null;
}

public interface IDataManager
{
    IEnumerable<T>? GetExcelSheet<T>(string? language = null, string? name = null);
}

/// <summary>
/// Hands each sheet request to the game-data reader the host gives it; without one no sheet exists.
/// </summary>
public sealed class DataManager(Func<Type, string?, object?>? readSheet) : IDataManager
{
    public IEnumerable<T>? GetExcelSheet<T>(string? language = null, string? name = null)
        => readSheet?.Invoke(typeof(T), name) as IEnumerable<T>;
}
