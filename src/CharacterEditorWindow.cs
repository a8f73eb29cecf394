/*
 * Draws an ImGui editor for one companion profile, working on a draft copy that reaches the
 * profile store only when saved. OpenFor loads the draft and resets the per-edit caches. Draw then
 * shows one of three views: a discard prompt, an empty-state message, or a two-column layout with
 * six tabs on the left and a read-only summary on the right. Tab methods write into the draft
 * through callbacks and flag it as changed. Catalogs, a one-off player snapshot, Glamourer design
 * files and Penumbra collections supply the appearance data. SaveDraft pushes the draft through
 * UpdateProfile, and DiscardDraft drops it.
 */
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using NormeFen.Aetheris.Characters;
using System.Numerics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NormeFen.Aetheris;

internal sealed class CharacterEditorWindow : Window
{
    /// <summary>
    /// Source of the profile being edited and target of UpdateProfile and DeleteProfile. The editor
    /// never writes to it while drawing, only on save or discard.
    /// </summary>
    private readonly CompanionProfileStore profileStore;
    private readonly PlayerAppearanceSnapshotImporter appearanceSnapshotImporter;
    /// <summary>
    /// Supplies race, tribe, gender, body type and customization options. A non-blank ErrorMessage
    /// switches the appearance selectors to raw ID text fields.
    /// </summary>
    private readonly CharacterDataCatalog characterDataCatalog;
    /// <summary>
    /// Supplies item, facewear and stain lookups. A non-blank ErrorMessage hides every search
    /// result list but keeps stored IDs visible.
    /// </summary>
    private readonly EquipmentDataCatalog equipmentDataCatalog;
    private readonly PenumbraIntegration penumbraIntegration;
    private readonly GlamourerDesignImporter glamourerDesignImporter;
    /// <summary>
    /// Folder typed by the user. Edits take effect only when RefreshGlamourerDesignList runs, from
    /// OpenFor or the search button.
    /// </summary>
    private string glamourerDesignDirectory;
    /// <summary>
    /// Full path of the chosen design file, or empty for none. RefreshGlamourerDesignList clears it
    /// whenever the freshly scanned list does not contain it.
    /// </summary>
    private string glamourerDesignPath;
    private string glamourerDesignSearch;
    private string glamourerDesignListMessage;
    /// <summary>
    /// Result of the last folder scan. It feeds the design combo, its selected label and the name
    /// recorded when a design is imported.
    /// </summary>
    private IReadOnlyList<GlamourerDesignFile> glamourerDesignFiles;
    /// <summary>
    /// Working copy created by CreateDraft. It is null when nothing is being edited. Draw returns
    /// before any tab or preview method runs while it is null, which is why those methods use
    /// draft! freely.
    /// </summary>
    private CompanionProfile? draft;
    /// <summary>
    /// Id passed to UpdateProfile and DeleteProfile. It is kept separately from the draft so that
    /// save and discard target the stored entry the draft came from.
    /// </summary>
    private Guid editingProfileId;
    private string errorMessage;
    /// <summary>
    /// Set by every edit. It drives the header text and, together with isNewProfile, whether
    /// closing asks for confirmation.
    /// </summary>
    private bool hasChanges;
    /// <summary>
    /// Marks a profile created just before editing. Discarding such a draft deletes the stored
    /// entry, and closing it always asks for confirmation, even without edits.
    /// </summary>
    private bool isNewProfile;
    /// <summary>
    /// While true, Draw renders only the discard prompt and none of the editor.
    /// </summary>
    private bool showCloseConfirmation;
    /// <summary>
    /// Raw hex text per customization key, including text that is not yet valid. It lets the field
    /// keep showing what was typed and lets SaveDraft refuse invalid leftovers.
    /// </summary>
    private readonly Dictionary<string, string> colorInputDrafts;
    /// <summary>
    /// Search text keyed by equipment slot name, plus the extra key "Facewear". That key cannot
    /// collide with any entry of EquipmentSlots.
    /// </summary>
    private readonly Dictionary<string, string> equipmentSearchDrafts;
    /// <summary>
    /// Stain popup search text keyed as slot plus ":primary" or ":secondary", so each dye slot
    /// keeps its own query.
    /// </summary>
    private readonly Dictionary<string, string> stainSearchDrafts;

    public CharacterEditorWindow(CompanionProfileStore profileStore, PlayerAppearanceSnapshotImporter appearanceSnapshotImporter, CharacterDataCatalog characterDataCatalog, EquipmentDataCatalog equipmentDataCatalog, PenumbraIntegration penumbraIntegration)
        : base("Ætheris – Charaktereditor")
    {
        // The Glamourer importer is built here rather than injected. No design list is scanned
        // until OpenFor or the search button runs.
        glamourerDesignImporter = new GlamourerDesignImporter();
        glamourerDesignDirectory = GlamourerDesignImporter.GetDefaultDesignDirectory();
        glamourerDesignPath = string.Empty;
        glamourerDesignSearch = string.Empty;
        glamourerDesignListMessage = "Designliste noch nicht geladen.";
        glamourerDesignFiles = Array.Empty<GlamourerDesignFile>();
        errorMessage = string.Empty;
        colorInputDrafts = new Dictionary<string, string>(StringComparer.Ordinal);
        equipmentSearchDrafts = new Dictionary<string, string>(StringComparer.Ordinal);
        stainSearchDrafts = new Dictionary<string, string>(StringComparer.Ordinal);
        // Fields with defaults are filled first. A null dependency throws ArgumentNullException
        // before the window becomes usable.
        this.profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
        this.appearanceSnapshotImporter = appearanceSnapshotImporter ?? throw new ArgumentNullException(nameof(appearanceSnapshotImporter));
        this.characterDataCatalog = characterDataCatalog ?? throw new ArgumentNullException(nameof(characterDataCatalog));
        this.equipmentDataCatalog = equipmentDataCatalog ?? throw new ArgumentNullException(nameof(equipmentDataCatalog));
        this.penumbraIntegration = penumbraIntegration ?? throw new ArgumentNullException(nameof(penumbraIntegration));
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(1080, 620),
            MaximumSize = new Vector2(1600, 1200)
        };
        // The window starts hidden and is shown only through OpenFor.
        IsOpen = false;
    }

    /// <summary>
    /// Loads a fresh draft for the given profile and resets every per-edit cache, so search text
    /// and hex input from an earlier session do not leak into this one.
    /// </summary>
    public void OpenFor(Guid profileId, bool isNewProfile = false)
    {
        var profile = profileStore.FindProfile(profileId);
        // For a vanished profile the window opens with an error message, and the current draft is
        // left as it was.
        if (profile == null)
        {
            errorMessage = "Das ausgewählte Profil existiert nicht mehr.";
            IsOpen = true;
            return;
        }

        editingProfileId = profile.Id;
        this.isNewProfile = isNewProfile;
        draft = profile.CreateDraft();
        // The design previously used as a template is preselected. The refresh below clears it
        // again if that file is no longer found in the folder.
        glamourerDesignPath = draft.TemplateSource?.SourcePath ?? string.Empty;
        hasChanges = false;
        colorInputDrafts.Clear();
        equipmentSearchDrafts.Clear();
        stainSearchDrafts.Clear();
        errorMessage = string.Empty;
        RefreshGlamourerDesignList();
        IsOpen = true;
    }

    /// <summary>
    /// Runs when the window is being closed. With pending edits, or a brand-new profile, it reopens
    /// the window so Draw shows the discard prompt instead of silently losing the draft.
    /// </summary>
    public override void OnClose()
    {
        // Save and discard clear the draft before they set IsOpen to false, so their own close
        // ends here without a prompt.
        if (draft is null)
            return;

        if (hasChanges || isNewProfile)
        {
            showCloseConfirmation = true;
            IsOpen = true;
        }
    }

    /// <summary>
    /// Renders one of three states, checked in order: the close prompt, the no-draft message, and
    /// the editor itself. The confirmation is checked first so that it hides the editor completely.
    /// </summary>
    public override void Draw()
    {
        if (showCloseConfirmation)
        {
            ImGui.TextUnformatted("Es gibt ungespeicherte Änderungen.");
            ImGui.TextWrapped("Möchtest du den Entwurf wirklich verwerfen? Das gespeicherte Profil bleibt unverändert.");

            // Discarding here also deletes the stored entry when the profile is new; see
            // DiscardDraft.
            if (ImGui.Button("Entwurf verwerfen"))
                DiscardDraft();

            ImGui.SameLine();
            if (ImGui.Button("Weiter bearbeiten"))
                showCloseConfirmation = false;

            return;
        }

        if (draft is null)
        {
            // An error from OpenFor takes the place of the default empty-state text.
            ImGui.TextWrapped(string.IsNullOrEmpty(errorMessage) ? "Kein Charakterprofil zum Bearbeiten ausgewählt." : errorMessage);
            if (ImGui.Button("Schließen"))
                IsOpen = false;

            return;
        }

        ImGui.TextDisabled(hasChanges ? "Nicht gespeicherter Entwurf" : "Alle Änderungen gespeichert");
        ImGui.Separator();

        // Two bordered columns: the left column is fixed at 560 pixels for the tabs, and the
        // preview takes the rest. Columns(1) afterwards returns to single-column layout for the
        // footer.
        ImGui.Columns(2, "CharacterEditorColumns", true);
        ImGui.SetColumnWidth(0, 560);
        DrawEditorTabs();
        ImGui.NextColumn();
        DrawPreview();
        ImGui.Columns(1);

        ImGui.Separator();

        // The footer shows failures and also informational messages, because the importers report
        // success through errorMessage too.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            ImGui.TextWrapped(errorMessage);
            ImGui.Spacing();
        }

        if (ImGui.Button("Speichern", new Vector2(120, 0)))
            SaveDraft();

        ImGui.SameLine();
        if (ImGui.Button("Abbrechen", new Vector2(120, 0)))
            DiscardDraft();

        ImGui.SameLine();
        ImGui.TextDisabled("Der Entwurf verändert das gespeicherte Profil erst nach dem Speichern.");
    }

    private void DrawEditorTabs()
    {
        // EndTabBar may only be called when BeginTabBar returned true, hence the early return.
        // Each EndTabItem is likewise called only inside its own successful BeginTabItem.
        if (!ImGui.BeginTabBar("CharacterEditorSections"))
            return;

        if (ImGui.BeginTabItem("Charakter"))
        {
            DrawCharacterSection();
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("RP-Identität"))
        {
            DrawRoleplaySection();
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("Persönlichkeit & KI"))
        {
            DrawPersonalitySection();
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("Anpassungen"))
        {
            DrawCustomizationSection();
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("Ausrüstung"))
        {
            DrawEquipmentSection();
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("Penumbra"))
        {
            DrawPenumbraSection();
            ImGui.EndTabItem();
        }

        ImGui.EndTabBar();
    }

    /// <summary>
    /// Profile name, the two appearance imports, and the race, tribe, gender and body type
    /// selectors.
    /// </summary>
    private void DrawCharacterSection()
    {
        ImGui.Spacing();
        ImGui.TextUnformatted("Profil");

        DrawTextField("Profilname", draft!.DisplayName, value => draft.DisplayName = value, 64);

        ImGui.Separator();
        ImGui.TextUnformatted("Spieler-Erscheinung übernehmen");
        ImGui.TextWrapped("Du kannst die aktuell geladene Spieler-Erscheinung einmalig als unabhängige Vorlage kopieren. Ætheris speichert dabei nur die aus Dalamud gelesenen Charakteranpassungen – es entsteht keine Live-Verknüpfung.");
        if (ImGui.Button("Spieler-Erscheinung einmalig importieren"))
            ImportPlayerAppearanceSnapshot();
        ImGui.TextDisabled("Ausrüstung, RP-Identität und Penumbra-Zuordnung werden dabei nicht verändert.");

        ImGui.Separator();
        ImGui.TextUnformatted("Glamourer-Design importieren");
        ImGui.TextWrapped("Ætheris durchsucht den lokalen Glamourer-Designordner. Wähle eine Vorlage über die Suchliste aus und importiere sie in den aktuellen Entwurf. Glamourer selbst wird nicht verändert.");
        ImGui.SetNextItemWidth(-1);
        // Only the text is edited here; the folder is not scanned until the button beside it is
        // pressed.
        ImGui.InputText("Designordner##glamourer_directory", ref glamourerDesignDirectory, 512);
        ImGui.SameLine();
        if (ImGui.Button("Designs suchen##glamourer_refresh"))
            RefreshGlamourerDesignList();

        ImGui.TextDisabled(glamourerDesignListMessage);
        // The combo label falls back in this order: the name from the scanned list, the template's
        // recorded source name, a prompt when no path is set, and finally the bare file name of
        // the path.
        var selectedDesign = glamourerDesignFiles.FirstOrDefault(file =>
            string.Equals(file.FullPath, glamourerDesignPath, StringComparison.OrdinalIgnoreCase))?.Name
            ?? draft.TemplateSource?.SourceName
            ?? (string.IsNullOrWhiteSpace(glamourerDesignPath) ? "Design auswählen" : Path.GetFileNameWithoutExtension(glamourerDesignPath));

        ImGui.SetNextItemWidth(390);
        if (ImGui.BeginCombo("Glamourer-Vorlage", selectedDesign))
        {
            ImGui.SetNextItemWidth(360);
            ImGui.InputText("Vorlage suchen##glamourer_search", ref glamourerDesignSearch, 128);
            ImGui.Separator();

            // Matches the query against the display name (culture-aware, case-insensitive) and
            // against the identifier and file name (ordinal, case-insensitive). The list is capped
            // at 100 entries to keep the popup short.
            var filteredDesigns = glamourerDesignFiles
                .Where(file => string.IsNullOrWhiteSpace(glamourerDesignSearch)
                    || file.Name.Contains(glamourerDesignSearch, StringComparison.CurrentCultureIgnoreCase)
                    || file.Identifier.Contains(glamourerDesignSearch, StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileNameWithoutExtension(file.FullPath).Contains(glamourerDesignSearch, StringComparison.OrdinalIgnoreCase))
                .Take(100)
                .ToArray();

            if (filteredDesigns.Length == 0)
                ImGui.TextDisabled("Keine passenden Designs gefunden.");

            foreach (var design in filteredDesigns)
            {
                var isSelected = string.Equals(design.FullPath, glamourerDesignPath, StringComparison.OrdinalIgnoreCase);
                // The full path goes into the hidden ID part so that designs with the same display
                // name remain separate selectable items.
                if (ImGui.Selectable($"{design.Name}##glamourer_design_{design.FullPath}", isSelected))
                {
                    glamourerDesignPath = design.FullPath;
                    // Choosing a design clears the query so the whole list shows the next time the
                    // combo opens.
                    glamourerDesignSearch = string.Empty;
                }

                if (isSelected)
                    ImGui.SetItemDefaultFocus();
            }

            ImGui.EndCombo();
        }

        // Loading is disabled until a design path is selected.
        ImGui.BeginDisabled(string.IsNullOrWhiteSpace(glamourerDesignPath));
        if (ImGui.Button("Ausgewähltes Glamourer-Design laden"))
            ImportGlamourerDesign();
        ImGui.EndDisabled();

        ImGui.Separator();
        ImGui.TextUnformatted("Technische Charakterdaten");
        ImGui.TextWrapped("Diese Werte sind direkt bearbeitbar. Rasse, Volksstamm und Geschlecht verwenden Auswahlmöglichkeiten aus den lokalen FFXIV-Spieldaten.");
        DrawAppearanceSelectors();
        ImGui.Spacing();
        ImGui.TextDisabled($"Gespeicherte Anpassungswerte: {draft.Appearance.CustomizationOptions.Count}");
        ImGui.TextDisabled($"Erhaltene historische Bezeichnungen: {draft.Appearance.LegacyImportedLabels.Count}");
        ImGui.TextDisabled("Gesicht, Frisur, Farben und Körpermerkmale kannst du im Reiter Anpassungen bearbeiten.");
    }

    /// <summary>
    /// RP fields are plain text written straight into draft.Identity. Each length limit is the
    /// ImGui buffer size passed to DrawTextField.
    /// </summary>
    private void DrawRoleplaySection()
    {
        ImGui.Spacing();
        ImGui.TextUnformatted("RP-Identität");
        DrawTextField("Charaktername", draft!.Identity.CharacterName, value => draft.Identity.CharacterName = value, 64);
        DrawTextField("Beiname / Epitheton", draft.Identity.Epithet, value => draft.Identity.Epithet = value, 64);
        DrawTextField("Pronomen", draft.Identity.Pronouns, value => draft.Identity.Pronouns = value, 32);
        DrawTextField("Herkunft", draft.Identity.Origin, value => draft.Identity.Origin = value, 128);
        DrawTextField("Beruf / Rolle", draft.Identity.Occupation, value => draft.Identity.Occupation = value, 96);
        ImGui.Separator();
        ImGui.TextWrapped("Diese Angaben gehören ausschließlich zur frei gestaltbaren RP-Identität. Sie verändern keine technischen FFXIV-Charakterdaten.");
    }

    /// <summary>
    /// Cascading selectors: each level's options depend on the levels above it, and a change higher
    /// up clears lower values that no longer fit.
    /// </summary>
    private void DrawAppearanceSelectors()
    {
        var appearance = draft!.Appearance;
        // Without catalog data, the four IDs are edited as raw text, so stored values survive and
        // can still be changed.
        if (!string.IsNullOrWhiteSpace(characterDataCatalog.ErrorMessage))
        {
            ImGui.TextWrapped(characterDataCatalog.ErrorMessage);
            ImGui.TextDisabled("Die Lumina-Auswahl ist nicht verfügbar. Die gespeicherten IDs bleiben erhalten und können hier weiterhin manuell angepasst werden.");
            DrawTextField("Basis-Rasse-ID", appearance.RaceId, value => { appearance.RaceId = value; MarkChanged(); }, 16);
            DrawTextField("Volksstamm-ID", appearance.TribeId, value => { appearance.TribeId = value; MarkChanged(); }, 16);
            DrawTextField("Geschlechts-ID", appearance.GenderId, value => { appearance.GenderId = value; MarkChanged(); }, 16);
            DrawTextField("Körpermodell-ID", appearance.BodyTypeId, value => { appearance.BodyTypeId = value; MarkChanged(); }, 16);
            return;
        }

        DrawOptionCombo("Basis-Rasse", characterDataCatalog.GetRaceLabel(appearance.RaceId), characterDataCatalog.Races, appearance.RaceId, selectedRaceId =>
        {
            appearance.RaceId = selectedRaceId;
            // Keeps the tribe only if the new race still offers it. Example: the tribe id is "2"
            // and the newly chosen race lists no option "2", so tribe, gender and body type are
            // all cleared. If the tribe still fits, the lower values stay.
            if (!characterDataCatalog.GetTribes(ParseId(selectedRaceId)).Any(option => option.Id == appearance.TribeId))
            {
                appearance.TribeId = string.Empty;
                appearance.GenderId = string.Empty;
                appearance.BodyTypeId = string.Empty;
            }
            MarkChanged();
        });

        // This is read after the race combo, so a race picked earlier in this same frame already
        // drives the tribe list below.
        var selectedRaceId = ParseId(appearance.RaceId);
        var tribes = characterDataCatalog.GetTribes(selectedRaceId);
        DrawOptionCombo("Volksstamm", characterDataCatalog.GetTribeLabel(appearance.TribeId), tribes, appearance.TribeId, selectedTribeId =>
        {
            appearance.TribeId = selectedTribeId;
            // Same rule one level down: gender and body type are cleared only when the new tribe
            // does not offer the current gender.
            if (!characterDataCatalog.GetGenders(selectedRaceId, ParseId(selectedTribeId)).Any(option => option.Id == appearance.GenderId))
            {
                appearance.GenderId = string.Empty;
                appearance.BodyTypeId = string.Empty;
            }
            MarkChanged();
        });

        var selectedTribeId = ParseId(appearance.TribeId);
        var genders = characterDataCatalog.GetGenders(selectedRaceId, selectedTribeId);
        DrawOptionCombo("Geschlecht", CharacterDataCatalog.GetGenderLabel(appearance.GenderId), genders, appearance.GenderId, selectedGenderId =>
        {
            // Picking a gender, even the current one again, always clears the body type.
            appearance.GenderId = selectedGenderId;
            appearance.BodyTypeId = string.Empty;
            MarkChanged();
        });

        var bodyTypes = characterDataCatalog.GetBodyTypes(selectedRaceId, selectedTribeId, ParseId(appearance.GenderId));
        DrawOptionCombo(
            "Körpermodell",
            characterDataCatalog.GetBodyTypeLabel(appearance.BodyTypeId, selectedRaceId, selectedTribeId, ParseId(appearance.GenderId)),
            bodyTypes,
            appearance.BodyTypeId,
            selectedBodyTypeId => { appearance.BodyTypeId = selectedBodyTypeId; MarkChanged(); });

        // With no body type options the combo is empty, but the stored body type id is neither
        // cleared nor replaced.
        if (bodyTypes.Count == 0)
            ImGui.TextDisabled("Für diese Kombination liegen keine Körpermodell-Optionen in den geladenen Spieldaten vor. Der gespeicherte Wert bleibt erhalten.");
    }

    /// <summary>
    /// Edits the per-companion personality texts.
    /// </summary>
    private void DrawPersonalitySection()
    {
        ImGui.Spacing();
        ImGui.TextUnformatted("Eigenständige Persönlichkeit");
        ImGui.TextWrapped("Diese Angaben gehören ausschließlich zu diesem Companion. Ætheris baut daraus später den individuellen KI-Preprompt zusammen. Die eigentliche KI-Anbindung folgt separat.");

        var profile = draft!;
        // A missing Personality is created on first view. That assignment alone does not set
        // hasChanges.
        var personality = profile.Personality ?? (profile.Personality = new CompanionPersonality());

        // Each field passes its own character limit and box height in pixels.
        DrawMultilineTextField("KI-Preprompt / zusätzliche Identitätsanweisungen", personality.PrePrompt, value => personality.PrePrompt = value, 16000, 150);
        DrawMultilineTextField("Charakterzüge", personality.CoreTraits, value => personality.CoreTraits = value, 6000, 100);
        DrawMultilineTextField("Sprachstil", personality.SpeakingStyle, value => personality.SpeakingStyle = value, 4000, 80);
        DrawMultilineTextField("Hintergrund und persönliche Geschichte", personality.Background, value => personality.Background = value, 8000, 110);
        DrawMultilineTextField("Verhaltensregeln und Grenzen", personality.BehavioralGuidelines, value => personality.BehavioralGuidelines = value, 8000, 110);

        ImGui.Separator();
        ImGui.TextDisabled("Der Preprompt wird im companionconfig.json gespeichert. Er wird nicht mit anderen Companions geteilt.");
    }

    /// <summary>
    /// InputTextMultiline returns true only in a frame where the text was changed, so the update
    /// callback and the changed flag fire only on real edits. The hidden ID suffix keeps these
    /// boxes apart from other widgets that use the same label.
    /// </summary>
    private void DrawMultilineTextField(string label, string value, Action<string> update, int maxLength, float height)
    {
        ImGui.TextUnformatted(label);
        var editable = value;
        ImGui.SetNextItemWidth(-1);
        if (!ImGui.InputTextMultiline(label + "##personality_" + label, ref editable, maxLength, new Vector2(-1, height)))
            return;

        update(editable);
        hasChanges = true;
        errorMessage = string.Empty;
    }

    /// <summary>
    /// Edits the numeric customization values grouped by kind. Each widget appears only when its
    /// key already exists in the draft, so nothing is invented for keys that were never imported.
    /// </summary>
    private void DrawCustomizationSection()
    {
        ImGui.Spacing();
        ImGui.TextWrapped("Die Auswahlwerte stammen aus den lokalen FFXIV-Spieldaten und werden anhand von Rasse, Volksstamm und Geschlecht gefiltert. Nicht verfügbare Katalogwerte bleiben unverändert erhalten, statt durch erfundene Optionen ersetzt zu werden.");

        var appearance = draft!.Appearance;
        var values = appearance.CustomizationOptions;
        if (values.Count == 0)
        {
            ImGui.TextDisabled("Noch keine Anpassungswerte vorhanden. Importiere zunächst eine Spieler-Erscheinung oder ein Glamourer-Design.");
            return;
        }

        // ParseId turns a missing or non-numeric id into 0, and that 0 is what the catalog lookups
        // below receive.
        var raceId = ParseId(appearance.RaceId);
        var tribeId = ParseId(appearance.TribeId);
        var genderId = ParseId(appearance.GenderId);

        if (!string.IsNullOrWhiteSpace(characterDataCatalog.CustomizeDataWarning))
            ImGui.TextDisabled(characterDataCatalog.CustomizeDataWarning);

        ImGui.TextUnformatted("Körpermerkmale");
        // Height uses a fixed 0 to 100 range rather than a range from the catalog.
        if (values.TryGetValue("Height", out var height))
        {
            ImGui.SetNextItemWidth(260);
            if (ImGui.SliderInt("Körpergröße##customize_Height", ref height, 0, 100))
            {
                values["Height"] = height;
                MarkChanged();
            }
        }

        foreach (var key in new[] { "MuscleMass", "BustSize" })
            DrawCustomizationSlider(key, raceId, tribeId, genderId);

        ImGui.Separator();
        ImGui.TextUnformatted("Aktivierbare Merkmale");
        foreach (var key in new[] { "Highlights", "FacialFeature1", "FacialFeature2", "FacialFeature3", "FacialFeature4", "FacialFeature5", "FacialFeature6", "FacialFeature7", "LegacyTattoo", "SmallIris", "Lipstick", "FacePaintReversed" })
        {
            if (!values.TryGetValue(key, out var value))
                continue;

            // Any nonzero value shows as checked. Toggling writes exactly 1 or 0.
            var active = value != 0;
            if (ImGui.Checkbox($"{GetCustomizationLabel(key)}##customize_{key}", ref active))
            {
                values[key] = active ? 1 : 0;
                MarkChanged();
            }
        }

        ImGui.Separator();
        ImGui.TextUnformatted("Gesicht und Form");
        // LipColorFurPattern appears both here and in the color list below. This combo edits its
        // numeric value, while the color row edits a separate hex override.
        foreach (var key in new[] { "Face", "Eyebrows", "EyeShape", "Nose", "Jaw", "Mouth", "Hairstyle", "TailShape", "LipColorFurPattern", "FacePaint" })
            DrawCustomizationChoice(key, raceId, tribeId, genderId);

        ImGui.Separator();
        ImGui.TextUnformatted("Farbpaletten und eigene Farbkorrekturen");
        foreach (var key in new[] { "SkinColor", "HairColor", "HighlightsColor", "EyeColorLeft", "EyeColorRight", "TattooColor", "LipColorFurPattern", "FacePaintColor" })
        {
            // The palette id is shown read-only; only the hex override next to it can be edited.
            if (!values.TryGetValue(key, out var paletteId))
                continue;

            ImGui.TextUnformatted($"{GetCustomizationLabel(key)} – FFXIV-Paletten-ID: {paletteId}");
            DrawHexColorOverride(GetCustomizationLabel(key), key);
        }

        ImGui.Separator();
        ImGui.TextDisabled($"Gespeicherte Anpassungswerte: {values.Count}");
    }

    /// <summary>
    /// Builds a slider whose bounds come from the catalog's numeric option ids. Example: ids "0",
    /// "50" and "100" give a range of 0 to 100, and the slider may also land on values between the
    /// listed ids.
    /// </summary>
    private void DrawCustomizationSlider(string key, int raceId, int tribeId, int genderId)
    {
        var values = draft!.Appearance.CustomizationOptions;
        if (!values.TryGetValue(key, out var value))
            return;

        // Option ids that are not integers are dropped before the bounds are taken.
        var options = characterDataCatalog.GetCustomizationOptions(key, raceId, tribeId, genderId)
            .Select(option => int.TryParse(option.Id, out var id) ? id : (int?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToArray();

        // Fewer than two usable ids cannot form a range, so only the stored value is shown.
        if (options.Length < 2)
        {
            ImGui.TextDisabled($"{GetCustomizationLabel(key)}: Wert {value} – kein gültiger Wertebereich aus den Spieldaten verfügbar.");
            return;
        }

        var min = options.Min();
        var max = options.Max();
        ImGui.SetNextItemWidth(260);
        if (ImGui.SliderInt($"{GetCustomizationLabel(key)}##customize_{key}", ref value, min, max))
        {
            values[key] = value;
            MarkChanged();
        }
    }

    /// <summary>
    /// Combo for a customization value. Catalog ids are strings, while the stored value is an
    /// integer.
    /// </summary>
    private void DrawCustomizationChoice(string key, int raceId, int tribeId, int genderId)
    {
        var values = draft!.Appearance.CustomizationOptions;
        if (!values.TryGetValue(key, out var currentValue))
            return;

        var options = characterDataCatalog.GetCustomizationOptions(key, raceId, tribeId, genderId);
        if (options.Count == 0)
        {
            ImGui.TextDisabled($"{GetCustomizationLabel(key)}: Wert {currentValue} – für diese Kombination ist derzeit kein passender Spieldatenkatalog verfügbar.");
            return;
        }

        // The stored integer is matched against ids parsed as integers. An unmatched value still
        // shows as "Unbekannt (n)" and is not overwritten.
        var currentOption = options.FirstOrDefault(option => int.TryParse(option.Id, out var id) && id == currentValue);
        DrawOptionCombo(
            GetCustomizationLabel(key),
            currentOption?.Label ?? $"Unbekannt ({currentValue})",
            options,
            currentValue.ToString(CultureInfo.InvariantCulture),
            selected =>
            {
                // Ids that are not numeric are ignored when picked, leaving the stored value
                // unchanged.
                if (!int.TryParse(selected, out var selectedValue))
                    return;

                values[key] = selectedValue;
                MarkChanged();
            });
    }

    /// <summary>
    /// Text field for a custom color override stored as "#RRGGBB" in CustomColorOverridesHex. Typed
    /// text lives in colorInputDrafts until it is cleared, and it wins over the stored value, so
    /// invalid input stays visible.
    /// </summary>
    private void DrawHexColorOverride(string label, string key)
    {
        var overrides = draft!.Appearance.CustomColorOverridesHex;
        var currentValue = colorInputDrafts.TryGetValue(key, out var draftValue)
            ? draftValue
            : overrides.TryGetValue(key, out var storedValue) ? storedValue : string.Empty;

        var colorValue = currentValue;
        if (IsValidHexColor(currentValue))
        {
            // Parses the six hex digits into one number. Example: "#FF8000" gives 0xFF8000, so red
            // is 255/255 = 1, green is 128/255 ≈ 0.50 and blue is 0.
            var numeric = Convert.ToUInt32(currentValue.StartsWith("#", StringComparison.Ordinal) ? currentValue[1..] : currentValue, 16);
            var color = new Vector4(((numeric >> 16) & 0xFF) / 255f, ((numeric >> 8) & 0xFF) / 255f, (numeric & 0xFF) / 255f, 1f);
            // The swatch is drawn only for a valid value, which keeps the hex conversion from
            // seeing bad text.
            ImGui.ColorButton($"##custom_color_swatch_{key}", ref color, ImGuiColorEditFlags.NoTooltip, new Vector2(24, 18));
            ImGui.SameLine();
        }

        ImGui.SetNextItemWidth(180);
        // The buffer size of 8 bounds how much can be typed.
        if (ImGui.InputText($"{label} – Hex##color_{key}", ref colorValue, 8))
        {
            colorValue = colorValue.Trim();
            colorInputDrafts[key] = colorValue;

            // An empty field removes both the stored override and the typed text, which restores
            // the plain palette value.
            if (colorValue.Length == 0)
            {
                overrides.Remove(key);
                colorInputDrafts.Remove(key);
                MarkChanged();
            }
            else if (IsValidHexColor(colorValue))
            {
                // Valid input is stored uppercased with a leading '#'. Example: "ff8000" becomes
                // "#FF8000", and "#ab12cd" becomes "#AB12CD".
                overrides[key] = colorValue.StartsWith("#", StringComparison.Ordinal) ? colorValue.ToUpperInvariant() : "#" + colorValue.ToUpperInvariant();
                MarkChanged();
            }
            else
            {
                // Invalid text leaves the stored override unchanged. Its draft entry remains, and
                // SaveDraft will refuse to save until it is fixed or cleared.
                errorMessage = $"Ungültiger Hex-Farbcode für {label}. Erwartet wird #RRGGBB.";
            }
        }

        if (!string.IsNullOrWhiteSpace(colorValue) && !IsValidHexColor(colorValue))
            ImGui.TextDisabled("Format: #RRGGBB");
    }

    /// <summary>
    /// Accepts exactly six hex digits, with or without one leading '#'. Example: "#A1B2C3" and
    /// "a1b2c3" pass; "#ABC" and "12345G" fail.
    /// </summary>
    private static bool IsValidHexColor(string value)
    {
        var color = value.StartsWith("#", StringComparison.Ordinal) ? value[1..] : value;
        return color.Length == 6 && color.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Shared combo helper. The callback fires in the same frame an entry is clicked, and the entry
    /// whose id equals selectedId is highlighted and focused when the combo opens.
    /// </summary>
    private void DrawOptionCombo(string label, string preview, IReadOnlyList<CharacterDataOption> options, string selectedId, Action<string> onSelected)
    {
        ImGui.SetNextItemWidth(300);
        // EndCombo is only valid after BeginCombo returned true, so a closed combo returns early.
        if (!ImGui.BeginCombo(label, preview))
            return;

        foreach (var option in options)
        {
            var selected = option.Id == selectedId;
            if (ImGui.Selectable(option.Label, selected))
                onSelected(option.Id);

            if (selected)
                ImGui.SetItemDefaultFocus();
        }

        ImGui.EndCombo();
    }

    /// <summary>
    /// Converts an id string using the invariant culture. Empty, blank or non-numeric input yields
    /// 0; for example "7" gives 7, and "" or "abc" give 0.
    /// </summary>
    private static int ParseId(string value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;

    /// <summary>
    /// Maps customization keys to the German labels shown in the UI. Unknown keys are shown as they
    /// are.
    /// </summary>
    private static string GetCustomizationLabel(string key)
        => key switch
        {
            "Height" => "Körpergröße",
            "Face" => "Gesicht",
            "Hairstyle" => "Frisur",
            "SkinColor" => "Hautfarbe",
            "EyeColorLeft" => "Linke Augenfarbe",
            "EyeColorRight" => "Rechte Augenfarbe",
            "HairColor" => "Haarfarbe",
            "HighlightsColor" => "Strähnenfarbe",
            "TattooColor" => "Tattoo-Farbe",
            "Eyebrows" => "Augenbrauen",
            "Nose" => "Nase",
            "Jaw" => "Kiefer",
            "LipColor" => "Lippenfarbe / Fellmuster",
            "LipColorFurPattern" => "Lippenfarbe / Fellmuster",
            "MuscleMass" => "Muskelmasse",
            "TailShape" => "Schwanzform",
            "BustSize" => "Brustgröße",
            "FacePaintColor" => "Gesichtsbemalungsfarbe",
            "Highlights" => "Strähnen aktiviert",
            "FacialFeature1" => "Gesichtsmerkmal 1",
            "FacialFeature2" => "Gesichtsmerkmal 2",
            "FacialFeature3" => "Gesichtsmerkmal 3",
            "FacialFeature4" => "Gesichtsmerkmal 4",
            "FacialFeature5" => "Gesichtsmerkmal 5",
            "FacialFeature6" => "Gesichtsmerkmal 6",
            "FacialFeature7" => "Gesichtsmerkmal 7",
            "LegacyTattoo" => "Legacy-Tattoo",
            "EyeShape" => "Augenform",
            "SmallIris" => "Kleine Iris",
            "Mouth" => "Mund",
            "Lipstick" => "Lippenstift",
            "FacePaint" => "Gesichtsbemalung",
            "FacePaintReversed" => "Gesichtsbemalung gespiegelt",
            _ => key
        };

    /// <summary>
    /// Flags the draft as edited and clears any earlier message, so stale errors disappear after
    /// the next successful change.
    /// </summary>
    private void MarkChanged()
    {
        hasChanges = true;
        errorMessage = string.Empty;
    }

    /// <summary>
    /// Twelve slot names used as keys in the draft's equipment dictionary and in the search caches,
    /// as parts of ImGui IDs, and for the order of the preview list.
    /// </summary>
    private static readonly string[] EquipmentSlots =
    {
        "Main Hand",
        "Off Hand",
        "Head",
        "Body",
        "Hands",
        "Legs",
        "Feet",
        "Ears",
        "Neck",
        "Wrists",
        "Ring 1",
        "Ring 2"
    };

    /// <summary>
    /// For each slot: show the current item, search for a replacement, allow removal, and offer dye
    /// pickers that depend on how many dye slots the item has.
    /// </summary>
    private void DrawEquipmentSection()
    {
        ImGui.Spacing();
        ImGui.TextWrapped("Suche nach Ausrüstung über Namen oder Item-ID. Die Ergebnisliste wird anhand des jeweiligen Ausrüstungsplatzes gefiltert und direkt aus den lokalen FFXIV-Spieldaten geladen.");

        if (!string.IsNullOrWhiteSpace(equipmentDataCatalog.ErrorMessage))
        {
            ImGui.TextWrapped(equipmentDataCatalog.ErrorMessage);
            ImGui.TextDisabled("Die Ausrüstungssuche ist aktuell nicht verfügbar. Bereits gespeicherte Item-IDs bleiben erhalten.");
        }
        else
        {
            // Counts use the N0 format, which groups thousands.
            ImGui.TextDisabled($"{equipmentDataCatalog.ItemCount:N0} Ausrüstungsteile · {equipmentDataCatalog.FacewearCount:N0} Gesichtsaccessoires · {equipmentDataCatalog.StainCount:N0} Färbungen geladen");
        }

        DrawFacewearSection();

        foreach (var slot in EquipmentSlots)
        {
            ImGui.Separator();
            ImGui.TextUnformatted(slot);

            // A missing slot leaves equipment null, and selectedId falls back to 0, meaning empty.
            draft!.Appearance.EquipmentSlots.TryGetValue(slot, out var equipment);
            var selectedId = equipment?.ItemId ?? 0;
            ImGui.TextDisabled($"Aktuell: {equipmentDataCatalog.GetItemLabel(selectedId)}");

            var searchText = equipmentSearchDrafts.TryGetValue(slot, out var existingSearch) ? existingSearch : string.Empty;
            ImGui.SetNextItemWidth(300);
            if (ImGui.InputText($"Ausrüstung suchen##equipment_search_{slot}", ref searchText, 64))
                equipmentSearchDrafts[slot] = searchText;

            // A search runs only at two or more trimmed characters and only while the catalog
            // loaded without error. At most 12 results are listed.
            if (searchText.Trim().Length >= 2 && string.IsNullOrWhiteSpace(equipmentDataCatalog.ErrorMessage))
            {
                var results = equipmentDataCatalog.SearchItems(slot, searchText, 12);
                if (results.Count == 0)
                {
                    ImGui.TextDisabled("Keine passenden Ausrüstungsteile gefunden.");
                }
                else
                {
                    foreach (var item in results)
                    {
                        var isSelected = item.Id == selectedId;
                        if (ImGui.Selectable($"{item.Name}  (#{item.Id})##equipment_result_{slot}_{item.Id}", isSelected))
                        {
                            // The existing slot entry is reused, so choosing the same item again
                            // keeps its dyes. A new item resets both stains to 0, because dyes
                            // from the previous item no longer apply.
                            if (!draft.Appearance.EquipmentSlots.TryGetValue(slot, out var itemSelection) || itemSelection is null)
                                itemSelection = new EquipmentAppearance();

                            if (itemSelection.ItemId != item.Id)
                            {
                                itemSelection.ItemId = item.Id;
                                itemSelection.PrimaryStainId = 0;
                                itemSelection.SecondaryStainId = 0;
                            }

                            draft.Appearance.EquipmentSlots[slot] = itemSelection;
                            // Clearing the query closes the result list after a pick.
                            equipmentSearchDrafts[slot] = string.Empty;
                            MarkChanged();
                        }
                    }
                }
            }
            else if (searchText.Trim().Length == 1)
            {
                ImGui.TextDisabled("Bitte mindestens zwei Zeichen eingeben.");
            }

            ImGui.SameLine();
            // The remove button is disabled while the slot is empty.
            ImGui.BeginDisabled(selectedId == 0);
            if (ImGui.SmallButton($"Entfernen##equipment_clear_{slot}"))
            {
                draft.Appearance.EquipmentSlots.Remove(slot);
                MarkChanged();
            }
            ImGui.EndDisabled();

            // A nonzero selectedId implies that equipment was found above, so the stain selectors
            // below receive a non-null instance.
            if (selectedId != 0)
            {
                var selectedItem = equipmentDataCatalog.FindItem(selectedId);
                if (selectedItem is null)
                {
                    ImGui.TextDisabled("Das gespeicherte Item ist im aktuellen Spieldatenkatalog nicht vorhanden; die ID bleibt erhalten.");
                }
                else if (!selectedItem.DyeabilityKnown)
                {
                    ImGui.TextDisabled("Anzahl der Färbeslots konnte aus den Spieldaten nicht eindeutig ermittelt werden. Gespeicherte Farb-IDs bleiben erhalten.");
                }
                else
                {
                    // Dye pickers follow the catalog's slot count: one slot shows the primary
                    // picker, two or more also show the secondary picker.
                    if (selectedItem.DyeSlotCount >= 1)
                        DrawStainSelector(slot, "Primärfarbe", equipment, secondary: false);

                    if (selectedItem.DyeSlotCount >= 2)
                        DrawStainSelector(slot, "Sekundärfarbe", equipment, secondary: true);

                    if (selectedItem.DyeSlotCount == 0)
                        ImGui.TextDisabled("Dieses Ausrüstungsteil unterstützt laut Spieldaten keine Färbung.");
                }
            }
        }
    }

    /// <summary>
    /// Facewear is stored on the appearance as its own id, separate from the slot dictionary, and
    /// its search caches under the key "Facewear".
    /// </summary>
    private void DrawFacewearSection()
    {
        ImGui.Separator();
        ImGui.TextUnformatted("Gesichtsaccessoires (Facewear)");
        ImGui.TextDisabled("Facewear wird separat von normaler Kopfbedeckung und Ausrüstung gespeichert.");

        var appearance = draft!.Appearance;
        var selectedId = appearance.FacewearId;
        ImGui.TextDisabled($"Aktuell: {equipmentDataCatalog.GetFacewearLabel(selectedId)}");

        var searchText = equipmentSearchDrafts.TryGetValue("Facewear", out var existingSearch) ? existingSearch : string.Empty;
        ImGui.SetNextItemWidth(300);
        if (ImGui.InputText("Gesichtsaccessoire suchen##facewear_search", ref searchText, 64))
            equipmentSearchDrafts["Facewear"] = searchText;

        if (searchText.Trim().Length >= 2 && string.IsNullOrWhiteSpace(equipmentDataCatalog.ErrorMessage))
        {
            // Facewear search lists up to 16 results, under the same two-character and
            // catalog-error rules as equipment.
            var results = equipmentDataCatalog.SearchFacewear(searchText, 16);
            if (results.Count == 0)
            {
                ImGui.TextDisabled("Keine passenden Gesichtsaccessoires gefunden.");
            }
            else
            {
                foreach (var item in results)
                {
                    if (ImGui.Selectable($"{item.Name}  (#{item.Id})##facewear_result_{item.Id}", item.Id == selectedId))
                    {
                        appearance.FacewearId = item.Id;
                        // The color id is reset because, as the note below says, each facewear
                        // entry already carries its color variant.
                        appearance.FacewearColorId = 0;
                        equipmentSearchDrafts["Facewear"] = string.Empty;
                        MarkChanged();
                    }
                }
            }
        }
        else if (searchText.Trim().Length == 1)
        {
            ImGui.TextDisabled("Bitte mindestens zwei Zeichen eingeben.");
        }

        ImGui.SameLine();
        ImGui.BeginDisabled(selectedId == 0);
        if (ImGui.SmallButton("Entfernen##facewear_clear"))
        {
            appearance.FacewearId = 0;
            appearance.FacewearColorId = 0;
            MarkChanged();
        }
        ImGui.EndDisabled();

        if (selectedId != 0)
            ImGui.TextDisabled("Die ausgewählte Facewear-Ausprägung enthält bereits ihre konkrete Farbvariante.");
    }

    /// <summary>
    /// Shows Penumbra status, lets the user refresh it, and stores a chosen collection only as
    /// profile metadata on the draft.
    /// </summary>
    private void DrawPenumbraSection()
    {
        ImGui.Spacing();
        ImGui.TextUnformatted("Penumbra-Integration");
        ImGui.TextWrapped("Ætheris liest verfügbare Penumbra-Collections aus und speichert die gewünschte Zuordnung ausschließlich im Companion-Profil. Es werden keine Collections erstellt, verändert oder einem Spielcharakter zugewiesen.");

        ImGui.Separator();
        ImGui.TextUnformatted("Verbindungsstatus");
        ImGui.TextWrapped(penumbraIntegration.StatusMessage);
        ImGui.TextDisabled(penumbraIntegration.ApiVersionText);

        // Refresh asks the integration to reload its connection state and collection list; both
        // are read again on later frames.
        if (ImGui.Button("Penumbra-Verbindung und Collections aktualisieren"))
            penumbraIntegration.Refresh();

        ImGui.SameLine();
        ImGui.TextDisabled($"{penumbraIntegration.Collections.Count} Collections");

        ImGui.Separator();
        ImGui.TextUnformatted("Collection für dieses Companion-Profil");

        // A null binding or an id that does not parse as a Guid counts as "none" (Guid.Empty).
        var currentId = Guid.TryParse(draft!.Penumbra?.CollectionId, out var parsedId) ? parsedId : Guid.Empty;
        // A stored id missing from the current list is shown with its raw Guid instead of being
        // dropped.
        var currentName = penumbraIntegration.Collections.FirstOrDefault(item => item.Id == currentId)?.Name
            ?? (currentId == Guid.Empty ? "Keine Collection zugeordnet" : $"Nicht verfügbar ({currentId})");

        ImGui.SetNextItemWidth(360);
        if (ImGui.BeginCombo("Penumbra-Collection", currentName))
        {
            if (ImGui.Selectable("Keine Collection zugeordnet", currentId == Guid.Empty))
            {
                // Choosing "none" removes the binding object entirely rather than leaving an empty
                // id behind.
                draft.Penumbra = null;
                MarkChanged();
            }

            foreach (var collection in penumbraIntegration.Collections)
            {
                var selected = collection.Id == currentId;
                if (ImGui.Selectable($"{collection.Name}##penumbra_{collection.Id}", selected))
                {
                    // The id is stored in "D" format (hyphenated, no braces) along with the name,
                    // so the preview can show the name without a Penumbra lookup.
                    draft.Penumbra = new PenumbraAppearanceBinding
                    {
                        CollectionId = collection.Id.ToString("D"),
                        CollectionName = collection.Name
                    };
                    MarkChanged();
                }

                if (selected)
                    ImGui.SetItemDefaultFocus();
            }

            ImGui.EndCombo();
        }

        // Warns when a stored id is absent from the list; the binding itself is kept.
        if (currentId != Guid.Empty && penumbraIntegration.Collections.All(item => item.Id != currentId))
            ImGui.TextDisabled("Die gespeicherte Collection ist aktuell nicht in Penumbra vorhanden. Die Profilzuordnung bleibt erhalten.");

        ImGui.Spacing();
        ImGui.TextWrapped("Sicherheitsgrenze: Diese Auswahl ist momentan nur eine Profil-Metadatenzuordnung. Ætheris ruft weder SetCollectionForObject noch SetCollection auf. Eine spätere Actor-Integration erhält einen separaten, expliziten Zuordnungsmechanismus.");
    }

    /// <summary>
    /// Swatch plus name button, both opening a stain popup. Picks write directly into the equipment
    /// instance taken from the draft's slot dictionary.
    /// </summary>
    private void DrawStainSelector(string slot, string label, EquipmentAppearance equipment, bool secondary)
    {
        var selectedId = secondary ? equipment.SecondaryStainId : equipment.PrimaryStainId;
        var slotKey = secondary ? "secondary" : "primary";
        // The popup ID includes the slot and primary/secondary, so each dye slot gets its own
        // popup.
        var popupId = $"stain_picker_{slot}_{slotKey}";
        var selectedStain = equipmentDataCatalog.Stains.FirstOrDefault(stain => stain.Id == selectedId);

        ImGui.TextUnformatted(label);
        ImGui.SameLine();

        // A dark gray swatch stands in when no stain matches the stored id, including id 0.
        var swatchColor = selectedStain is null
            ? new Vector4(0.18f, 0.18f, 0.18f, 1f)
            : ImGui.ColorConvertU32ToFloat4(selectedStain.RgbaColor);

        if (ImGui.ColorButton($"##{popupId}_button", ref swatchColor, ImGuiColorEditFlags.NoTooltip, new Vector2(28, 20)))
            ImGui.OpenPopup(popupId);

        ImGui.SameLine();
        // The label falls back to "Keine Färbung" for id 0 and to "Unbekannt #id" for an id
        // missing from the catalog.
        if (ImGui.SmallButton($"{selectedStain?.Name ?? (selectedId == 0 ? "Keine Färbung" : $"Unbekannt #{selectedId}")}##{popupId}_open"))
            ImGui.OpenPopup(popupId);

        // EndPopup is only valid when BeginPopup returned true.
        if (!ImGui.BeginPopup(popupId))
            return;

        var stainKey = $"{slot}:{slotKey}";
        var searchText = stainSearchDrafts.TryGetValue(stainKey, out var existingSearch) ? existingSearch : string.Empty;
        ImGui.SetNextItemWidth(280);
        if (ImGui.InputText($"Farbe suchen##{popupId}_search", ref searchText, 64))
            stainSearchDrafts[stainKey] = searchText;

        ImGui.Separator();

        // Choosing "none" writes stain 0 and clears the query, but leaves the popup open.
        if (ImGui.Selectable($"Keine Färbung##{popupId}_none", selectedId == 0))
        {
            SetEquipmentStain(equipment, secondary, 0);
            stainSearchDrafts[stainKey] = string.Empty;
            MarkChanged();
        }

        // With an empty query the first 24 stains are shown; otherwise up to 80 search results.
        var results = string.IsNullOrWhiteSpace(searchText)
            ? equipmentDataCatalog.Stains.Take(24).ToArray()
            : equipmentDataCatalog.SearchStains(searchText, limit: 80).ToArray();

        if (results.Length == 0 && !string.IsNullOrWhiteSpace(searchText))
            ImGui.TextDisabled("Keine passende Farbe gefunden.");

        foreach (var stain in results)
        {
            var color = ImGui.ColorConvertU32ToFloat4(stain.RgbaColor);
            ImGui.ColorButton($"##{popupId}_swatch_{stain.Id}", ref color, ImGuiColorEditFlags.NoTooltip, new Vector2(20, 16));
            ImGui.SameLine();
            if (ImGui.Selectable($"{stain.Name}  (#{stain.Id})##{popupId}_option_{stain.Id}", stain.Id == selectedId))
            {
                SetEquipmentStain(equipment, secondary, stain.Id);
                stainSearchDrafts[stainKey] = string.Empty;
                MarkChanged();
                // A concrete stain pick closes the popup immediately.
                ImGui.CloseCurrentPopup();
            }
        }

        ImGui.EndPopup();
    }

    /// <summary>
    /// Writes the stain id to the primary or secondary field depending on the flag.
    /// </summary>
    private static void SetEquipmentStain(EquipmentAppearance equipment, bool secondary, uint stainId)
    {
        if (secondary)
            equipment.SecondaryStainId = stainId;
        else
            equipment.PrimaryStainId = stainId;
    }

    /// <summary>
    /// Read-only summary of the draft. Blank values appear as "Nicht festgelegt" via PreviewValue.
    /// </summary>
    private void DrawPreview()
    {
        ImGui.TextUnformatted("Vorschau");
        ImGui.TextDisabled("Profilübersicht – keine 3D-Darstellung");
        ImGui.Separator();

        ImGui.TextUnformatted(string.IsNullOrWhiteSpace(draft!.DisplayName) ? "Neuer Companion" : draft.DisplayName);
        ImGui.TextWrapped(string.IsNullOrWhiteSpace(draft.Identity.Epithet) ? "Kein Beiname festgelegt" : draft.Identity.Epithet);
        ImGui.Spacing();

        ImGui.TextUnformatted("Charakter");
        PreviewValue("Name", draft.Identity.CharacterName);
        PreviewValue("Basis-Rasse", characterDataCatalog.GetRaceLabel(draft.Appearance.RaceId));
        PreviewValue("Volksstamm", characterDataCatalog.GetTribeLabel(draft.Appearance.TribeId));
        PreviewValue("Geschlecht", CharacterDataCatalog.GetGenderLabel(draft.Appearance.GenderId));

        ImGui.Separator();
        ImGui.TextUnformatted("Erscheinung");
        PreviewValue("Körpermodell", characterDataCatalog.GetBodyTypeLabel(draft.Appearance.BodyTypeId, ParseId(draft.Appearance.RaceId), ParseId(draft.Appearance.TribeId), ParseId(draft.Appearance.GenderId)));
        PreviewValue("Gesicht", CustomizationValue("Face"));
        PreviewValue("Frisur", CustomizationValue("Hairstyle"));
        // Hair color prefers the hex override and falls back to the raw palette number.
        PreviewValue("Haarfarbe", draft.Appearance.CustomColorOverridesHex.TryGetValue("HairColor", out var hairOverride) ? hairOverride : CustomizationValue("HairColor"));
        PreviewValue("Linke Augenfarbe", CustomizationValue("EyeColorLeft"));
        PreviewValue("Rechte Augenfarbe", CustomizationValue("EyeColorRight"));
        PreviewValue("Körpergröße", CustomizationValue("Height"));

        ImGui.Separator();
        ImGui.TextUnformatted("Ausrüstung");
        foreach (var slot in EquipmentSlots)
        {
            // Slots without an item, or with item id 0, are shown as a dash.
            if (draft.Appearance.EquipmentSlots.TryGetValue(slot, out var equipment) && equipment.ItemId != 0)
                ImGui.BulletText($"{slot}: #{equipment.ItemId}");
            else
                ImGui.BulletText($"{slot}: —");
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextDisabled(draft.Penumbra is null ? "Penumbra-Collection: nicht zugeordnet" : $"Penumbra-Collection: {draft.Penumbra.CollectionName}");
        if (draft.TemplateSource is not null)
            ImGui.TextDisabled($"Vorlage: {draft.TemplateSource.SourceDescription}");
    }

    /// <summary>
    /// Replaces the draft's appearance with a fresh capture of the player's current look.
    /// Equipment, facewear and custom hex colors stay as they were, and the template source records
    /// where the data came from.
    /// </summary>
    private void ImportPlayerAppearanceSnapshot()
    {
        // When the capture fails, the importer's message is shown and the draft stays unchanged.
        if (!appearanceSnapshotImporter.TryCapture(out var appearance, out var message))
        {
            errorMessage = message;
            return;
        }

        // Merges the older legacy labels into the capture. TryAdd keeps the captured value when
        // both have the same key.
        foreach (var preservedLabel in draft!.Appearance.LegacyImportedLabels)
            appearance.LegacyImportedLabels.TryAdd(preservedLabel.Key, preservedLabel.Value);
        appearance.EquipmentSlots = draft.Appearance.EquipmentSlots;
        appearance.FacewearId = draft.Appearance.FacewearId;
        appearance.FacewearColorId = draft.Appearance.FacewearColorId;
        appearance.CustomColorOverridesHex = draft.Appearance.CustomColorOverridesHex;

        // The Appearance object is replaced by the captured one; equipment, facewear and hex color
        // overrides are kept.
        draft.Appearance = appearance;
        draft.TemplateSource = new AppearanceTemplateReference
        {
            SourceKind = "PlayerCharacterSnapshot",
            SourceDescription = "Einmalige Momentaufnahme der Spieler-Erscheinung (Dalamud CustomizeData)",
            ImportedAt = DateTimeOffset.UtcNow,
            GameDataVersion = string.Empty
        };
        hasChanges = true;
        // Success is reported through errorMessage, which the footer shows as ordinary text.
        errorMessage = "Spieler-Erscheinung wurde als unabhängige Momentaufnahme übernommen. Bitte speichern, um sie im Profil zu sichern.";
    }

    /// <summary>
    /// Rescans the design folder; the importer also sets the status line shown under the folder
    /// field.
    /// </summary>
    private void RefreshGlamourerDesignList()
    {
        glamourerDesignFiles = GlamourerDesignImporter.FindDesignFiles(glamourerDesignDirectory, out glamourerDesignListMessage);
        // Drops the selection if the rescan no longer lists that file, compared
        // case-insensitively, so the load button cannot target a path outside the list.
        if (!glamourerDesignFiles.Any(file => string.Equals(file.FullPath, glamourerDesignPath, StringComparison.OrdinalIgnoreCase)))
            glamourerDesignPath = string.Empty;
    }

    /// <summary>
    /// Imports the chosen design on top of the current appearance, which is passed as the base, and
    /// records the design as the template source.
    /// </summary>
    private void ImportGlamourerDesign()
    {
        // On failure the importer's message is shown and the draft stays unchanged.
        if (!glamourerDesignImporter.TryImport(glamourerDesignPath, draft!.Appearance, out var appearance, out var message))
        {
            errorMessage = message;
            return;
        }

        draft.Appearance = appearance;
        // The name and identifier come from the scanned list when the path is in it; otherwise the
        // description uses the bare file name and the other two fields are left empty.
        var selectedFile = glamourerDesignFiles.FirstOrDefault(file => string.Equals(file.FullPath, glamourerDesignPath, StringComparison.OrdinalIgnoreCase));
        draft.TemplateSource = new AppearanceTemplateReference
        {
            SourceKind = "GlamourerDesignJson",
            SourceDescription = $"Glamourer-Design: {selectedFile?.Name ?? Path.GetFileNameWithoutExtension(glamourerDesignPath.Trim())}",
            SourceName = selectedFile?.Name ?? string.Empty,
            SourceIdentifier = selectedFile?.Identifier ?? string.Empty,
            SourcePath = Path.GetFullPath(glamourerDesignPath.Trim().Trim('"')),
            ImportedAt = DateTimeOffset.UtcNow,
            GameDataVersion = string.Empty
        };
        hasChanges = true;
        // The importer's message is shown even on success, as a status note.
        errorMessage = message;
    }

    /// <summary>
    /// InputText returns true only in a frame where the text changed. Only then is the value
    /// committed through the callback and the draft marked changed.
    /// </summary>
    private void DrawTextField(string label, string value, Action<string> update, int maxLength)
    {
        var editable = value;
        if (!ImGui.InputText(label, ref editable, maxLength))
            return;

        update(editable);
        hasChanges = true;
        errorMessage = string.Empty;
    }

    private static string Unset(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Nicht festgelegt" : value;
    }

    /// <summary>
    /// Raw stored number as text, or the placeholder when the key is absent.
    /// </summary>
    private string CustomizationValue(string key)
        => draft!.Appearance.CustomizationOptions.TryGetValue(key, out var value)
            ? value.ToString()
            : "Nicht festgelegt";

    private static void PreviewValue(string label, string value)
    {
        ImGui.TextDisabled(label);
        ImGui.SameLine();
        ImGui.TextUnformatted(string.IsNullOrWhiteSpace(value) ? "Nicht festgelegt" : value);
    }

    /// <summary>
    /// Ends the edit without saving and closes the window.
    /// </summary>
    private void DiscardDraft()
    {
        try
        {
            // A new profile already exists in the store while it is edited, so discarding a new
            // draft removes that stored entry. An existing profile is left untouched. Creation
            // selects the new profile, and the store refuses to delete the selected one.
            if (isNewProfile)
            {
                if (profileStore.SelectedProfileId == editingProfileId)
                    profileStore.DeactivateProfile();
                profileStore.DeleteProfile(editingProfileId);
            }

            // The draft is cleared before IsOpen goes false, so OnClose returns without reopening
            // the prompt.
            draft = null;
            hasChanges = false;
            colorInputDrafts.Clear();
            equipmentSearchDrafts.Clear();
            stainSearchDrafts.Clear();
            isNewProfile = false;
            showCloseConfirmation = false;
            errorMessage = string.Empty;
            IsOpen = false;
        }
        catch (Exception exception)
        {
            // On failure the draft and window stay. The prompt is dismissed so the error shows in
            // the editor footer.
            errorMessage = "Entwurf konnte nicht verworfen werden: " + exception.Message;
            showCloseConfirmation = false;
        }
    }

    /// <summary>
    /// Validates pending hex input, then writes the draft back to the store and closes the window.
    /// A failure keeps the draft so the user can try again.
    /// </summary>
    private void SaveDraft()
    {
        // With no invalid entry, FirstOrDefault returns a default pair whose Key is null, and the
        // check below passes it. Only non-empty text that fails validation blocks saving.
        var invalidColor = colorInputDrafts.FirstOrDefault(pair => pair.Value.Length > 0 && !IsValidHexColor(pair.Value));
        if (!string.IsNullOrEmpty(invalidColor.Key))
        {
            errorMessage = $"Der Hex-Farbcode für {invalidColor.Key} ist ungültig. Bitte #RRGGBB eingeben oder das Feld leeren.";
            return;
        }

        try
        {
            // UpdateProfile returning false means the stored profile is gone. That is turned into
            // an exception so it follows the same error path as store failures.
            if (!profileStore.UpdateProfile(editingProfileId, draft!))
                throw new InvalidOperationException("Das Profil wurde zwischenzeitlich entfernt.");

            // State is cleared before closing, so OnClose finds no draft and does not ask for
            // confirmation. The input caches are reset again by the next OpenFor.
            draft = null;
            hasChanges = false;
            isNewProfile = false;
            showCloseConfirmation = false;
            errorMessage = string.Empty;
            IsOpen = false;
        }
        catch (Exception exception)
        {
            // The draft stays intact, so the save can be retried after the problem is resolved.
            errorMessage = exception.Message;
        }
    }
}
