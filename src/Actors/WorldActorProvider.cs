/*
 * Actor provider that always reports Unsupported and never allocates anything. StatusMessage and
 * TrySpawn run the same ordered checks (login, local player, GPose, PvP) only to choose a message,
 * and every path through TrySpawn returns a failure. Despawn and invalidation return messages
 * without touching the handle, and Dispose has nothing to release.
 */
using System;
using Dalamud.Plugin.Services;

namespace NormeFen.Aetheris.Actors;

/// <summary>
/// Placeholder for a native world-actor provider. It intentionally refuses to allocate until the
/// native GameObject contract has a tested in-game proof of concept.
/// </summary>
internal sealed class WorldActorProvider : IActorProvider, IDisposable
{
    private readonly IClientState clientState;
    private readonly IObjectTable objectTable;

    public WorldActorProvider(IClientState clientState, IObjectTable objectTable)
    {
        this.clientState = clientState ?? throw new ArgumentNullException(nameof(clientState));
        this.objectTable = objectTable ?? throw new ArgumentNullException(nameof(objectTable));
    }

    public string Name => "Native World Actor";

    /// <summary>
    /// The availability is fixed regardless of session state; only StatusMessage varies.
    /// </summary>
    public ActorProviderAvailability Availability => ActorProviderAvailability.Unsupported;

    public string StatusMessage
    {
        get
        {
            // Same order as TrySpawn, so both report the first failing condition.
            if (!this.clientState.IsLoggedIn)
                return "Waiting for an active game session. Native world actor creation is not enabled.";

            if (this.objectTable.LocalPlayer is null)
                return "The local player object is not available. Native world actor creation is not enabled.";

            if (this.clientState.IsGPosing)
                return "GPose is active. The future world provider will only operate in the normal world.";

            if (this.clientState.IsPvP)
                return "PvP is active. World actor creation is blocked in PvP.";

            return "Native world actor creation is intentionally disabled. Allocation, initialization, rendering and cleanup still require a verified in-game PoC.";
        }
    }

    public ActorSpawnResult TrySpawn()
    {
        if (!this.clientState.IsLoggedIn)
            return ActorSpawnResult.Failed("Cannot spawn: the player is not logged in.");

        if (this.objectTable.LocalPlayer is null)
            return ActorSpawnResult.Failed("Cannot spawn: Dalamud has no local player object.");

        if (this.clientState.IsGPosing)
            return ActorSpawnResult.Failed("Cannot spawn: GPose is active. Ætheris targets the normal world.");

        if (this.clientState.IsPvP)
            return ActorSpawnResult.Failed("Cannot spawn: PvP is active.");

        // Reached only when every check passes, and it still fails.
        return ActorSpawnResult.Failed("Native spawning is still disabled. No native memory has been allocated or modified.");
    }

    public bool TryDespawn(ActorHandle handle, out string message)
    {
        // The handle is ignored, and false signals that nothing was despawned.
        message = "This provider has not allocated a native actor. No native cleanup was necessary.";
        return false;
    }

    public bool OnWorldInvalidated(ActorHandle handle, string reason, out string message)
    {
        message = $"World context invalidated ({reason}); this provider owns no native actor.";
        // The handle is ignored here too, but unlike TryDespawn this returns true with the reason
        // echoed in the message.
        return true;
    }

    /// <summary>
    /// Empty because the provider holds no native memory or subscriptions.
    /// </summary>
    public void Dispose()
    {
    }
}
