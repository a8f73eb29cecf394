/*
 * Tests the Penumbra integration in two ways: through the editor UI driven by TestHost commands,
 * and directly against PenumbraIntegration. The UI test reads the Penumbra tab before and after a
 * simulated load. It then picks a collection, saves the profile and checks the "penumbra" binding
 * written into it. The direct tests go through WithCallGates, which gives Ætheris and the loaded
 * Penumbra plugin interfaces sharing one CallGates registry, so IPC set up by one side is seen by
 * the other. They cover refresh with collections present, refresh with nothing registered, and
 * Penumbra disposing while loaded.
 */
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Services;
using NormeFen.Aetheris;
using Penumbra;

namespace Aetheris.Tests;

public sealed class PenumbraTests
{
    /// <summary>
    /// Collection id that the test expects in the selectable's ImGui id suffix and in the saved
    /// binding; it must match the id that the host's "penumbra load" command gives the "Gefährten"
    /// collection.
    /// </summary>
    private const string Companions = "9a6d8b5c-1e2f-4a3b-8c7d-6e5f4a3b2c1d";

    [Fact]
    public void PenumbraTabShowsTheStatusAndBindsALoadedCollectionToTheProfile()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        host.Run("click Penumbra", "frame");
        var missing = host.Frame();
        // Before any load the query fails, so the status carries the V5 failure prefix and the
        // count reads zero.
        Assert.Contains("Text: Collection-Abfrage fehlgeschlagen. V5: ", missing);
        Assert.Contains("Disabled text: 0 Collections", missing);

        host.Run("penumbra load", "click Penumbra-Verbindung und Collections aktualisieren", "frame");
        // The collection selectables only appear in the frame taken after clicking the collection
        // control, so the list is asserted on that frame.
        var loaded = host.Frame("click Penumbra-Collection");
        Assert.Contains("Text: Penumbra-Collections wurden über die aktuelle V5-IPC geladen. 3 Collections wurden schreibgeschützt eingelesen.", loaded);
        Assert.Contains("Disabled text: API-Version: 5.0012", loaded);
        // The exact text with a newline between the entries pins both the order and the ImGui id
        // suffix of the bound collection.
        Assert.Contains("Selectable: Gefährten [##penumbra_" + Companions + "]\n    Selectable: Standard", loaded);

        // Selecting and then saving must happen in separate frames, because the saved profile is
        // read only after "Speichern".
        host.Run("click Gefährten", "frame", "click Speichern", "frame");
        var binding = EditorSession.Saved(host).GetProperty("penumbra");
        Assert.Equal(Companions, binding.GetProperty("collectionId").GetString());
        Assert.Equal("Gefährten", binding.GetProperty("collectionName").GetString());
    }

    [Fact]
    public void RefreshWithPenumbraLoadedListsItsNamedCollectionsByName()
    {
        WithCallGates((pluginInterface, loadPenumbra) =>
        {
            // Of the four entries, the one keyed by Guid.Empty and the one with a whitespace-only
            // name are dropped. "alpha" then sorts before "Zeta", which shows a case-insensitive
            // order; ordinal order would put "Zeta" first.
            using var penumbra = loadPenumbra(new() { [Guid.NewGuid()] = "Zeta", [Guid.Empty] = "Leer", [Guid.NewGuid()] = " ", [Guid.NewGuid()] = "alpha" });
            using var integration = new PenumbraIntegration(pluginInterface, new PluginLog("test"));
            integration.Refresh();

            Assert.True(integration.IsAvailable);
            Assert.Equal(["alpha", "Zeta"], integration.Collections.Select(collection => collection.Name));
            // The loaded API version (5, 12) is shown as "5.0012".
            Assert.Equal("API-Version: 5.0012", integration.ApiVersionText);
        });
    }

    [Fact]
    public void RefreshWithoutPenumbraReportsItUnavailable()
    {
        // The loader callback is ignored, so no Penumbra gates are ever registered.
        WithCallGates((pluginInterface, _) =>
        {
            using var integration = new PenumbraIntegration(pluginInterface, new PluginLog("test"));
            integration.Refresh();

            Assert.False(integration.IsAvailable);
            Assert.Empty(integration.Collections);
            Assert.StartsWith("Collection-Abfrage fehlgeschlagen. V5: ", integration.StatusMessage);
            Assert.Equal("API-Version: nicht abfragbar", integration.ApiVersionText);
        });
    }

    [Fact]
    public void TheDisposedEventWhileLoadedMakesPenumbraUnavailable()
    {
        WithCallGates((pluginInterface, loadPenumbra) =>
        {
            using var integration = new PenumbraIntegration(pluginInterface, new PluginLog("test"));
            // There is no Refresh call here: the assertion shows the integration picks up a
            // Penumbra loaded after it was constructed.
            var penumbra = loadPenumbra(new() { [Guid.NewGuid()] = "Standard" });
            Assert.True(integration.IsAvailable);

            // Not a using declaration, because the disposal in the middle of the test is the event
            // under test.
            penumbra.Dispose();

            Assert.False(integration.IsAvailable);
            Assert.Empty(integration.Collections);
            Assert.Equal("Penumbra wurde beendet oder entladen.", integration.StatusMessage);
        });
    }

    /// <summary>
    /// Runs the test with Ætheris's view of a loader and a way to load the Penumbra stand-in (API 5.12)
    /// with the given collections into the same loader.
    /// </summary>
    private static void WithCallGates(Action<IDalamudPluginInterface, Func<Dictionary<Guid, string>, PenumbraPlugin>> test)
    {
        var directory = TestHost.NewDirectory();
        try
        {
            // One shared registry, so gates registered by the Penumbra interface are visible to
            // the Ætheris interface.
            var gates = new CallGates();
            test(new DalamudPluginInterface("Aetheris", directory, gates),
                collections => new PenumbraPlugin(new DalamudPluginInterface("Penumbra", directory, gates), (5, 12), collections));
        }
        finally
        {
            // Runs even when an assertion fails, so every test leaves no temporary folder behind.
            Directory.Delete(directory, recursive: true);
        }
    }
}
