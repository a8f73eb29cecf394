/*
 * Tracks at most one actor obtained from an IActorProvider and keeps a State and LastMessage that
 * callers can show after each operation. TrySpawn and TryDespawn forward to the provider and turn
 * its results and exceptions into lifecycle states instead of letting them escape.
 * Territory-change and logout events from IClientState ask the provider to clean up the held
 * actor. Dispose unsubscribes from those events, attempts a final despawn and then disposes the
 * provider. The handle is cleared only when the provider reports success, so a failed despawn or
 * cleanup leaves it held for a later attempt.
 */
using System;
using Dalamud.Plugin.Services;

namespace NormeFen.Aetheris.Actors;

internal sealed class ActorLifecycleManager : IDisposable
{
    private readonly IActorProvider provider;
    private readonly IClientState clientState;
    /// <summary>
    /// Non-null exactly while the provider holds a spawned actor; every operation checks it before
    /// calling the provider.
    /// </summary>
    private ActorHandle? activeHandle;
    private bool disposed;

    public ActorLifecycleState State { get; private set; }
    public string LastMessage { get; private set; } = "No actor operation has been requested.";
    public ActorHandle? ActiveHandle => activeHandle;

    public ActorLifecycleManager(IActorProvider provider, IClientState clientState)
    {
        this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
        this.clientState = clientState ?? throw new ArgumentNullException(nameof(clientState));

        // These subscriptions are removed in Dispose; without that, the client state would keep
        // calling into a disposed manager.
        clientState.TerritoryChanged += OnTerritoryChanged;
        clientState.Logout += OnLogout;
    }

    public string ProviderName => provider.Name;
    public ActorProviderAvailability Availability => provider.Availability;
    public string ProviderStatus => provider.StatusMessage;

    public bool TrySpawn()
    {
        ThrowIfDisposed();

        // Refuses a second spawn and leaves State unchanged, since the existing actor is still
        // registered.
        if(activeHandle is not null)
        {
            LastMessage = "An Ætheris actor is already registered.";
            return false;
        }
        if(provider.Availability != ActorProviderAvailability.Available)
        {
            State = ActorLifecycleState.NotCreated;
            LastMessage = provider.StatusMessage;
            return false;
        }

        // SpawnPending lasts only while the provider call runs; every path below replaces it.
        State = ActorLifecycleState.SpawnPending;
        try
        {
            var result = provider.TrySpawn();
            // A reported success with no handle is treated as a failure, so the success path never
            // stores a null handle.
            if(!result.Success || result.Handle is null)
            {
                State = ActorLifecycleState.Faulted;
                LastMessage = result.Message;
                return false;
            }

            activeHandle = result.Handle;
            State = ActorLifecycleState.Active;
            LastMessage = result.Message;
            return true;
        }
        catch(Exception exception)
        {
            State = ActorLifecycleState.Faulted;
            LastMessage = "Provider spawn failed: " + exception.Message;
            return false;
        }
    }

    public bool TryDespawn()
    {
        ThrowIfDisposed();

        // With nothing to despawn, the state is reset to NotCreated even if it was Faulted before.
        if(activeHandle is null)
        {
            LastMessage = "There is no active Ætheris actor to despawn.";
            State = ActorLifecycleState.NotCreated;
            return false;
        }

        State = ActorLifecycleState.DespawnPending;
        try
        {
            // On failure the handle is kept, so the caller can retry TryDespawn.
            if(!provider.TryDespawn(activeHandle, out var message))
            {
                State = ActorLifecycleState.Faulted;
                LastMessage = message;
                return false;
            }

            activeHandle = null;
            State = ActorLifecycleState.Destroyed;
            LastMessage = message;
            return true;
        }
        catch(Exception exception)
        {
            State = ActorLifecycleState.Faulted;
            LastMessage = "Provider despawn failed: " + exception.Message;
            return false;
        }
    }

    private void OnTerritoryChanged(uint territoryType)
    {
        InvalidateWorldContext($"territory changed to {territoryType}");
    }

    private void OnLogout(int type, int code)
    {
        InvalidateWorldContext($"logout (type {type}, code {code})");
    }

    private void InvalidateWorldContext(string reason)
    {
        // Events can still arrive during or after disposal, so they are ignored then, as are
        // events that arrive while no actor is held.
        if(disposed || activeHandle is null)
            return;

        try
        {
            State = ActorLifecycleState.DespawnPending;
            if(!provider.OnWorldInvalidated(activeHandle, reason, out var message))
            {
                State = ActorLifecycleState.Faulted;
                LastMessage = "World cleanup failed: " + message;
                return;
            }

            activeHandle = null;
            State = ActorLifecycleState.Destroyed;
            LastMessage = message;
        }
        catch(Exception exception)
        {
            State = ActorLifecycleState.Faulted;
            LastMessage = "World cleanup threw an exception: " + exception.Message;
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls return at once.
        if(disposed)
            return;

        clientState.TerritoryChanged -= OnTerritoryChanged;
        clientState.Logout -= OnLogout;

        // Failures here are recorded in State and LastMessage rather than thrown, so the provider
        // is still disposed below.
        if(activeHandle is not null)
        {
            try
            {
                if(provider.TryDespawn(activeHandle, out var message))
                {
                    activeHandle = null;
                    State = ActorLifecycleState.Destroyed;
                    LastMessage = message;
                }
                else
                {
                    State = ActorLifecycleState.Faulted;
                    LastMessage = "Final cleanup failed: " + message;
                }
            }
            catch(Exception exception)
            {
                State = ActorLifecycleState.Faulted;
                LastMessage = "Final cleanup threw an exception: " + exception.Message;
            }
        }

        // The finally block marks the manager disposed even if the provider's Dispose throws, so
        // later public calls raise ObjectDisposedException.
        try
        {
            provider.Dispose();
        }
        finally
        {
            disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
    }
}
