/*
 * Defines actor lifecycle states, provider availability levels, and the disposable provider
 * contract for spawning actors, despawning them and handling world invalidation.
 */
using System;

namespace NormeFen.Aetheris.Actors;

internal enum ActorLifecycleState {
    NotCreated,
    SpawnPending,
    Active,
    DespawnPending,
    Destroyed,
    Faulted,
}

internal enum ActorProviderAvailability {
    Available,
    Unavailable,
    Unsupported,
}

internal interface IActorProvider : IDisposable {
    string Name { get; }
    ActorProviderAvailability Availability { get; }
    string StatusMessage { get; }

    ActorSpawnResult TrySpawn();
    /// <summary>
    /// Both methods report success as a bool and pass back a message string through the out
    /// parameter.
    /// </summary>
    bool TryDespawn(ActorHandle handle, out string message);
    bool OnWorldInvalidated(ActorHandle handle, string reason, out string message);
}
