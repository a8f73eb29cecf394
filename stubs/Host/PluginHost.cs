// The loader's part, played for one plug-in: it builds the service stand-ins from the game state,
// fills the plug-in's [PluginService] properties, constructs Plugin, and carries out typed commands.
using System.Reflection;
using System.Runtime.CompilerServices;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Interface.Windowing;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.StandIn;
using NormeFen.Aetheris;
using Penumbra;

namespace Aetheris.Host;

internal sealed class PluginHost : IDisposable
{
    private readonly GameState game;
    private readonly string configDirectory;
    private readonly CallGates callGates = new();
    private readonly CommandManager commandManager = new();
    private readonly ClientState clientState = new();
    private readonly ObjectTable objectTable;
    private readonly DalamudPluginInterface pluginInterface;
    private Plugin? plugin;
    private PenumbraPlugin? penumbra;

    public PluginHost(string gameStatePath, string? gameDataDirectory, string configDirectory)
    {
        game = GameState.Load(gameStatePath);
        this.configDirectory = configDirectory;
        clientState.IsLoggedIn = game.LoggedIn;
        clientState.IsGPosing = game.GPose;
        clientState.IsPvP = game.PvP;
        objectTable = new ObjectTable(clientState);
        var localAddress = NativeGameMemory.Build(game.Native);
        if (game.LocalPlayer is { } player)
            objectTable.Player = new PlayerCharacter(localAddress, player.ObjectIndex, player.Customize.Select(value => (byte)value).ToArray());

        ImGuiHost.Reset();
        pluginInterface = new DalamudPluginInterface("Aetheris", configDirectory, callGates);
        var services = new object[]
        {
            pluginInterface,
            commandManager,
            new PluginLog("Aetheris"),
            clientState,
            objectTable,
            new DataManager(gameDataDirectory is null ? null : ReadGameData(gameDataDirectory)),
        };
        // Only static properties of Plugin marked [PluginService] are filled, each with the first
        // listed service whose type fits, and First throws when none fits; Dalamud can also pass
        // services to the plug-in's constructor, which here must take no parameters.
        foreach (var property in typeof(Plugin).GetProperties(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                     .Where(property => property.IsDefined(typeof(PluginServiceAttribute))))
            property.SetValue(null, services.First(property.PropertyType.IsInstanceOfType));

        plugin = new Plugin();
    }

    /// <summary>
    /// The game-data reader's assembly is loaded here, before the plug-in builds its catalogs; kept
    /// apart so that nothing loads it when there is no game data.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Func<Type, string?, object?> ReadGameData(string directory)
    {
        var excel = new Lumina.Excel.ExcelModule(directory);
        return excel.GetSheet;
    }

    /// <summary>
    /// What the plug-in still has registered with the loader.
    /// </summary>
    public string Registrations =>
        $"commands {commandManager.Commands.Count}, windows {WindowSystem.All.Sum(system => system.Windows.Count)}, " +
        $"UI events {pluginInterface.UiBuilder.HandlerCount}, IPC subscriptions {callGates.SubscriberCount}, " +
        $"client-state events {clientState.HandlerCount}";

    public string Execute(string line)
    {
        if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#'))
            return string.Empty;

        var parts = line.Trim().Split(' ', 2);
        var argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        switch (parts[0])
        {
            case "frame":
                ImGuiHost.BeginFrame();
                pluginInterface.UiBuilder.RaiseDraw();
                return ImGuiHost.EndFrame();
            case "openmain":
                pluginInterface.UiBuilder.RaiseOpenMainUi();
                return string.Empty;
            case "click":
                ImGuiHost.QueueClick(argument);
                return string.Empty;
            case "hover":
                ImGuiHost.QueueHover(argument);
                return string.Empty;
            case "type" or "slide":
                var separator = argument.IndexOf('=');
                if (separator < 0)
                    return $"Usage: {parts[0]} <label>=<value>";
                if (parts[0] == "type")
                    ImGuiHost.QueueText(argument[..separator], argument[(separator + 1)..]);
                else
                    ImGuiHost.QueueSlide(argument[..separator], int.Parse(argument[(separator + 1)..]));
                return string.Empty;
            case "hold":
                ImGuiHost.SetModifiers(argument.Contains("ctrl"), argument.Contains("shift"));
                return string.Empty;
            case "release":
                ImGuiHost.SetModifiers(false, false);
                return string.Empty;
            case "close":
                if (!WindowSystem.All.Any(system => system.Windows.Any(window => window.WindowName == argument && window.IsOpen)))
                    return $"No open window '{argument}'.";
                WindowSystem.RequestClose(argument);
                return string.Empty;
            case "clipboard":
                return ImGuiHost.Clipboard ?? "(clipboard empty)";
            case "login":
                clientState.IsLoggedIn = true;
                return string.Empty;
            case "logout":
                var codes = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                clientState.LogOut(codes.ElementAtOrDefault(0), codes.ElementAtOrDefault(1));
                return string.Empty;
            case "territory":
                clientState.ChangeTerritory(uint.Parse(argument));
                return string.Empty;
            case "gpose":
                clientState.IsGPosing = argument == "on";
                return string.Empty;
            case "pvp":
                clientState.IsPvP = argument == "on";
                return string.Empty;
            case "penumbra" when argument == "load":
                penumbra ??= new PenumbraPlugin(
                    new DalamudPluginInterface("Penumbra", configDirectory, callGates),
                    (game.Penumbra.ApiVersion.ElementAtOrDefault(0), game.Penumbra.ApiVersion.ElementAtOrDefault(1)),
                    game.Penumbra.Collections);
                return string.Empty;
            case "penumbra" when argument == "unload":
                penumbra?.Dispose();
                penumbra = null;
                return string.Empty;
            case "unload":
                plugin?.Dispose();
                plugin = null;
                return "Unloaded. Still registered: " + Registrations;
            default:
                return line.StartsWith('/')
                    ? commandManager.ProcessCommand(line) ? string.Empty : $"Unknown command {parts[0]}."
                    : $"Unknown input '{line}'.";
        }
    }

    public void Dispose()
    {
        plugin?.Dispose();
        plugin = null;
        penumbra?.Dispose();
        penumbra = null;
    }
}
