/*
 * Dalamud plugin entry point that builds the plugin's services and windows and wires them
 * together. The constructor loads the saved configuration and creates the companion profile store,
 * the Penumbra integration, the actor lifecycle, the probe and both windows. It then registers the
 * windows, the chat command and the UI callbacks. The configuration object is shared with the main
 * window and with the store's callback, and those callbacks persist it through the plugin
 * interface.
 */
using System;
using Dalamud.Game.Command;
using Dalamud.Interface.Windowing;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using NormeFen.Aetheris.Actors;
using NormeFen.Aetheris.Characters;

namespace NormeFen.Aetheris;

public sealed class Plugin : IDalamudPlugin, IDisposable
{
    private const string CommandName = "/aetheris";

    /// <summary>
    /// Dalamud injects these static services before the constructor runs; the null! initializers
    /// only silence nullable warnings until that injection.
    /// </summary>
    [PluginService]
    internal static IDalamudPluginInterface PluginInterface { get; private set; } = null!;

    [PluginService]
    internal static ICommandManager CommandManager { get; private set; } = null!;

    [PluginService]
    internal static IPluginLog Log { get; private set; } = null!;

    [PluginService]
    internal static IClientState ClientState { get; private set; } = null!;

    [PluginService]
    internal static IObjectTable ObjectTable { get; private set; } = null!;

    [PluginService]
    internal static IDataManager DataManager { get; private set; } = null!;

    private readonly WindowSystem windowSystem = new("Aetheris");
    private readonly ActorLifecycleManager actorLifecycle;
    private readonly NativeObjectManagerProbe nativeObjectManagerProbe;
    private readonly MainWindow mainWindow;
    private readonly CharacterEditorWindow characterEditorWindow;
    private readonly PenumbraIntegration penumbraIntegration;
    private readonly PluginConfiguration configuration;

    /// <summary>
    /// Without a configured data folder, the companion data lives in the loader's config folder.
    /// </summary>
    public Plugin()
    {
        // A stored config that is missing or of another type yields a fresh default instance.
        this.configuration = PluginInterface.GetPluginConfig() as PluginConfiguration ?? new PluginConfiguration();
        var configurationDirectory = PluginInterface.ConfigDirectory.FullName;
        var companionProfileStore = new CompanionProfileStore(
            configurationDirectory,
            string.IsNullOrWhiteSpace(this.configuration.CompanionDataDirectory)
                ? configurationDirectory
                : this.configuration.CompanionDataDirectory,
            this.SetCompanionDataDirectory);
        // Created before the editor window, which takes it as a dependency.
        this.penumbraIntegration = new PenumbraIntegration(PluginInterface, Log);
        this.actorLifecycle = new ActorLifecycleManager(new WorldActorProvider(ClientState, ObjectTable), ClientState);
        this.nativeObjectManagerProbe = new NativeObjectManagerProbe(ClientState, ObjectTable);
        this.characterEditorWindow = new CharacterEditorWindow(
            companionProfileStore,
            new PlayerAppearanceSnapshotImporter(ObjectTable),
            new CharacterDataCatalog(DataManager),
            new EquipmentDataCatalog(DataManager),
            this.penumbraIntegration);
        this.mainWindow = new MainWindow(
            this.actorLifecycle,
            this.nativeObjectManagerProbe,
            companionProfileStore,
            this.characterEditorWindow,
            this.configuration,
            this.SaveConfiguration);

        this.windowSystem.AddWindow(this.mainWindow);
        this.windowSystem.AddWindow(this.characterEditorWindow);
        CommandManager.AddHandler(CommandName, new CommandInfo(this.OnCommand)
        {
            HelpMessage = "Öffnet oder schließt das Ætheris-Hauptfenster.",
        });
        // Draw must be hooked for any window to render. OpenMainUi only opens the main window and
        // never closes it.
        PluginInterface.UiBuilder.Draw += this.windowSystem.Draw;
        PluginInterface.UiBuilder.OpenMainUi += this.OpenMainWindow;
    }

    /// <summary>
    /// Undoes the constructor in reverse order; the actor lifecycle makes its final cleanup last.
    /// </summary>
    public void Dispose()
    {
        // Callbacks are removed first so the loader no longer draws or opens windows that are
        // about to be disposed.
        PluginInterface.UiBuilder.OpenMainUi -= this.OpenMainWindow;
        PluginInterface.UiBuilder.Draw -= this.windowSystem.Draw;
        CommandManager.RemoveHandler(CommandName);
        this.windowSystem.RemoveAllWindows();
        this.mainWindow.Dispose();
        this.penumbraIntegration.Dispose();
        this.actorLifecycle.Dispose();
    }

    /// <summary>
    /// Arguments are ignored; every use of the command toggles the main window.
    /// </summary>
    private void OnCommand(string command, string arguments)
    {
        this.ToggleMainWindow();
    }

    private void ToggleMainWindow()
    {
        this.mainWindow.Toggle();
    }

    private void OpenMainWindow()
    {
        this.mainWindow.IsOpen = true;
    }

    /// <summary>
    /// Given to the profile store so that a newly chosen data folder is written into the
    /// configuration and persisted at once.
    /// </summary>
    private void SetCompanionDataDirectory(string path)
    {
        this.configuration.CompanionDataDirectory = path;
        PluginInterface.SavePluginConfig(this.configuration);
    }

    /// <summary>
    /// Saves the whole shared configuration object in its current state.
    /// </summary>
    private void SaveConfiguration(string path)
    {
        PluginInterface.SavePluginConfig(this.configuration);
    }
}
