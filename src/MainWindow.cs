/*
 * Builds the plugin's main ImGui window and redraws it from scratch on every Draw call, with five
 * tabs covering companion status, profile management, actor controls, a read-only native
 * diagnostic and data-directory settings. Only the fields below carry state from one frame to the
 * next: error texts, the directory draft, the last probe snapshot and the flags and targets of the
 * two confirmation modals. Deleting a profile takes three steps: a Ctrl+Shift click on the trash
 * icon, OpenDeleteConfirmation, then the confirm button in DrawDeleteConfirmationPopup, and
 * TryGetDeleteBlockReason is checked at each step. Moving the data directory records the old
 * folder in the configuration, and a later cleanup modal clears that record once it succeeds.
 */
using System;
using System.IO;
using System.Numerics;
using System.Text;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface;
using Dalamud.Interface.Components;
using Dalamud.Interface.Windowing;
using NormeFen.Aetheris.Actors;
using NormeFen.Aetheris.Characters;

namespace NormeFen.Aetheris;

/// <summary>
/// Dalamud's window system calls Draw while the window is open. Every value shown is read fresh
/// from the injected objects on each call.
/// </summary>
internal sealed class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Collaborators are injected and null-checked once in the constructor. The window reads their
    /// state each frame and keeps no copies of it.
    /// </summary>
    private readonly ActorLifecycleManager actorLifecycle;
    private readonly NativeObjectManagerProbe nativeObjectManagerProbe;
    private readonly CompanionProfileStore companionProfileStore;
    private readonly CharacterEditorWindow characterEditorWindow;
    /// <summary>
    /// Shared error line for the Characters tab: create, select, deactivate and a refused delete
    /// click write to it. Each of these clears it when it succeeds, and it is shown only while it
    /// holds non-whitespace text.
    /// </summary>
    private string profileActionError = string.Empty;
    /// <summary>
    /// Starts as an unavailable snapshot, so the copy and capture buttons stay disabled until a
    /// probe succeeds. A failed probe also leaves an unavailable snapshot here.
    /// </summary>
    private NativeObjectManagerSnapshot nativeSnapshot = NativeObjectManagerSnapshot.Unavailable("Probe has not been run yet.");
    /// <summary>
    /// Holds the result of the last capture attempt, including a failure message. The analysis tab
    /// shows it, and the copied report embeds it as it stands.
    /// </summary>
    private string nativeCodeReport = "Native code bytes have not been captured.";
    /// <summary>
    /// Editable copy of the target directory. The constructor seeds it, and it is reset to the
    /// store's directory after a successful change.
    /// </summary>
    private string dataDirectoryDraft = string.Empty;
    private string dataDirectoryError = string.Empty;
    /// <summary>
    /// Passed by ref to BeginPopupModal, so ImGui clears it when the modal's close button is used.
    /// The code also sets it false on success and on cancel.
    /// </summary>
    private bool showCleanupConfirmation;
    /// <summary>
    /// Open flag for the delete modal, bound in the same way as the cleanup flag above.
    /// </summary>
    private bool showDeleteConfirmation;
    /// <summary>
    /// Target of a pending delete, captured when the modal opens. The confirm button deletes by
    /// this id, not by the current selection. Guid.Empty means nothing is pending.
    /// </summary>
    private Guid pendingDeleteProfileId = Guid.Empty;
    private string pendingDeleteProfileName = string.Empty;
    /// <summary>
    /// Shown only inside the delete modal, so a failed confirm keeps the modal open with its
    /// reason.
    /// </summary>
    private string deleteProfileError = string.Empty;
    /// <summary>
    /// OpenPopup and BeginPopupModal must receive this exact string for the modal to appear. It
    /// also serves as the modal's title.
    /// </summary>
    private const string DeleteProfilePopupId = "Ætheris-Companion endgültig löschen";
    /// <summary>
    /// When unchecked, null is passed as the backup path to the cleanup call.
    /// </summary>
    private bool createCleanupBackup = true;
    /// <summary>
    /// Proposed automatically after a directory move and editable in the cleanup modal.
    /// </summary>
    private string cleanupBackupPath = string.Empty;
    private string cleanupError = string.Empty;
    /// <summary>
    /// Its PreviousCompanionDataDirectory value persists the pending old folder. While that value
    /// is non-empty, further directory moves are refused.
    /// </summary>
    private readonly PluginConfiguration configuration;
    /// <summary>
    /// Called with the value just written to PreviousCompanionDataDirectory: the old folder after a
    /// move, or an empty string after a cleanup.
    /// </summary>
    private readonly Action<string> saveConfiguration;

    /// <summary>
    /// Throws ArgumentNullException for any null dependency. The window size is clamped between
    /// 680x620 and 1000x1100.
    /// </summary>
    public MainWindow(
        ActorLifecycleManager actorLifecycle,
        NativeObjectManagerProbe nativeObjectManagerProbe,
        CompanionProfileStore companionProfileStore,
        CharacterEditorWindow characterEditorWindow,
        PluginConfiguration configuration,
        Action<string> saveConfiguration)
        : base("Ætheris: Eorzean Companion")
    {
        this.actorLifecycle = actorLifecycle ?? throw new ArgumentNullException(nameof(actorLifecycle));
        this.nativeObjectManagerProbe = nativeObjectManagerProbe ?? throw new ArgumentNullException(nameof(nativeObjectManagerProbe));
        this.companionProfileStore = companionProfileStore ?? throw new ArgumentNullException(nameof(companionProfileStore));
        this.characterEditorWindow = characterEditorWindow ?? throw new ArgumentNullException(nameof(characterEditorWindow));
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        this.saveConfiguration = saveConfiguration ?? throw new ArgumentNullException(nameof(saveConfiguration));
        // Seeds the draft so the text field first shows the folder currently in use.
        dataDirectoryDraft = this.companionProfileStore.DataDirectory;
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(680, 620),
            MaximumSize = new Vector2(1000, 1100)
        };
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// ImGui pairing rule: EndTabBar runs only when BeginTabBar returned true, hence the early
    /// return. Each tab item is ended only when its Begin call succeeded, so only the selected
    /// tab's content is drawn.
    /// </summary>
    public override void Draw()
    {
        if (!ImGui.BeginTabBar("AetherisMainTabs"))
            return;

        if (ImGui.BeginTabItem("Companion"))
        {
            DrawCompanionTab();
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("Charaktere"))
        {
            DrawCharactersTab();
            // Drawn inside the tab item that opens it, so OpenPopup and BeginPopupModal share one
            // ID scope. BeginPopupModal returns false unless the popup is open.
            DrawDeleteConfirmationPopup();
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("Verwaltung"))
        {
            DrawManagementTab();
            ImGui.EndTabItem();
        }

        if (ImGui.BeginTabItem("Analyse"))
        {
            DrawAnalysisTab();
            ImGui.EndTabItem();
        }


        if (ImGui.BeginTabItem("Einstellungen"))
        {
            DrawSettingsTab();
            ImGui.EndTabItem();
        }

        ImGui.EndTabBar();
    }

    /// <summary>
    /// Lists the profiles, handles selecting, creating and the first step of deleting, then shows
    /// details for the selected profile. Every store call that can throw is wrapped so that its
    /// message goes to profileActionError.
    /// </summary>
    private void DrawCharactersTab()
    {
        ImGui.Spacing();

        ImGui.TextUnformatted("Eigenständige Companion-Charaktere");
        ImGui.TextWrapped(
            "Jedes Profil besitzt eine eigene Identität und Erscheinung. Es ist nicht an deinen Spielercharakter oder einen aktiven World-Actor gebunden.");
        ImGui.Separator();

        ImGui.TextUnformatted("Companions");
        ImGui.TextDisabled(companionProfileStore.StatusMessage);

        // While the store is not writable, the button is greyed out and cannot report a click.
        ImGui.BeginDisabled(!companionProfileStore.IsWritable);
        if (ImGui.Button("Neuen Companion anlegen"))
        {
            try
            {
                // The editor opens only if CreateProfile returns. If it throws, no editor opens
                // and the message is shown below.
                var profile = companionProfileStore.CreateProfile();
                characterEditorWindow.OpenFor(profile.Id, isNewProfile: true);
                profileActionError = string.Empty;
            }
            catch (Exception exception)
            {
                profileActionError = exception.Message;
            }
        }
        ImGui.EndDisabled();

        if (!string.IsNullOrWhiteSpace(profileActionError))
            ImGui.TextWrapped($"Aktion fehlgeschlagen: {profileActionError}");

        // With no profiles, the method returns early, so the details section below is skipped as
        // well.
        if (companionProfileStore.Profiles.Count == 0)
        {
            ImGui.Spacing();
            ImGui.TextWrapped("Noch existiert kein Companion. Lege hier deinen ersten eigenständigen Begleiter an.");
            return;
        }

        ImGui.Spacing();
        // A snapshot: FindProfile below (tooltip, delete) may load a profile and update its summary.
        foreach (var profile in companionProfileStore.Profiles.ToArray())
        {
            var isSelected = companionProfileStore.SelectedProfileId == profile.Id;
            // Each selectable row leaves room for the square trash button on the same line.
            // Example: 600 px available, a 22 px frame height and 8 px item spacing give a width
            // of 570. Math.Max keeps the width at least 1 when the region is narrower than the
            // button.
            var availableWidth = ImGui.GetContentRegionAvail().X;
            var deleteButtonSize = ImGui.GetFrameHeight();
            var selectableWidth = Math.Max(
                1,
                availableWidth - deleteButtonSize - ImGui.GetStyle().ItemSpacing.X);
            // The character name is appended only when it is set, for example "Name —
            // CharacterName".
            var rowLabel = string.IsNullOrWhiteSpace(profile.CharacterName)
                ? profile.DisplayName
                : $"{profile.DisplayName} — {profile.CharacterName}";
            // The text after "##" is hidden but becomes part of the ImGui ID, so two profiles with
            // the same label still get distinct rows.
            if (ImGui.Selectable($"{rowLabel}##{profile.Id}", isSelected, ImGuiSelectableFlags.None,
                    new Vector2(selectableWidth, 0)))
            {
                try
                {
                    companionProfileStore.SelectProfile(profile.Id);
                    profileActionError = string.Empty;
                }
                catch (Exception exception)
                {
                    profileActionError = exception.Message;
                }
            }

            ImGui.SameLine();
            // The button ID embeds the profile id for the same reason: each row needs its own
            // trash-button identity.
            if (ImGuiComponents.IconButton($"delete_{profile.Id}", FontAwesomeIcon.Trash))
            {
                var io = ImGui.GetIO();
                // Both Ctrl and Shift must be held at the moment of the click. Otherwise the click
                // only writes a hint and opens nothing.
                if (!io.KeyCtrl || !io.KeyShift)
                {
                    profileActionError = "Zum Löschen müssen Strg + Umschalt während des Klicks gedrückt gehalten werden.";
                }
                else
                {
                    OpenDeleteConfirmation(profile.Id, profile.DisplayName);
                }
            }
            // IsItemHovered refers to the last item, the trash button. The block reason is
            // recomputed on every frame the cursor rests there, so the tooltip follows the current
            // state.
            if (ImGui.IsItemHovered())
            {
                var deleteTooltip = "Zum Löschen Strg + Umschalt gedrückt halten und auf den Papierkorb klicken.";
                var existingProfile = companionProfileStore.FindProfile(profile.Id);
                if (existingProfile is not null && TryGetDeleteBlockReason(existingProfile, out var blockReason))
                    deleteTooltip = $"{deleteTooltip}\nDerzeit nicht möglich: {blockReason}";
                ImGui.SetTooltip(deleteTooltip);
            }
        }

        // The details section follows the store's current selection, not the row that was clicked
        // last.
        var selected = companionProfileStore.SelectedProfile;
        if (selected is null)
            return;

        ImGui.Separator();
        ImGui.TextUnformatted(selected.DisplayName);
        // Reads the name from the full profile's Identity, whereas the list rows use the summary's
        // CharacterName.
        ImGui.TextDisabled(string.IsNullOrWhiteSpace(selected.Identity.CharacterName)
            ? "Noch kein Charaktername festgelegt"
            : selected.Identity.CharacterName);

        ImGui.BeginDisabled(!companionProfileStore.IsWritable);
        // Opens the editor without the new-profile flag, so it edits the existing profile.
        if (ImGui.Button("Companion bearbeiten"))
            characterEditorWindow.OpenFor(selected.Id);
        ImGui.EndDisabled();

        ImGui.BeginDisabled(!companionProfileStore.IsWritable);
        // TryGetDeleteBlockReason refuses a profile whose id matches SelectedProfileId, which
        // makes deactivation the step before deleting the selected companion.
        if (ImGui.Button("Companion deaktivieren"))
        {
            try
            {
                companionProfileStore.DeactivateProfile();
                profileActionError = string.Empty;
            }
            catch (Exception exception)
            {
                profileActionError = exception.Message;
            }
        }
        ImGui.EndDisabled();

        ImGui.TextDisabled("Bearbeitung erfolgt in einem separaten Fenster mit Entwurf und Vorschau.");
        ImGui.TextDisabled("Löschen ist nur mit Strg + Umschalt + Klick auf den Papierkorb möglich.");

        ImGui.Spacing();
        ImGui.TextUnformatted("Profilstatus");
        ImGui.BulletText($"Anpassungswerte: {selected.Appearance.CustomizationOptions.Count}");
        ImGui.BulletText($"Belegte Ausrüstungsdaten: {selected.Appearance.EquipmentSlots.Count}");
        // A missing Penumbra block and a block with a blank collection name produce different
        // texts.
        ImGui.BulletText(selected.Penumbra is null
            ? "Penumbra-Collection: nicht zugeordnet"
            : $"Penumbra-Collection: {DisplayUnset(selected.Penumbra.CollectionName)}");

        if (selected.TemplateSource is not null)
        {
            ImGui.Spacing();
            ImGui.TextUnformatted("Vorlage");
            ImGui.TextWrapped($"{DisplayUnset(selected.TemplateSource.SourceDescription)} (Momentaufnahme, kein Live-Link)");
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only values become the placeholder. Any other value is returned
    /// unchanged.
    /// </summary>
    private static string DisplayUnset(string value)
        => string.IsNullOrWhiteSpace(value) ? "Noch nicht festgelegt" : value;

    /// <summary>
    /// Returns true with a reason when deletion must be refused. The checks run in a fixed order
    /// and the first match wins. For example, with the editor open and this profile selected, only
    /// the editor reason is reported. It is called for the tooltip, when the modal opens and again
    /// when deletion is confirmed, because state can change while the modal is open.
    /// </summary>
    private bool TryGetDeleteBlockReason(CompanionProfile profile, out string reason)
    {
        if (!companionProfileStore.IsWritable)
        {
            // The store's own status text serves as the reason while it is read-only.
            reason = companionProfileStore.StatusMessage;
            return true;
        }

        if (characterEditorWindow.IsOpen)
        {
            reason = "Schließe zuerst den Charaktereditor, bevor du einen Companion löschst.";
            return true;
        }

        if (companionProfileStore.SelectedProfileId == profile.Id)
        {
            reason = "Dieser Companion ist aktuell ausgewählt/aktiv. Deaktiviere ihn zuerst, bevor du ihn löschst.";
            return true;
        }

        // Any active actor blocks deletion of every profile, not just the one that actor belongs
        // to.
        if (actorLifecycle.ActiveHandle is not null)
        {
            reason = "Ein Companion-Actor ist derzeit aktiv. Entferne ihn zuerst, bevor du ein Profil löschst.";
            return true;
        }

        if (profile.AutoLoadEnabled || profile.AutoStartEnabled)
        {
            reason = "Dieser Companion ist für Autoload oder Autostart vorgemerkt. Deaktiviere diese Option zuerst.";
            return true;
        }

        // The reason is an empty string whenever false is returned.
        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// Called from inside the Characters tab item, so OpenPopup runs under the same ID stack as the
    /// BeginPopupModal call that follows. The profile must load and pass the block checks.
    /// Otherwise the reason goes to profileActionError and no modal opens.
    /// </summary>
    private void OpenDeleteConfirmation(Guid profileId, string displayName)
    {
        var profile = companionProfileStore.FindProfile(profileId);
        if (profile is null)
        {
            profileActionError = "Das Companion-Profil konnte nicht geladen werden und kann deshalb nicht gelöscht werden.";
            return;
        }

        if (TryGetDeleteBlockReason(profile, out var reason))
        {
            profileActionError = reason;
            return;
        }

        // The display name is stored for the prompt, and deleteProfileError is cleared so an error
        // from an earlier attempt does not show.
        pendingDeleteProfileId = profileId;
        pendingDeleteProfileName = displayName;
        deleteProfileError = string.Empty;
        showDeleteConfirmation = true;
        ImGui.OpenPopup(DeleteProfilePopupId);
    }

    /// <summary>
    /// Runs on every frame the Characters tab is drawn. BeginPopupModal returns false while the
    /// popup is closed, and EndPopup must run only after it returned true.
    /// </summary>
    private void DrawDeleteConfirmationPopup()
    {
        if (!ImGui.BeginPopupModal(DeleteProfilePopupId, ref showDeleteConfirmation,
                ImGuiWindowFlags.AlwaysAutoResize))
        {
            return;
        }

        ImGui.TextWrapped($"Möchtest du den Companion \"{pendingDeleteProfileName}\" wirklich endgültig löschen?");
        ImGui.TextWrapped(
            "Dabei werden auch sein Profil, seine Erinnerungen und sämtliche gespeicherten Gesprächsverläufe aus dem Ætheris-Datenspeicher entfernt. Dieser Vorgang kann nicht rückgängig gemacht werden.");

        if (!string.IsNullOrWhiteSpace(deleteProfileError))
        {
            ImGui.Spacing();
            ImGui.TextWrapped($"Löschen fehlgeschlagen: {deleteProfileError}");
        }

        ImGui.Separator();
        // The confirm button is disabled while the store is read-only. The cancel button stays
        // usable.
        ImGui.BeginDisabled(!companionProfileStore.IsWritable);
        if (ImGui.Button("Ja, endgültig löschen", new Vector2(190, 0)))
        {
            try
            {
                // Existence and block reasons are checked again at confirm time. Each failure
                // throws and lands in deleteProfileError, so the modal stays open with the
                // message.
                var profile = companionProfileStore.FindProfile(pendingDeleteProfileId)
                    ?? throw new InvalidOperationException("Der ausgewählte Companion existiert nicht mehr.");
                if (TryGetDeleteBlockReason(profile, out var blockReason))
                    throw new InvalidOperationException(blockReason);

                // A false result from DeleteProfile is treated the same as a profile that no
                // longer exists.
                if (!companionProfileStore.DeleteProfile(pendingDeleteProfileId))
                    throw new InvalidOperationException("Der ausgewählte Companion existiert nicht mehr.");

                // On success all pending state is cleared before the modal closes, so the next
                // open starts empty.
                profileActionError = string.Empty;
                pendingDeleteProfileId = Guid.Empty;
                pendingDeleteProfileName = string.Empty;
                deleteProfileError = string.Empty;
                showDeleteConfirmation = false;
                ImGui.CloseCurrentPopup();
            }
            catch (Exception exception)
            {
                deleteProfileError = exception.Message;
            }
        }
        ImGui.EndDisabled();
        ImGui.SameLine();
        // Cancelling resets the same fields as success but deletes nothing.
        if (ImGui.Button("Abbrechen", new Vector2(120, 0)))
        {
            pendingDeleteProfileId = Guid.Empty;
            pendingDeleteProfileName = string.Empty;
            deleteProfileError = string.Empty;
            showDeleteConfirmation = false;
            ImGui.CloseCurrentPopup();
        }

        ImGui.EndPopup();
    }

    /// <summary>
    /// Display only: shows the lifecycle manager's provider, availability, state and active handle,
    /// and offers no actions.
    /// </summary>
    private void DrawCompanionTab()
    {
        ImGui.Spacing();

        ImGui.TextUnformatted("Ætheris");
        ImGui.TextWrapped(
            "Dein Eorzean Companion – zentrale Übersicht und späterer Interaktionsbereich.");
        ImGui.Separator();

        ImGui.TextUnformatted("Companion-Status");
        ImGui.BulletText($"Provider: {actorLifecycle.ProviderName}");
        ImGui.BulletText($"Verfügbarkeit: {actorLifecycle.Availability}");
        ImGui.BulletText($"Lifecycle: {actorLifecycle.State}");
        ImGui.TextWrapped(actorLifecycle.ProviderStatus);

        ImGui.Spacing();
        ImGui.TextUnformatted("Aktivität");
        // The handle id is shown only while a handle is registered.
        ImGui.TextWrapped(actorLifecycle.ActiveHandle is null
            ? "Aktuell ist kein Companion-Actor registriert."
            : $"Aktiver Companion-Handle: {actorLifecycle.ActiveHandle.Id}");

        ImGui.Separator();
        ImGui.TextUnformatted("Geplante Companion-Funktionen");
        ImGui.BulletText("Persönlichkeit, Identität und Gedächtnis");
        ImGui.BulletText("Gespräche und situationsabhängige Reaktionen");
        ImGui.BulletText("Follow-, Bewegungs- und Verhaltenssystem");
        ImGui.BulletText("Darstellung und Animationen in der Spielwelt");

        ImGui.Spacing();
        ImGui.TextDisabled(
            "Die sichtbare World-Actor-Implementierung ist derzeit bewusst deaktiviert. Diese Übersicht ist bereits vorbereitet; es wird kein Actor erzeugt.");
    }

    /// <summary>
    /// Shows the lifecycle status and the spawn and despawn buttons, whose outcome appears only
    /// through LastMessage.
    /// </summary>
    private void DrawManagementTab()
    {
        ImGui.Spacing();
        ImGui.TextUnformatted("Companion-Verwaltung");
        ImGui.TextWrapped(
            "Zentrale Stelle für Actor-Provider, Lifecycle und später mehrere Companion-Profile.");
        ImGui.Separator();

        ImGui.TextUnformatted("Actor Provider");
        ImGui.BulletText($"Name: {actorLifecycle.ProviderName}");
        ImGui.BulletText($"Verfügbarkeit: {actorLifecycle.Availability}");
        ImGui.BulletText($"Lifecycle: {actorLifecycle.State}");
        ImGui.TextWrapped(actorLifecycle.ProviderStatus);

        ImGui.Spacing();
        // The disabled scopes are nested. The outer one disables both buttons unless the provider
        // is Available, and the inner one also disables removal while no handle exists. The two
        // EndDisabled calls close the inner scope first, then the outer.
        ImGui.BeginDisabled(actorLifecycle.Availability != ActorProviderAvailability.Available);
        if (ImGui.Button("Companion erstellen"))
            actorLifecycle.TrySpawn();
        ImGui.SameLine();
        ImGui.BeginDisabled(actorLifecycle.ActiveHandle is null);
        if (ImGui.Button("Companion entfernen"))
            actorLifecycle.TryDespawn();
        ImGui.EndDisabled();
        ImGui.EndDisabled();

        ImGui.TextWrapped($"Letzte Aktion: {actorLifecycle.LastMessage}");

        ImGui.Separator();
        ImGui.TextUnformatted("Lifecycle-Schutzmaßnahmen");
        ImGui.BulletText("Gebietswechsel invalidiert den aktiven Actor-Kontext.");
        ImGui.BulletText("Logout invalidiert den aktiven Actor-Kontext.");
        ImGui.BulletText("Beim Plugin-Ende wird die Bereinigung vor dem Provider-Dispose versucht.");
        ImGui.BulletText("Native Allokation und Löschung bleiben deaktiviert.");

        ImGui.Spacing();
        ImGui.TextUnformatted("Weitere Verwaltungsbereiche (vorbereitet)");
        ImGui.BulletText("Companion-Profile und Identitäten");
        ImGui.BulletText("Actor-Provider und Darstellungsmodus");
        ImGui.BulletText("Verhaltensprofile und Prioritäten");
        ImGui.BulletText("Status, Fehler und Lifecycle-Historie");
    }

    /// <summary>
    /// Read-only diagnostics. The probe button replaces nativeSnapshot, and the capture and copy
    /// buttons work from whatever snapshot is current.
    /// </summary>
    private void DrawAnalysisTab()
    {
        ImGui.Separator();
        ImGui.TextUnformatted("Native Object Manager – Diagnose");
        ImGui.TextWrapped(
            "Read-only-Analyse. Keine Actor-Allokation, Löschung oder nativen Speicher-Schreibzugriffe.");

        if (ImGui.Button("Native Object Manager untersuchen"))
        {
            try
            {
                // Any exception from Inspect is turned into an unavailable snapshot that carries
                // the exception type and message. That snapshot also disables the two buttons to
                // the right.
                nativeSnapshot = nativeObjectManagerProbe.Inspect();
            }
            catch (Exception exception)
            {
                nativeSnapshot = NativeObjectManagerSnapshot.Unavailable(
                    "Probe failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        ImGui.SameLine();
        ImGui.BeginDisabled(!nativeSnapshot.Available);
        if (ImGui.Button("Diagnosebericht kopieren"))
            ImGui.SetClipboardText(BuildDiagnosticReport());
        ImGui.EndDisabled();

        ImGui.SameLine();
        ImGui.BeginDisabled(!nativeSnapshot.Available);
        if (ImGui.Button("Native Code-Bytes erfassen"))
        {
            try
            {
                // Capture receives the current snapshot. A failure replaces the report text with
                // the exception type and message instead of propagating.
                nativeCodeReport = NativeCodeSnapshotReader.Capture(nativeSnapshot);
            }
            catch (Exception exception)
            {
                nativeCodeReport = "NATIVE CODE CAPTURE FAILED: " + exception.GetType().Name + ": " +
                                   exception.Message;
            }
        }
        ImGui.EndDisabled();

        ImGui.TextWrapped(nativeSnapshot.Message);
        ImGui.TextWrapped("Native code capture reads up to 1024 bytes per function and 256 bytes per validated first- and second-level helper target. It only reads executable image bytes; it never calls inspected functions.");

        // The address and index details are drawn only for an available snapshot. An unavailable
        // one shows just its message.
        if (nativeSnapshot.Available)
        {
            ImGui.BulletText($"ClientObjectManager: {nativeSnapshot.ClientObjectManagerAddressText}");
            ImGui.BulletText($"BattleCharaMemory: {nativeSnapshot.BattleCharaMemoryAddressText}");
            ImGui.BulletText($"BattleCharaSize: {nativeSnapshot.BattleCharaSize}");
            ImGui.BulletText($"GameObjectManager: {nativeSnapshot.GameObjectManagerAddressText}");
            ImGui.BulletText($"Local player address: {nativeSnapshot.LocalPlayerAddressText}");
            ImGui.BulletText($"Global ObjectIndex: {nativeSnapshot.LocalPlayerObjectIndexText}");
            ImGui.BulletText($"Global slot address: {nativeSnapshot.GlobalSlotAddressText}");
            ImGui.BulletText($"Global slot pointer: {nativeSnapshot.GlobalSlotPointerText}");
            ImGui.BulletText($"Global pointer check: {nativeSnapshot.GlobalPointerMatchText}");
            ImGui.BulletText($"ClientObjectManager index: {nativeSnapshot.ClientManagerIndexText}");
            ImGui.BulletText(
                $"ClientObjectManager entries: {nativeSnapshot.OccupiedClientManagerEntries} / {nativeSnapshot.ClientManagerEntryCapacity} occupied");
            ImGui.BulletText(
                $"Entries matching global Object Table: {nativeSnapshot.ClientManagerGlobalPointerMatches}");

            ImGui.Spacing();
            ImGui.TextUnformatted("Resolved native function addresses");
            ImGui.TextWrapped("Addresses are read from FFXIVClientStructs generated metadata. No function is called here.");
            ImGui.BulletText($"CreateBattleCharacter: {nativeSnapshot.CreateBattleCharacterAddressText}");
            ImGui.BulletText($"GetObjectByIndex: {nativeSnapshot.GetObjectByIndexAddressText}");
            ImGui.BulletText($"GetIndexByObject: {nativeSnapshot.GetIndexByObjectAddressText}");
            ImGui.BulletText($"DeleteObjectByIndex: {nativeSnapshot.DeleteObjectByIndexAddressText}");
            ImGui.BulletText($"CalculateNextAvailableIndex: {nativeSnapshot.CalculateNextAvailableIndexAddressText}");
            // The count is shown out of 5, matching the five function addresses listed above it.
            ImGui.BulletText($"Resolved function addresses: {nativeSnapshot.ResolvedFunctionAddressCount} / 5");

            ImGui.Spacing();
            ImGui.TextUnformatted("ClientObjectManager BattleCharaEntry samples");
            // An empty sample string shows a fixed notice instead of blank space.
            ImGui.TextWrapped(nativeSnapshot.ClientManagerEntrySamples.Length == 0
                ? "No populated BattleCharaEntry records were found."
                : nativeSnapshot.ClientManagerEntrySamples);
        }

        ImGui.Separator();
        ImGui.TextUnformatted("Native-Code-Snapshot");
        ImGui.TextWrapped(nativeCodeReport);

        ImGui.Separator();
        ImGui.TextUnformatted("Lifecycle-Schutzmaßnahmen");
        ImGui.BulletText("Territory changes invalidate the active actor context.");
        ImGui.BulletText("Logout invalidates the active actor context.");
        ImGui.BulletText("Plugin disposal attempts final cleanup before provider disposal.");
        ImGui.BulletText("Native allocation and deletion remain disabled; this probe is read-only.");

        ImGui.Spacing();
        ImGui.TextUnformatted("Forschungsstand");
        ImGui.BulletText("Brio: GPose-oriented actor API; not suitable as a proven world provider.");
        ImGui.BulletText("World actor: lifecycle architecture prepared; native spawn PoC pending.");
        ImGui.BulletText("Next: decode nested helper targets and verify actor initialization, manager registration and pointer resolution.");
    }

    /// <summary>
    /// Handles moving the data directory and the later cleanup of the old folder. The remaining
    /// sections are static text.
    /// </summary>
    private void DrawSettingsTab()
    {
        ImGui.Spacing();
        ImGui.TextUnformatted("Ætheris-Einstellungen");
        ImGui.TextWrapped(
            "Hier werden die globalen und modulbezogenen Einstellungen zusammengeführt.");
        ImGui.Separator();

        ImGui.TextUnformatted("Companion-Datenspeicher");
        ImGui.TextWrapped(
            "Der Datenordner enthält list.json sowie sämtliche Companion-Profile, Erinnerungen und Gesprächsverläufe. Die Plugin-Konfiguration bleibt weiterhin im Dalamud-Verzeichnis.");
        ImGui.TextDisabled($"Aktueller Speicherort: {companionProfileStore.DataDirectory}");
        ImGui.SetNextItemWidth(-1);
        ImGui.InputText(
            "Neuer Datenordner",
            ref dataDirectoryDraft,
            1024);
        ImGui.TextWrapped(
            "Gib einen absoluten Pfad ein, z. B. D:\\Ætheris-Data. Der Zielordner muss leer sein oder darf noch nicht existieren.");
        if (ImGui.Button("Dalamud-Ordner einsetzen"))
            dataDirectoryDraft = companionProfileStore.ConfigurationDirectory;

        // The move button is disabled while the draft is blank. Its label depends on whether the
        // store is currently writable.
        ImGui.BeginDisabled(string.IsNullOrWhiteSpace(dataDirectoryDraft));
        if (ImGui.Button(companionProfileStore.IsWritable ? "Daten sicher verschieben" : "Wiederherstellungsordner verwenden"))
        {
            try
            {
                // Only one old folder can be pending at a time, so a move is refused until the
                // recorded one has been cleaned up.
                if (!string.IsNullOrWhiteSpace(configuration.PreviousCompanionDataDirectory))
                {
                    throw new InvalidOperationException(
                        "Bitte bereinige zuerst die noch registrierte alte Datenquelle, bevor du den Speicherort erneut wechselst.");
                }

                // The old path is read before the change. If ChangeDataDirectory throws, the catch
                // runs before any configuration is written, so nothing is recorded.
                var oldDataDirectory = companionProfileStore.DataDirectory;
                companionProfileStore.ChangeDataDirectory(dataDirectoryDraft);
                // The old folder is recorded only if the path actually changed (compared
                // case-insensitively) and the folder still exists. The backup zip is proposed in
                // its parent directory. For example, old folder C:\A\B gives
                // C:\A\Aetheris-Backup-<timestamp>.zip. For a root path, GetDirectoryName returns
                // null and the old folder itself is used.
                if (!string.Equals(oldDataDirectory, companionProfileStore.DataDirectory, StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(oldDataDirectory))
                {
                    configuration.PreviousCompanionDataDirectory = oldDataDirectory;
                    saveConfiguration(oldDataDirectory);
                    cleanupBackupPath = Path.Combine(
                        Path.GetDirectoryName(oldDataDirectory) ?? oldDataDirectory,
                        $"Aetheris-Backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                }

                // The draft is reset to the path the store now reports, which is not necessarily
                // the text the user typed.
                dataDirectoryDraft = companionProfileStore.DataDirectory;
                dataDirectoryError = string.Empty;
            }
            catch (Exception exception)
            {
                dataDirectoryError = exception.Message;
            }
        }
        ImGui.EndDisabled();

        if (!string.IsNullOrWhiteSpace(dataDirectoryError))
            ImGui.TextWrapped($"Speicherort konnte nicht geändert werden: {dataDirectoryError}");
        ImGui.TextWrapped(companionProfileStore.StatusMessage);

        ImGui.Separator();
        ImGui.TextUnformatted("Alte Datenquelle");
        // The folder statistics below are recomputed on every frame this tab is drawn while an old
        // folder is pending.
        if (string.IsNullOrWhiteSpace(configuration.PreviousCompanionDataDirectory))
        {
            ImGui.TextDisabled("Keine ausstehende alte Datenquelle registriert.");
        }
        else
        {
            ImGui.TextWrapped($"Gesicherte Quelle: {configuration.PreviousCompanionDataDirectory}");
            var oldStatistics = AetherisDataMaintenance.TryGetStatistics(configuration.PreviousCompanionDataDirectory);
            if (oldStatistics.Available)
            {
                ImGui.BulletText($"Ætheris-Dateien: {oldStatistics.FileCount}");
                ImGui.BulletText($"Belegter Speicher: {AetherisDataMaintenance.FormatBytes(oldStatistics.TotalBytes)}");
            }
            else
            {
                ImGui.TextWrapped($"Alte Datenquelle nicht verfügbar: {oldStatistics.Error}");
            }

            // The active folder's statistics are shown only when available. Failures here are not
            // displayed.
            var activeStatistics = AetherisDataMaintenance.TryGetStatistics(companionProfileStore.DataDirectory);
            if (activeStatistics.Available)
            {
                ImGui.BulletText(
                    $"Aktiver Speicher: {activeStatistics.FileCount} Dateien, {AetherisDataMaintenance.FormatBytes(activeStatistics.TotalBytes)}");
            }

            // Opening the modal clears any error from a previous attempt.
            if (ImGui.Button("Alte Datenquelle bereinigen …"))
            {
                cleanupError = string.Empty;
                showCleanupConfirmation = true;
                ImGui.OpenPopup("Alte Ætheris-Datenquelle bereinigen");
            }
        }

        // Drawn in the same tab scope that calls OpenPopup with the same title string, so the two
        // IDs match.
        if (ImGui.BeginPopupModal(
                "Alte Ætheris-Datenquelle bereinigen",
                ref showCleanupConfirmation,
                ImGuiWindowFlags.AlwaysAutoResize))
        {
            ImGui.TextWrapped(
                "Es werden ausschließlich Ætheris-eigene Daten aus der alten Quelle entfernt: list.json, companion-profiles.json und GUID-Companion-Ordner. config.json sowie alle anderen Dateien im Dalamud-Verzeichnis bleiben unangetastet.");
            ImGui.Checkbox("Vorher ein ZIP-Backup erstellen", ref createCleanupBackup);
            if (createCleanupBackup)
            {
                ImGui.SetNextItemWidth(520);
                ImGui.InputText("Backup-Datei", ref cleanupBackupPath, 1024);
            }

            if (!string.IsNullOrWhiteSpace(cleanupError))
                ImGui.TextWrapped($"Bereinigung fehlgeschlagen: {cleanupError}");

            ImGui.Separator();
            if (ImGui.Button("Prüfen und bereinigen"))
            {
                try
                {
                    // The old folder, the active folder and either the backup path or null are
                    // passed to the cleanup call. Only after it returns is the record cleared and
                    // saved with an empty string. If it throws, the record stays, the modal stays
                    // open and the message is shown.
                    AetherisDataMaintenance.CleanupPreviousDataDirectory(
                        configuration.PreviousCompanionDataDirectory,
                        companionProfileStore.DataDirectory,
                        createCleanupBackup ? cleanupBackupPath : null);
                    configuration.PreviousCompanionDataDirectory = string.Empty;
                    saveConfiguration(string.Empty);
                    cleanupError = string.Empty;
                    showCleanupConfirmation = false;
                    ImGui.CloseCurrentPopup();
                }
                catch (Exception exception)
                {
                    cleanupError = exception.Message;
                }
            }
            ImGui.SameLine();
            // Cancelling keeps the pending old folder registered, so the cleanup button remains
            // available.
            if (ImGui.Button("Abbrechen"))
            {
                showCleanupConfirmation = false;
                ImGui.CloseCurrentPopup();
            }
            ImGui.EndPopup();
        }

        // Static placeholder sections. None of them reads or writes configuration.
        ImGui.Separator();
        ImGui.TextUnformatted("Allgemein");
        ImGui.BulletText("Sprache und Darstellung");
        ImGui.BulletText("Startverhalten und Fensteroptionen");

        ImGui.Spacing();
        ImGui.TextUnformatted("Companion-Verhalten");
        ImGui.BulletText("Autonomie- und Reaktionsstufen");
        ImGui.BulletText("Follow-Abstand und Bewegungsverhalten");
        ImGui.BulletText("Gesprächsfrequenz und Benachrichtigungen");

        ImGui.Spacing();
        ImGui.TextUnformatted("Intelligence / KI");
        ImGui.BulletText("Lokale oder externe Modellanbindung");
        ImGui.BulletText("Persönlichkeit, Gedächtnis und Datenschutz");

        ImGui.Spacing();
        ImGui.TextUnformatted("Analyse");
        ImGui.BulletText("Diagnoseumfang und Exportoptionen");
        ImGui.BulletText("Read-only-Sicherheitsoptionen");

        ImGui.Separator();
        ImGui.TextDisabled(
            "Die Einstellungsbereiche sind zunächst strukturelle Platzhalter. Es werden noch keine nicht persistierten Optionen angezeigt oder gespeichert.");
    }

    /// <summary>
    /// Builds the plain-text report copied to the clipboard. The copy button is enabled only for an
    /// available snapshot. The report adds GlobalIndexInRange, which the tab does not show, and
    /// includes nativeCodeReport as last produced, because copying does not run a new capture.
    /// </summary>
    private string BuildDiagnosticReport()
    {
        var builder = new StringBuilder();
        builder.AppendLine("ÆTHERIS – NATIVE OBJECT MANAGER DIAGNOSTICS");
        // The capture time includes the UTC offset, so copied reports from different machines can
        // be compared.
        builder.AppendLine($"Captured: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        builder.AppendLine("Safety: read-only inspection; no native allocation, deletion or memory writes.");
        builder.AppendLine();
        builder.AppendLine("[PLUGIN / ACTOR LIFECYCLE]");
        builder.AppendLine($"Provider: {actorLifecycle.ProviderName}");
        builder.AppendLine($"Availability: {actorLifecycle.Availability}");
        builder.AppendLine($"Lifecycle: {actorLifecycle.State}");
        builder.AppendLine($"Provider status: {actorLifecycle.ProviderStatus}");
        builder.AppendLine($"Last operation: {actorLifecycle.LastMessage}");
        builder.AppendLine();
        builder.AppendLine("[NATIVE OBJECT MANAGER PROBE]");
        builder.AppendLine($"Available: {nativeSnapshot.Available}");
        builder.AppendLine($"Message: {nativeSnapshot.Message}");
        builder.AppendLine($"ClientObjectManager: {nativeSnapshot.ClientObjectManagerAddressText}");
        builder.AppendLine($"BattleCharaMemory: {nativeSnapshot.BattleCharaMemoryAddressText}");
        builder.AppendLine($"BattleCharaSize: {nativeSnapshot.BattleCharaSize}");
        builder.AppendLine($"GameObjectManager: {nativeSnapshot.GameObjectManagerAddressText}");
        builder.AppendLine($"Local player address: {nativeSnapshot.LocalPlayerAddressText}");
        builder.AppendLine($"Global ObjectIndex: {nativeSnapshot.LocalPlayerObjectIndexText}");
        builder.AppendLine($"Global index in range: {nativeSnapshot.GlobalIndexInRange}");
        builder.AppendLine($"Global slot address: {nativeSnapshot.GlobalSlotAddressText}");
        builder.AppendLine($"Global slot pointer: {nativeSnapshot.GlobalSlotPointerText}");
        builder.AppendLine($"Global pointer check: {nativeSnapshot.GlobalPointerMatchText}");
        builder.AppendLine($"ClientObjectManager index: {nativeSnapshot.ClientManagerIndexText}");
        builder.AppendLine($"ClientObjectManager entries: {nativeSnapshot.OccupiedClientManagerEntries} / {nativeSnapshot.ClientManagerEntryCapacity}");
        builder.AppendLine($"Entries matching global Object Table: {nativeSnapshot.ClientManagerGlobalPointerMatches}");
        builder.AppendLine();
        builder.AppendLine("[RESOLVED NATIVE FUNCTION ADDRESSES]");
        builder.AppendLine($"CreateBattleCharacter: {nativeSnapshot.CreateBattleCharacterAddressText}");
        builder.AppendLine($"GetObjectByIndex: {nativeSnapshot.GetObjectByIndexAddressText}");
        builder.AppendLine($"GetIndexByObject: {nativeSnapshot.GetIndexByObjectAddressText}");
        builder.AppendLine($"DeleteObjectByIndex: {nativeSnapshot.DeleteObjectByIndexAddressText}");
        builder.AppendLine($"CalculateNextAvailableIndex: {nativeSnapshot.CalculateNextAvailableIndexAddressText}");
        builder.AppendLine($"Resolved function addresses: {nativeSnapshot.ResolvedFunctionAddressCount} / 5");
        builder.AppendLine();
        builder.AppendLine("[NATIVE CODE SNAPSHOT]");
        builder.AppendLine(nativeCodeReport);
        builder.AppendLine();
        builder.AppendLine("[CLIENT OBJECT MANAGER ENTRY SAMPLES]");
        // Here blank or whitespace-only samples produce the notice, while the on-screen view
        // checks only for an empty string.
        builder.AppendLine(string.IsNullOrWhiteSpace(nativeSnapshot.ClientManagerEntrySamples)
            ? "No populated BattleCharaEntry records were found."
            : nativeSnapshot.ClientManagerEntrySamples);
        builder.AppendLine();
        builder.AppendLine("[SAFETY / INTERPRETATION]");
        builder.AppendLine("No native function was called by the diagnostic probe.");
        builder.AppendLine("CreateBattleCharacter and DeleteObjectByIndex remain unused.");
        builder.AppendLine("Entry.Index, MemoryIndex and global ObjectIndex are distinct index spaces until proven otherwise.");

        return builder.ToString();
    }
}
