/*
 * Drives the character editor window through a TestHost and checks the companionconfig.json that
 * it writes. EditorSession creates a new companion from the Charaktere tab, which opens the
 * editor, and reads back the one stored profile, so its lookups expect exactly one profile file
 * under the plugin directory. The tests cover saving versus cancelling, the unsaved-changes
 * prompt, hex colour validation, race and tribe pickers fed from the sample sheets, importing the
 * player's customize bytes or a design file, identity and personality fields and their use in the
 * companion prompt, and equipment and dye selection.
 */
using System.Text.Json;
using NormeFen.Aetheris.Characters;

namespace Aetheris.Tests;

/// <summary>Opens the character editor from the main window and reads what it saved.</summary>
internal static class EditorSession
{
    /// <summary>
    /// Window title as it appears in frame text; its absence from a frame means the editor is
    /// closed.
    /// </summary>
    public const string Title = "== Ætheris – Charaktereditor ==";

    /// <summary>Creates a companion on the "Charaktere" tab, which opens the editor for it.</summary>
    public static string OpenNew(TestHost host)
        => host.Run("openmain", "click Charaktere", "frame", "click Neuen Companion anlegen", "frame");

    /// <summary>
    /// Single throws unless exactly one profile file exists, so these helpers only suit tests that
    /// create a single companion.
    /// </summary>
    public static string ProfileFile(TestHost host)
        => Directory.GetFiles(host.PluginDirectory, "companionconfig.json", SearchOption.AllDirectories).Single();

    /// <summary>
    /// The file is parsed again on every call, so a call after a save sees the new contents.
    /// </summary>
    public static JsonElement Saved(TestHost host)
        => JsonDocument.Parse(File.ReadAllText(ProfileFile(host))).RootElement;
}

public sealed class EditorTests
{
    [Fact]
    public void SaveWritesTheDraftAndCancelLeavesTheStoredProfile()
    {
        using var host = new TestHost();
        Assert.Contains("Input: Profilname = \"Neuer Companion\"", EditorSession.OpenNew(host));

        // Saving closes the editor and writes the display name; reopening, typing and then
        // cancelling leaves the stored name unchanged.
        host.Run("type Profilname=Ayla", "click Speichern", "frame");
        Assert.DoesNotContain(EditorSession.Title, host.Frame());
        Assert.Equal("Ayla", EditorSession.Saved(host).GetProperty("displayName").GetString());

        Assert.Contains("Input: Profilname = \"Ayla\"", host.Frame("click Companion bearbeiten"));
        host.Run("type Profilname=Bex", "frame", "click Abbrechen", "frame");
        Assert.DoesNotContain(EditorSession.Title, host.Frame());
        Assert.Equal("Ayla", EditorSession.Saved(host).GetProperty("displayName").GetString());
    }

    [Fact]
    public void ClosingWithUnsavedChangesPromptsAndAnUnchangedProfileClosesAtOnce()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        // The new profile is first saved unchanged, so reopening it and closing without edits
        // closes the editor without any prompt.
        host.Run("click Speichern", "frame", "click Companion bearbeiten", "frame", "close Ætheris – Charaktereditor");
        Assert.DoesNotContain(EditorSession.Title, host.Frame());

        // A typed name makes the draft differ from the stored profile: closing then shows the
        // prompt, and continuing keeps the typed value in the form.
        host.Run("click Companion bearbeiten", "type Profilname=Bex", "frame", "close Ætheris – Charaktereditor");
        Assert.Contains("Text: Es gibt ungespeicherte Änderungen.", host.Frame());
        host.Run("click Weiter bearbeiten", "frame");
        Assert.Contains("Input: Profilname = \"Bex\"", host.Frame());

        // Discarding closes the editor and keeps the first saved name, since the draft was never
        // saved.
        host.Run("close Ætheris – Charaktereditor", "frame", "click Entwurf verwerfen", "frame");
        Assert.DoesNotContain(EditorSession.Title, host.Frame());
        Assert.Equal("Neuer Companion", EditorSession.Saved(host).GetProperty("displayName").GetString());
    }

    [Fact]
    public void AnInvalidHexColourBlocksSavingAndTheStoredProfileStaysUnchanged()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        // Import followed by save gives a stored profile with customize values, and its file text
        // is captured before any invalid edit.
        host.Run("click Spieler-Erscheinung einmalig importieren", "frame", "click Speichern", "frame",
            "click Companion bearbeiten", "frame", "click Anpassungen", "frame");
        var stored = File.ReadAllText(EditorSession.ProfileFile(host));

        // The bad hex is reported inline under the German field name, while the later save refusal
        // names the HairColor key instead.
        var typed = host.Run("slide Körpergröße=80", "type Haarfarbe – Hex=zz12", "frame");
        Assert.Contains("Text: Ungültiger Hex-Farbcode für Haarfarbe. Erwartet wird #RRGGBB.", typed);
        host.Run("click Speichern", "frame");
        var after = host.Frame();

        Assert.Contains("Text: Der Hex-Farbcode für HairColor ist ungültig. Bitte #RRGGBB eingeben oder das Feld leeren.", after);
        // The refused save keeps the whole draft, including the slider change made together with
        // the bad colour, and the file stays byte-identical.
        Assert.Contains("Slider: Körpergröße [##customize_Height] = 80", after);
        Assert.Equal(stored, File.ReadAllText(EditorSession.ProfileFile(host)));
    }

    [Fact]
    public void RaceTribeGenderAndBodyTypeAreChosenFromTheGameData()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        // The tribes offered depend on the chosen race, so for Miqo'te the Hyuran tribe Wiesländer
        // is not listed.
        host.Run("click Basis-Rasse", "frame", "click Miqo'te", "frame");
        var tribes = host.Frame("click Volksstamm");
        Assert.Contains("Selectable: Mondhüter", tribes);
        Assert.DoesNotContain("Selectable: Wiesländer", tribes);

        host.Run("click Sonnensucher", "frame", "click Geschlecht", "frame", "click Weiblich", "frame",
            "click Körpermodell", "frame", "click Älter", "frame", "click Speichern", "frame");
        var appearance = EditorSession.Saved(host).GetProperty("appearance");
        // IDs are saved as strings, in the order race, tribe, gender, body type.
        Assert.Equal(["4", "7", "1", "3"], new[] { "raceId", "tribeId", "genderId", "bodyTypeId" }.Select(key => appearance.GetProperty(key).GetString()));

        // A race whose tribes do not include the chosen one clears tribe, gender and body type.
        host.Run("click Companion bearbeiten", "frame", "click Basis-Rasse", "frame", "click Elezen", "frame");
        var changed = host.Frame();
        Assert.Contains("Combo: Basis-Rasse = Elezen\n", changed);
        Assert.Contains("Combo: Volksstamm = \n", changed);
        Assert.Contains("Combo: Körpermodell = \n", changed);
    }

    [Fact]
    public void ThePlayersAppearanceIsImportedFromItsCustomizeBytes()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        // The first import fills the appearance; the hair colour override, body item and facewear
        // are then chosen by hand before importing again.
        host.Run("click Spieler-Erscheinung einmalig importieren", "frame", "click Anpassungen", "frame",
            "type Haarfarbe – Hex=a1b2c3", "frame");
        host.Run("click Ausrüstung", "frame", "type equipment_search_Body=baum", "type facewear_search=brille", "frame",
            "click Baumwollwams  (#3271)", "click Sonnenbrille  (#3)", "frame", "click Charakter", "frame");
        // The second import replaces race and customize values, but as the saved file shows, it
        // keeps the body item, facewear and hair colour override chosen before it.
        host.Run("click Spieler-Erscheinung einmalig importieren", "frame");
        var frame = host.Frame();
        Assert.Contains("Text: Spieler-Erscheinung wurde als unabhängige Momentaufnahme übernommen.", frame);
        Assert.Contains("Combo: Basis-Rasse = Hyuran\n  Combo: Volksstamm = Wiesländer\n  Combo: Geschlecht = Männlich\n  Combo: Körpermodell = Erwachsen", frame);
        // The sample player's customize bytes yield 32 stored values.
        Assert.Contains("Gespeicherte Anpassungswerte: 32", frame);

        host.Run("click Speichern", "frame");
        var saved = EditorSession.Saved(host);
        var options = saved.GetProperty("appearance").GetProperty("customizationOptions");
        // Sample bytes: eye shape 130 = shape 2 with the small-iris flag, mouth 129 = mouth 1 with lipstick,
        // facial features 5 = features 1 and 3.
        Assert.Equal([50, 2, 1, 1, 1, 1, 0], new[] { "Height", "EyeShape", "SmallIris", "Mouth", "Lipstick", "FacialFeature3", "FacialFeature2" }
            .Select(key => options.GetProperty(key).GetInt32()));
        // The template source records that the appearance came from a player snapshot.
        Assert.Equal("PlayerCharacterSnapshot", saved.GetProperty("templateSource").GetProperty("sourceKind").GetString());
        Assert.Equal(3271u, saved.GetProperty("appearance").GetProperty("equipmentSlots").GetProperty("Body").GetProperty("itemId").GetUInt32());
        Assert.Equal(3u, saved.GetProperty("appearance").GetProperty("facewearId").GetUInt32());
        Assert.Equal("#A1B2C3", saved.GetProperty("appearance").GetProperty("customColorOverridesHex").GetProperty("HairColor").GetString());
    }

    [Fact]
    public void ImportingThePlayersAppearanceReportsShortCustomizeDataAndAMissingPlayer()
    {
        var directory = TestHost.NewDirectory();
        try
        {
            var game = Path.Combine(directory, "game.json");
            // With only four customize bytes, the import fails with a read error and takes nothing
            // over, leaving race empty and no stored values.
            File.WriteAllText(game, """{"loggedIn": true, "localPlayer": {"objectIndex": 201, "customize": [1, 0, 1, 50]}}""");
            using var host = new TestHost(game);
            EditorSession.OpenNew(host);

            host.Run("click Spieler-Erscheinung einmalig importieren", "frame");
            var frame = host.Frame();
            Assert.Contains("Text: Die Spieler-Erscheinung konnte nicht gelesen werden: ", frame);
            Assert.Contains("Combo: Basis-Rasse = \n", frame);
            Assert.Contains("Gespeicherte Anpassungswerte: 0", frame);

            // After logging out, the import is refused with a message asking the user to log in
            // first.
            host.Run("logout 0 0", "click Spieler-Erscheinung einmalig importieren", "frame");
            Assert.Contains("Text: Es ist aktuell kein lokaler Spielercharakter verfügbar. Bitte zuerst in einen Charakter einloggen.", host.Frame());
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void AGlamourerDesignIsFoundSearchedPickedAndLoaded()
    {
        var designs = TestHost.NewDirectory();
        try
        {
            Directory.CreateDirectory(Path.Combine(designs, "Sub"));
            // Three design files: a.json at FileVersion 1 with Wetness marked not to apply, b.json
            // at version 2 in a subfolder, and c.json at version 9.
            File.WriteAllText(Path.Combine(designs, "a.json"), """
                {"FileVersion": 1, "Name": "Waldläuferin",
                 "Customize": {"Race": {"Value": 4}, "Clan": {"Value": 7}, "Gender": {"Value": 1}, "Hairstyle": {"Value": 2}, "Wetness": {"Value": false, "Apply": false}},
                 "Equipment": {"Body": {"ItemId": 3272, "Stain": 6, "Stain2": 24}}, "Bonus": {"Glasses": {"BonusId": 2}}}
                """);
            File.WriteAllText(Path.Combine(designs, "Sub", "b.json"), """{"FileVersion": 2, "Name": "Schmiedin", "Customize": {}, "Equipment": {}}""");
            File.WriteAllText(Path.Combine(designs, "c.json"), """{"FileVersion": 9, "Name": "Zukunft", "Customize": {}, "Equipment": {}}""");
            using var host = new TestHost();
            EditorSession.OpenNew(host);

            host.Run($"type Designordner={designs}", "click Designs suchen", "frame");
            var listed = host.Frame("click Glamourer-Vorlage");
            // The search walks subfolders and skips the version 9 file, so two designs are listed.
            Assert.Contains("Disabled text: 2 Glamourer-Design(s) gefunden.", listed);
            Assert.Contains("Selectable: Schmiedin", listed);
            Assert.DoesNotContain("Zukunft", listed);
            // The filter narrows the list by name without regard to case.
            var found = host.Frame("type Vorlage suchen=wald");
            Assert.Contains("Selectable: Waldläuferin", found);
            Assert.DoesNotContain("Selectable: Schmiedin", found);

            host.Run("click Waldläuferin", "frame", "click Ausgewähltes Glamourer-Design laden", "frame");
            var loaded = host.Frame();
            // The counts follow from a.json: four customize values with Wetness left out, one
            // equipment slot, and the Glasses bonus as one facewear entry. Race 4, clan 7 and
            // gender 1 show as the same combo labels the sheets give those IDs.
            Assert.Contains("Text: Glamourer-Design 'Waldläuferin' importiert: 4 Anpassungswerte, 1 Ausrüstungsplätze und 1 Bonus-/Facewear-Einträge.", loaded);
            Assert.Contains("Combo: Basis-Rasse = Miqo'te\n  Combo: Volksstamm = Sonnensucher\n  Combo: Geschlecht = Weiblich", loaded);

            host.Run("click Speichern", "frame");
            var saved = EditorSession.Saved(host);
            var body = saved.GetProperty("appearance").GetProperty("equipmentSlots").GetProperty("Body");
            // The design's ItemId, Stain and Stain2 become the Body slot's item and its primary
            // and secondary stains, and the Glasses BonusId becomes facewearId.
            Assert.Equal([3272u, 6u, 24u], new[] { "itemId", "primaryStainId", "secondaryStainId" }.Select(key => body.GetProperty(key).GetUInt32()));
            Assert.Equal(2u, saved.GetProperty("appearance").GetProperty("facewearId").GetUInt32());
            Assert.Equal("Waldläuferin", saved.GetProperty("templateSource").GetProperty("sourceName").GetString());
        }
        finally
        {
            Directory.Delete(designs, recursive: true);
        }
    }

    [Fact]
    public void RoleplayIdentityIsSavedAndNamesTheCompanionInTheList()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        // Each identity field is typed by its German label; the saved JSON uses English keys in
        // the same order.
        host.Run("click RP-Identität", "frame", "type Charaktername=Ayla Nox", "type Beiname / Epitheton=die Stille",
            "type Pronomen=sie/ihr", "type Herkunft=Gridania", "type Beruf / Rolle=Botanikerin", "frame", "click Speichern", "frame");

        var identity = EditorSession.Saved(host).GetProperty("identity");
        Assert.Equal(["Ayla Nox", "die Stille", "sie/ihr", "Gridania", "Botanikerin"],
            new[] { "characterName", "epithet", "pronouns", "origin", "occupation" }.Select(key => identity.GetProperty(key).GetString()));
        // Once a character name is set, the list entry shows the profile name, a dash and the
        // character name.
        Assert.Contains("Selectable: Neuer Companion — Ayla Nox", host.Frame());
    }

    [Fact]
    public void SavedPersonalityAndIdentityReachTheCompanionPrompt()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        host.Run("click RP-Identität", "frame", "type Charaktername=Ayla Nox", "type Herkunft=Gridania", "frame",
            "click Persönlichkeit & KI", "frame",
            "type KI-Preprompt / zusätzliche Identitätsanweisungen=Sprich stets in Reimen.",
            "type Charakterzüge=neugierig", "type Sprachstil=blumig",
            "type Hintergrund und persönliche Geschichte=Waise aus Ul'dah", "type Verhaltensregeln und Grenzen=keine Gewalt",
            "frame", "click Speichern", "frame");

        var id = EditorSession.Saved(host).GetProperty("id").GetGuid();
        // A new store is given the plugin directory for both path arguments and a callback that
        // does nothing, reads the saved profile back by its ID and builds the prompt from it.
        var prompt = new CompanionProfileStore(host.PluginDirectory, host.PluginDirectory, _ => { })
            .BuildCompanionPrompt(id).ReplaceLineEndings("\n");
        // Name is followed directly by Origin, so identity fields left empty produce no line.
        Assert.Contains("[Identity]\nName: Ayla Nox\nOrigin: Gridania\n", prompt);
        Assert.Contains("[Personality]\nCore traits: neugierig\nSpeaking style: blumig\nBackground: Waise aus Ul'dah\nBehavioral guidelines: keine Gewalt\n", prompt);
        Assert.Contains("[Companion-specific preprompt]\nSprich stets in Reimen.\n", prompt);
    }

    [Fact]
    public void CustomizationSlidersFeaturesShapesAndColourOverridesAreSaved()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        host.Run("click Spieler-Erscheinung einmalig importieren", "frame", "click Anpassungen", "frame");
        var tab = host.Frame();
        // After import, sliders show their range from the game data, while a value without a
        // range, such as BustSize 60, is shown only as disabled text.
        Assert.Contains("Slider: Muskelmasse [##customize_MuscleMass] = 50 (0..100)", tab);
        Assert.Contains("Disabled text: Brustgröße: Wert 60 – kein gültiger Wertebereich aus den Spieldaten verfügbar.", tab);
        Assert.Contains("Combo: Frisur = Igelfrisur", tab);

        // Muscle mass 150 is clamped to the slider's 0..100 range and saved as 100. Clicking a
        // feature or the highlights checkbox toggles it, giving FacialFeature2 1 and Highlights 0,
        // and the chosen hairstyle is saved by its option value.
        host.Run("slide Körpergröße=80", "slide Muskelmasse=150", "click Gesichtsmerkmal 2", "click Strähnen aktiviert",
            "click Frisur", "frame", "click Zopf", "type Hautfarbe – Hex=a1b2c3", "frame", "click Speichern", "frame");

        var appearance = EditorSession.Saved(host).GetProperty("appearance");
        var options = appearance.GetProperty("customizationOptions");
        Assert.Equal([80, 100, 1, 0, 3, 4], new[] { "Height", "MuscleMass", "FacialFeature2", "Highlights", "Hairstyle", "SkinColor" }
            .Select(key => options.GetProperty(key).GetInt32()));
        // Lower-case input is saved upper-cased with a leading #, and the SkinColor option keeps
        // its own value of 4 alongside the override.
        Assert.Equal("#A1B2C3", appearance.GetProperty("customColorOverridesHex").GetProperty("SkinColor").GetString());
    }

    [Fact]
    public void EquipmentIsSearchedPerSlotPickedDyedAndRemoved()
    {
        using var host = new TestHost();
        EditorSession.OpenNew(host);
        host.Run("click Ausrüstung", "frame");
        // Each slot and the facewear picker have their own search box, and the Body search only
        // lists items of that slot.
        var results = host.Frame("type equipment_search_Body=baum", "type equipment_search_Ring 2=ring", "type facewear_search=brille");
        Assert.Contains("Selectable: Baumwollwams  (#3271)", results);
        Assert.DoesNotContain("Baumwollhose", results);

        // The secondary stain picker is opened by widget ID and filtered by name; a notice also
        // appears that one of the picked items cannot be dyed.
        host.Run("click Baumwollwams  (#3271)", "click Silberring  (#4744)", "click Sonnenbrille  (#3)", "frame",
            "click stain_picker_Body_secondary_open", "frame", "type stain_picker_Body_secondary_search=blau", "frame");
        var dyes = host.Frame();
        Assert.Contains("Selectable: Königsblau  (#29)", dyes);
        Assert.DoesNotContain("Selectable: Blutrot", dyes);
        Assert.Contains("Dieses Ausrüstungsteil unterstützt laut Spieldaten keine Färbung.", dyes);

        host.Run("click Königsblau  (#29)", "frame", "click stain_picker_Body_primary_open", "frame", "click Rußschwarz  (#3)", "frame",
            "click equipment_clear_Ring 2", "frame", "click Speichern", "frame");
        var appearance = EditorSession.Saved(host).GetProperty("appearance");
        var body = appearance.GetProperty("equipmentSlots").GetProperty("Body");
        // Stains are stored per slot as picked: Rußschwarz #3 as primary, Königsblau #29 as
        // secondary.
        Assert.Equal([3271u, 3u, 29u], new[] { "itemId", "primaryStainId", "secondaryStainId" }.Select(key => body.GetProperty(key).GetUInt32()));
        // Clearing Ring 2 removes that slot from equipmentSlots instead of storing an empty item.
        Assert.False(appearance.GetProperty("equipmentSlots").TryGetProperty("Ring 2", out _));
        Assert.Equal(3u, appearance.GetProperty("facewearId").GetUInt32());
    }
}
