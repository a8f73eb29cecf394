/*
 * Exercises the Charaktere tab: creating, selecting, renaming, deactivating and deleting
 * companions, and the checks that block deletion. Trash buttons are addressed by widget IDs built
 * from companion GUIDs, and deletion needs Ctrl and Shift held at the moment of the click, after
 * which a modal asks for confirmation. SeededHost writes two companion profiles into a temporary
 * loader config folder before starting the host, so tests can begin from stored data, damage it,
 * and then check tooltips, status texts and the folders left in the plugin directory.
 */
namespace Aetheris.Tests;

public sealed class CharactersTabTests
{
    private const string EditorTitle = "== Ætheris – Charaktereditor ==";
    /// <summary>
    /// Tooltip of every trash button. When deletion is blocked, the reason follows it after a
    /// literal backslash-n in the frame text; otherwise the tooltip ends at the line break.
    /// </summary>
    private const string KeyHint = "Tooltip: Zum Löschen Strg + Umschalt gedrückt halten und auf den Papierkorb klicken.";
    /// <summary>
    /// Widget IDs of the two seeded companions' trash buttons, used with the hover and click
    /// commands.
    /// </summary>
    private static readonly string AylaTrash = $"delete_{CompanionData.Ayla}";
    private static readonly string BrannTrash = $"delete_{CompanionData.Brann}";

    /// <summary>The line of the frame that starts with the prefix (after the indent).</summary>
    private static string Line(string frame, string prefix)
        => frame.Split('\n').Select(line => line.Trim()).First(line => line.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>A loader config folder whose default data folder holds Ayla (selected, with autoload) and Brann.</summary>
    private static TestHost SeededHost(string config, Action<string>? prepare = null)
    {
        // Profiles go into the Aetheris folder under the config directory, which the host uses as
        // its data folder when started with that config. The second profile is then rewritten with
        // autoload enabled, and prepare runs after all files exist but before the host starts, so
        // it can damage them.
        var data = Path.Combine(config, "Aetheris");
        CompanionData.Seed(data, CompanionData.Brann, (CompanionData.Ayla, "Ayla"), (CompanionData.Brann, "Brann"));
        CompanionData.WriteProfile(data, CompanionData.Ayla,
            $$"""{"schemaVersion":2,"id":"{{CompanionData.Ayla}}","displayName":"Ayla","autoLoadEnabled":true}""");
        prepare?.Invoke(data);
        var host = new TestHost(configDirectory: config);
        // Two frames after switching tabs make sure the tab has been drawn, which is when a broken
        // profile switches the store to read-only.
        host.Run("openmain", "click Charaktere", "frame", "frame");
        return host;
    }

    [Fact]
    public void CreateSelectEditDeactivateAndDeleteCompanions()
    {
        using var host = new TestHost();
        host.Run("openmain", "click Charaktere", "frame");

        // Creating a companion opens the editor with a default name; after two creations, the one
        // created last is the selected one.
        var frame = host.Frame("click Neuen Companion anlegen");
        Assert.Contains(EditorTitle, frame);
        Assert.Contains("Input: Profilname = \"Neuer Companion\"", frame);
        host.Run("type Profilname=Ayla", "click Speichern", "frame", "click Neuen Companion anlegen", "frame");
        host.Run("type Profilname=Brann", "click Speichern", "frame");
        frame = host.Frame();
        Assert.DoesNotContain(EditorTitle, frame);
        Assert.DoesNotContain("(selected)", Line(frame, "Selectable: Ayla"));
        Assert.EndsWith("(selected)", Line(frame, "Selectable: Brann"));

        // Clicking an entry selects it and reports the change; the edit button acts on the
        // selected companion, and a rename updates both the list entry and the header text.
        host.Run("click Ayla", "frame");
        frame = host.Frame("click Companion bearbeiten");
        Assert.EndsWith("(selected)", Line(frame, "Selectable: Ayla"));
        Assert.Contains("Disabled text: Aktiver Companion wurde geändert.", frame);
        host.Run("type Profilname=Ayla Mondlicht", "click Speichern", "frame");
        frame = host.Frame();
        Assert.Contains("Text: Ayla Mondlicht\n", frame);
        Assert.EndsWith("(selected)", Line(frame, "Selectable: Ayla Mondlicht"));

        // Deactivating clears the selection, and the edit button disappears with it.
        host.Run("click Companion deaktivieren", "frame");
        frame = host.Frame();
        Assert.Contains("Disabled text: Aktiver Companion wurde deaktiviert.", frame);
        Assert.DoesNotContain("(selected)", frame);
        Assert.DoesNotContain("Button: Companion bearbeiten", frame);

        // Ctrl and Shift are held only for the trash click and released before confirming in the
        // modal, so the confirmation itself needs no modifiers.
        host.Run("hold ctrl shift");
        frame = host.Frame("click delete_*");
        Assert.Contains("Modal: Ætheris-Companion endgültig löschen", frame);
        Assert.Contains("Text: Möchtest du den Companion \"Ayla Mondlicht\" wirklich endgültig löschen?", frame);
        host.Run("release", "click Ja, endgültig löschen", "frame");
        frame = host.Frame();
        Assert.DoesNotContain("Modal:", frame);
        Assert.Contains("Disabled text: Companion 'Ayla Mondlicht' wurde gelöscht.", frame);
        Assert.DoesNotContain("Selectable: Ayla", frame);
        // Deletion removes the companion's folder, leaving a single folder in the plugin
        // directory.
        Assert.Single(Directory.GetDirectories(host.PluginDirectory));
    }

    [Fact]
    public void DeleteIsBlockedByEditorThenSelectionThenAutoloadAndNeedsCtrlShift()
    {
        var config = TestHost.NewDirectory();
        try
        {
            using var host = SeededHost(config);
            // Block reasons are checked in order: an open editor comes before the selection, and
            // the selection before autoload. Each hover shows only the first reason that applies.
            host.Run("click Ayla", "frame", "click Companion bearbeiten", "frame");

            Assert.Contains(KeyHint + "\\nDerzeit nicht möglich: Schließe zuerst den Charaktereditor, bevor du einen Companion löschst.",
                host.Frame($"hover {AylaTrash}"));
            host.Run("close Ætheris – Charaktereditor", "frame");
            Assert.Contains(KeyHint + "\\nDerzeit nicht möglich: Dieser Companion ist aktuell ausgewählt/aktiv. Deaktiviere ihn zuerst, bevor du ihn löschst.",
                host.Frame($"hover {AylaTrash}"));
            host.Run("click Companion deaktivieren", "frame");
            var frame = host.Frame($"hover {AylaTrash}", $"hover {BrannTrash}");
            Assert.Contains(KeyHint + "\\nDerzeit nicht möglich: Dieser Companion ist für Autoload oder Autostart vorgemerkt. Deaktiviere diese Option zuerst.", frame);
            // The companion that is neither selected nor marked for autoload gets the bare hint,
            // meaning it can be deleted.
            Assert.Contains(KeyHint + "\n", frame);

            // Holding the modifiers does not override a block: the click reports the autoload
            // reason and opens no modal.
            host.Run("hold ctrl shift", $"click {AylaTrash}", "frame");
            frame = host.Frame();
            Assert.Contains("Text: Aktion fehlgeschlagen: Dieser Companion ist für Autoload oder Autostart vorgemerkt.", frame);
            Assert.DoesNotContain("Modal:", frame);

            // With the modifiers released, even an unblocked companion is refused, so both folders
            // remain.
            host.Run("release", $"click {BrannTrash}", "frame");
            frame = host.Frame();
            Assert.Contains("Text: Aktion fehlgeschlagen: Zum Löschen müssen Strg + Umschalt während des Klicks gedrückt gehalten werden.", frame);
            Assert.DoesNotContain("Modal:", frame);
            Assert.Equal(2, Directory.GetDirectories(host.PluginDirectory).Length);
        }
        finally
        {
            Directory.Delete(config, recursive: true);
        }
    }

    [Fact]
    public void ReadOnlyStoreIsTheFirstDeleteBlockReason()
    {
        var config = TestHost.NewDirectory();
        try
        {
            // Brann is selected and unreadable, so drawing the tab switches the store to read-only.
            using var host = SeededHost(config, data => File.WriteAllText(CompanionData.ProfilePath(data, CompanionData.Brann), "{ kaputt"));

            // An unparsable profile makes the store read-only, which disables creation and becomes
            // the first reason for every delete block, naming the broken companion's GUID in D
            // format.
            var frame = host.Frame($"hover {AylaTrash}");
            Assert.Contains("Button: Neuen Companion anlegen (disabled)", frame);
            Assert.Contains(KeyHint + $"\\nDerzeit nicht möglich: Companion {CompanionData.Brann:D} konnte nicht sicher geladen werden", frame);

            host.Run("hold ctrl shift", $"click {AylaTrash}", "frame");
            frame = host.Frame();
            Assert.Contains($"Text: Aktion fehlgeschlagen: Companion {CompanionData.Brann:D} konnte nicht sicher geladen werden", frame);
            Assert.DoesNotContain("Modal:", frame);
            // The broken profile file is left exactly as it was written.
            Assert.Equal("{ kaputt", File.ReadAllText(CompanionData.ProfilePath(host.PluginDirectory, CompanionData.Brann)));
        }
        finally
        {
            Directory.Delete(config, recursive: true);
        }
    }
}
