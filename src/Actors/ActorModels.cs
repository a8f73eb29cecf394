/*
 * Defines the identity handle of a runtime actor and the result of spawning one, which carries a
 * handle only on success.
 */
using System;

namespace NormeFen.Aetheris.Actors;

/// <summary>
/// Stable handle for a runtime actor.
/// </summary>
internal sealed record ActorHandle(Guid Id, DateTimeOffset CreatedAt);

internal readonly record struct ActorSpawnResult(bool Success, ActorHandle? Handle, string Message)
{
    /// <summary>
    /// A failed result always has a null handle, so callers should check Success before reading
    /// Handle.
    /// </summary>
    public static ActorSpawnResult Failed(string message) => new(false, null, message);
    public static ActorSpawnResult Created(ActorHandle handle) => new(true, handle, "Actor created.");
}
