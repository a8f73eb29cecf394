/*
 * Drives the settings tab through TestHost against a config folder whose default data folder is
 * "Aetheris" inside it. Each test opens several hosts in turn over the same config folder, which
 * shows what the saved plugin configuration keeps across reloads. The first test moves data to a
 * new folder and reloads. It then cleans up the previous source with a ZIP backup and reloads
 * again to check that nothing is still pending. The second test starts from a configuration
 * pointing at a folder with a corrupt profile and recovers from the Dalamud folder.
 */
using System.IO.Compression;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using NormeFen.Aetheris;

namespace Aetheris.Tests;

public sealed class SettingsTabTests : IDisposable
{
    private readonly string root = TestHost.NewDirectory();

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Opens the main window and switches to the settings tab, taking a frame after each step so
    /// every click lands on drawn UI.
    /// </summary>
    private static TestHost OpenSettings(string config)
    {
        var host = new TestHost(configDirectory: config);
        host.Run("openmain", "frame", "click Einstellungen", "frame");
        return host;
    }

    [Fact]
    public void MoveShowsThePreviousFolderAndCleanupBacksItUpAcrossReloads()
    {
        var config = Path.Combine(root, "config");
        // The default data folder inside the config folder, seeded below as the source to move
        // from.
        var previous = Path.Combine(config, "Aetheris");
        var target = Path.Combine(root, "neu");
        var zip = Path.Combine(root, "backup.zip");
        CompanionData.Seed(previous, CompanionData.Ayla, (CompanionData.Ayla, "Ayla"));
        // A foreign file that must survive both the move and the cleanup.
        File.WriteAllText(Path.Combine(previous, "notizen.txt"), "fremd");

        using (var host = OpenSettings(config))
        {
            // The target is typed into the input before the move button is clicked.
            host.Run($"type Neuer Datenordner={target}", "click Daten sicher verschieben", "frame");
            var frame = host.Frame();
            Assert.Contains($"Disabled text: Aktueller Speicherort: {target}", frame);
            Assert.Contains($"Text: Companion-Daten wurden sicher nach '{target}' kopiert und aktiviert.", frame);
            Assert.Contains($"Text: Gesicherte Quelle: {previous}", frame);
            // list.json and companionconfig.json; config.json and notizen.txt are not Ætheris data.
            Assert.Contains("• Ætheris-Dateien: 2", frame);
            Assert.Contains("• Aktiver Speicher: 2 Dateien", frame);
        }
        Assert.True(File.Exists(CompanionData.ProfilePath(target, CompanionData.Ayla)));
        Assert.True(File.Exists(Path.Combine(target, "list.json")));

        // A new host over the same config still reports the previous source, so it was persisted
        // with the configuration.
        using (var host = OpenSettings(config))
        {
            Assert.Contains($"Text: Gesicherte Quelle: {previous}", host.Frame());
            var frame = host.Frame("click Alte Datenquelle bereinigen*");
            Assert.Contains("Modal: Alte Ætheris-Datenquelle bereinigen", frame);
            // The backup option is checked by default when the dialog opens.
            Assert.Contains("Checkbox: [x] Vorher ein ZIP-Backup erstellen", frame);
            host.Run($"type Backup-Datei={zip}", "click Prüfen und bereinigen", "frame");
            frame = host.Frame();
            Assert.DoesNotContain("Modal:", frame);
            Assert.Contains("Disabled text: Keine ausstehende alte Datenquelle registriert.", frame);
        }
        using (var archive = ZipFile.OpenRead(zip))
        {
            Assert.Equal([$"{CompanionData.Ayla}/companionconfig.json", "list.json"],
                archive.Entries.Select(entry => entry.FullName).Order());
        }
        // After cleanup the old folder holds only the files that are not Ætheris data.
        Assert.Equal(["config.json", "notizen.txt"], Directory.GetFileSystemEntries(previous).Select(Path.GetFileName).Order());

        using (var host = OpenSettings(config))
        {
            var frame = host.Frame();
            Assert.Contains($"Disabled text: Aktueller Speicherort: {target}", frame);
            Assert.Contains("Disabled text: Keine ausstehende alte Datenquelle registriert.", frame);
        }
    }

    [Fact]
    public void ReadOnlyStoreRecoversFromTheDalamudFolder()
    {
        var config = Path.Combine(root, "config");
        var dalamudFolder = Path.Combine(config, "Aetheris");
        var broken = Path.Combine(root, "extern");
        CompanionData.Seed(dalamudFolder, CompanionData.Ayla, (CompanionData.Ayla, "Ayla"));
        CompanionData.Seed(broken, CompanionData.Ayla, (CompanionData.Ayla, "Ayla"));
        File.WriteAllText(CompanionData.ProfilePath(broken, CompanionData.Ayla), "{ kaputt");
        // The saved configuration points at the folder with the corrupt profile, so the next host
        // starts on it.
        new DalamudPluginInterface("Aetheris", config, new CallGates())
            .SavePluginConfig(new PluginConfiguration { CompanionDataDirectory = broken });

        using (var host = new TestHost(configDirectory: config))
        {
            // Drawing the selected companion finds its file unreadable.
            host.Run("openmain", "click Charaktere", "frame", "frame", "click Einstellungen", "frame");
            // This button fills the target input with the Dalamud folder, as the next frame shows.
            var frame = host.Frame("click Dalamud-Ordner einsetzen");
            Assert.Contains("konnte nicht sicher geladen werden", frame);
            Assert.Contains("Button: Wiederherstellungsordner verwenden", frame);

            frame = host.Frame();
            Assert.Contains($"Input: Neuer Datenordner = \"{dalamudFolder}\"", frame);
            host.Run("click Wiederherstellungsordner verwenden", "frame");
            frame = host.Frame();
            Assert.Contains($"Disabled text: Aktueller Speicherort: {dalamudFolder}", frame);
            Assert.Contains($"Text: Companion-Daten wurden aus '{dalamudFolder}' wiederhergestellt.", frame);
            Assert.Contains("Button: Daten sicher verschieben", frame);
            // The broken folder is registered as the previous source, so it could be cleaned up
            // later.
            Assert.Contains($"Text: Gesicherte Quelle: {broken}", frame);

            frame = host.Frame("click Charaktere");
            // After recovery Ayla is selected and can be edited again, since the store is
            // writable.
            Assert.EndsWith("(selected)", frame.Split('\n').Single(line => line.Contains("Selectable: Ayla")));
            Assert.Contains("Button: Companion bearbeiten\n", frame);
        }
        // Recovery leaves the corrupt file in the broken folder unchanged.
        Assert.Equal("{ kaputt", File.ReadAllText(CompanionData.ProfilePath(broken, CompanionData.Ayla)));

        // After a reload the recovered folder is still the active location.
        using (var host = OpenSettings(config))
            Assert.Contains($"Disabled text: Aktueller Speicherort: {dalamudFolder}", host.Frame());
    }
}
