/*
 * Queries Penumbra over Dalamud IPC for its API version and its collection list, and keeps a
 * sorted read-only copy plus German status texts for display. Refresh runs on construction and
 * again whenever Penumbra signals that it has initialized. Penumbra's disposed signal clears the
 * copy. Collections are fetched through the V5 call first and then a legacy call, and the version
 * through two call names in turn. After Dispose, Refresh does nothing.
 */
using System;
using System.Collections.Generic;
using Dalamud.Plugin;
using Dalamud.Plugin.Ipc;
using Dalamud.Plugin.Services;
using System.Linq;

namespace NormeFen.Aetheris;

/// <summary>
/// Immutable pairing of a collection's Guid and its name, as offered to the rest of the plugin.
/// </summary>
internal sealed record PenumbraCollectionOption
{
    private readonly Guid id;
    private readonly string name;
    public Guid Id
    {
        get
        {
            return id;
        }
        init
        {
            id = value;
        }
    }
    public string Name
    {
        get
        {
            return name;
        }
        init
        {
            name = value;
        }
    }
    public PenumbraCollectionOption(Guid Id, string Name)
    {
        id = Id;
        name = Name;
    }
}

internal sealed class PenumbraIntegration : IDisposable
{
    private readonly IDalamudPluginInterface pluginInterface;
    private readonly IPluginLog log;
    private readonly ICallGateSubscriber<Action> initializedSubscriber;
    private readonly ICallGateSubscriber<Action> disposedSubscriber;
    /// <summary>
    /// Handed out only through the read-only Collections view, which returns this same list, so
    /// readers holding that view see it cleared and refilled in place.
    /// </summary>
    private readonly List<PenumbraCollectionOption> collections = new List<PenumbraCollectionOption>();
    /// <summary>
    /// Set once by Dispose; afterwards Refresh returns at once.
    /// </summary>
    private bool disposed;
    public string StatusMessage { get; private set; } = "Penumbra wurde noch nicht geprüft.";
    public string ApiVersionText { get; private set; } = "API-Version: unbekannt";
    public IReadOnlyList<PenumbraCollectionOption> Collections => collections;
    public bool IsAvailable { get; private set; }
    public PenumbraIntegration(IDalamudPluginInterface pluginInterface, IPluginLog log)
    {
        this.pluginInterface = pluginInterface ?? throw new ArgumentNullException("pluginInterface");
        this.log = log ?? throw new ArgumentNullException("log");
        initializedSubscriber = pluginInterface.GetIpcSubscriber<Action>("Penumbra.Initialized");
        disposedSubscriber = pluginInterface.GetIpcSubscriber<Action>("Penumbra.Disposed");
        // Subscribing before the first Refresh means a Penumbra that loads later still triggers a
        // refresh on its own.
        initializedSubscriber.Subscribe(OnPenumbraInitialized);
        disposedSubscriber.Subscribe(OnPenumbraDisposed);
        Refresh();
    }

    public void Refresh()
    {
        if (disposed)
        {
            return;
        }

        // State is reset before any query, so every failure path below leaves an empty list and
        // IsAvailable false.
        collections.Clear();
        IsAvailable = false;
        ApiVersionText = "API-Version: nicht ermittelt";
        StatusMessage = "Penumbra wird abgefragt …";
        ReadApiVersion();

        // The legacy name is tried only when V5 throws or returns null. The combined message is
        // shown only when both fail.
        if (!TryGetCollections("Penumbra.GetCollections.V5", out var result, out var v5Error))
        {
            log.Debug($"Ætheris Penumbra V5 GetCollections IPC: {v5Error}");
            if (!TryGetCollections("Penumbra.GetCollections", out result, out var legacyError))
            {
                StatusMessage = "Collection-Abfrage fehlgeschlagen. V5: " + v5Error.GetBaseException().Message + " | Legacy: " + legacyError.GetBaseException().Message;
                log.Warning($"Ætheris could not query Penumbra collections. V5: {v5Error}; legacy: {legacyError}");
                return;
            }

            StatusMessage = "Penumbra-Collections wurden über die Legacy-IPC geladen.";
        }
        else
        {
            StatusMessage = "Penumbra-Collections wurden über die aktuelle V5-IPC geladen.";
        }

        if (result == null)
        {
            StatusMessage = "Penumbra hat keine Collection-Liste zurückgegeben.";
            return;
        }

        // Entries with an empty Guid or a blank name are dropped, so a name of "  " is skipped.
        // The rest are sorted case-insensitively by name in the current culture.
        collections.AddRange(result
            .Where(pair => pair.Key != Guid.Empty && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => new PenumbraCollectionOption(pair.Key, pair.Value))
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase));
        IsAvailable = true;
        // Appends the count to whichever V5 or legacy message was set above.
        StatusMessage = StatusMessage + $" {collections.Count} Collections wurden schreibgeschützt eingelesen.";
    }

    /// <summary>
    /// On success, error holds a placeholder exception rather than null, so the out value is
    /// non-null on every path. A null reply counts as a failure with its own message.
    /// </summary>
    private bool TryGetCollections(string ipcName, out Dictionary<Guid, string>? result, out Exception error)
    {
        try
        {
            result = pluginInterface.GetIpcSubscriber<Dictionary<Guid, string>>(ipcName).InvokeFunc();
            if (result == null)
            {
                error = new InvalidOperationException(ipcName + " returned a null collection list.");
                return false;
            }

            error = new InvalidOperationException("No error.");
            return true;
        }
        catch (Exception ex)
        {
            result = null;
            error = ex;
            return false;
        }
    }

    private void ReadApiVersion()
    {
        try
        {
            // The minor part is padded to four digits, so a reply of (5, 3) is shown as "5.0003".
            // If this call throws, the second name is tried.
            var version = pluginInterface.GetIpcSubscriber<(int, int)>("Penumbra.ApiVersion").InvokeFunc();
            ApiVersionText = $"API-Version: {version.Item1}.{version.Item2:D4}";
            return;
        }
        catch (Exception ex)
        {
            log.Debug($"Ætheris Penumbra ApiVersion IPC: {ex}");
        }

        try
        {
            var version = pluginInterface.GetIpcSubscriber<(int, int)>("Penumbra.ApiVersions").InvokeFunc();
            ApiVersionText = $"API-Version: {version.Item1}.{version.Item2:D4}";
        }
        catch (Exception ex)
        {
            // Only reached when both version calls throw.
            ApiVersionText = "API-Version: nicht abfragbar";
            log.Debug($"Ætheris Penumbra ApiVersions compatibility IPC: {ex}");
        }
    }

    private void OnPenumbraInitialized()
    {
        Refresh();
    }

    /// <summary>
    /// Clears the copy without querying again; a later initialized signal repopulates it through
    /// Refresh.
    /// </summary>
    private void OnPenumbraDisposed()
    {
        collections.Clear();
        IsAvailable = false;
        ApiVersionText = "API-Version: nicht verfügbar";
        StatusMessage = "Penumbra wurde beendet oder entladen.";
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Unsubscribe errors are only logged, so Dispose still goes on to clear the list.
        try
        {
            initializedSubscriber.Unsubscribe(OnPenumbraInitialized);
            disposedSubscriber.Unsubscribe(OnPenumbraDisposed);
        }
        catch (Exception ex)
        {
            log.Debug($"Ætheris Penumbra IPC cleanup: {ex}");
        }

        collections.Clear();
    }
}
