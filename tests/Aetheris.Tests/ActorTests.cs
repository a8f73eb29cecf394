/*
 * Checks the companion-actor feature at two levels: through TestHost, which takes host commands
 * such as openmain, click and logout and returns the rendered frame as text to search, and
 * directly on ActorLifecycleManager with a scripted TestProvider. The lifecycle tests pin the
 * moves between NotCreated, Active, Destroyed and Faulted, the LastMessage left after each call,
 * and the exact calls that reach the provider, while the UI tests check that GPose, PvP and logout
 * change the shown session status.
 */
using Dalamud.Plugin.Services;
using NormeFen.Aetheris.Actors;

namespace Aetheris.Tests;

public sealed class ActorTests
{
    /// <summary>
    /// Shown while logged in outside GPose and PvP; the test expects it back once PvP is switched
    /// off, so the status follows the current session flags rather than keeping the last one.
    /// </summary>
    private const string SessionStatus = "Text: Native world actor creation is intentionally disabled.";

    [Fact]
    public void CompanionTabShowsActorStatusThatFollowsTheSession()
    {
        using var host = new TestHost();

        var frame = host.Frame("openmain");
        Assert.Contains("Tab: Companion (open)", frame);
        Assert.Contains("  • Provider: Native World Actor", frame);
        Assert.Contains("  • Verfügbarkeit: Unsupported", frame);
        Assert.Contains("  • Lifecycle: NotCreated", frame);
        Assert.Contains(SessionStatus, frame);
        Assert.Contains("Text: Aktuell ist kein Companion-Actor registriert.", frame);

        // Frame can take several commands and the host keeps its state between calls, so GPose
        // stays on until the next frame's gpose off.
        Assert.Contains("Text: GPose is active. The future world provider", host.Frame("gpose on"));
        Assert.Contains("Text: PvP is active. World actor creation is blocked in PvP.", host.Frame("gpose off", "pvp on"));
        Assert.Contains(SessionStatus, host.Frame("pvp off"));
        // logout 1 0 passes type 1 and code 0 to the client state's LogOut.
        Assert.Contains("Text: Waiting for an active game session.", host.Frame("logout 1 0"));
    }

    [Fact]
    public void ManagementTabKeepsSpawnDisabledAndWorldResetsWithoutActorLeaveTheState()
    {
        using var host = new TestHost();
        host.Frame("openmain");
        host.Frame("click Verwaltung");

        // Both buttons are disabled, so their queued clicks are never taken and the frame reports
        // them as unanswered instead of acting on them.
        var frame = host.Frame("click Companion erstellen", "click Companion entfernen");
        Assert.Contains("Tab: Verwaltung (open)", frame);
        Assert.Contains("  • Name: Native World Actor", frame);
        Assert.Contains("  Button: Companion erstellen (disabled)", frame);
        Assert.Contains("  Button: Companion entfernen (disabled)", frame);
        Assert.Contains("(nothing answered: click \"Companion erstellen\")", frame);
        Assert.Contains("(nothing answered: click \"Companion entfernen\")", frame);

        // With no actor registered, a territory change and a logout leave the lifecycle at
        // NotCreated and do not replace the last-action text.
        frame = host.Frame("territory 132", "logout 1 2");
        Assert.Contains("  • Lifecycle: NotCreated", frame);
        Assert.Contains("Text: Letzte Aktion: No actor operation has been requested.", frame);
        Assert.Contains("Text: Waiting for an active game session.", frame);
    }

    [Fact]
    public void SpawnIsRefusedWhileUnavailableOrAlreadyActiveAndDespawnDestroys()
    {
        var provider = new TestProvider { Availability = ActorProviderAvailability.Unavailable };
        using var lifecycle = new ActorLifecycleManager(provider, new ClientState());

        // Refused while unavailable without reaching the provider's TrySpawn, as the final Calls
        // check shows; LastMessage takes the provider's StatusMessage.
        Assert.False(lifecycle.TrySpawn());
        Assert.Equal(ActorLifecycleState.NotCreated, lifecycle.State);
        Assert.Equal("test provider status", lifecycle.LastMessage);

        provider.Availability = ActorProviderAvailability.Available;
        Assert.True(lifecycle.TrySpawn());
        Assert.Equal(ActorLifecycleState.Active, lifecycle.State);
        var handle = Assert.IsType<ActorHandle>(lifecycle.ActiveHandle);
        Assert.Equal("Actor created.", lifecycle.LastMessage);

        // A second spawn while Active is refused and keeps the same handle, so only one actor is
        // registered at a time.
        Assert.False(lifecycle.TrySpawn());
        Assert.Equal(ActorLifecycleState.Active, lifecycle.State);
        Assert.Same(handle, lifecycle.ActiveHandle);
        Assert.Equal("An Ætheris actor is already registered.", lifecycle.LastMessage);

        Assert.True(lifecycle.TryDespawn());
        Assert.Equal(ActorLifecycleState.Destroyed, lifecycle.State);
        Assert.Null(lifecycle.ActiveHandle);
        // Neither refused spawn reached the provider, so exactly one spawn and one despawn were
        // recorded.
        Assert.Equal(["spawn", "despawn"], provider.Calls);

        // With nothing active a despawn fails and the state moves from Destroyed back to
        // NotCreated.
        Assert.False(lifecycle.TryDespawn());
        Assert.Equal(ActorLifecycleState.NotCreated, lifecycle.State);
        Assert.Equal("There is no active Ætheris actor to despawn.", lifecycle.LastMessage);
    }

    [Fact]
    public void TerritoryChangeAndLogoutInvalidateTheActiveActorAndAFailedCleanupKeepsTheHandle()
    {
        var provider = new TestProvider();
        var clientState = new ClientState { IsLoggedIn = true };
        using var lifecycle = new ActorLifecycleManager(provider, clientState);

        lifecycle.TrySpawn();
        clientState.ChangeTerritory(132);
        Assert.Equal(ActorLifecycleState.Destroyed, lifecycle.State);
        Assert.Null(lifecycle.ActiveHandle);
        // The message is the provider's out message: "cleared: " plus a reason built from the new
        // territory id, 132 here.
        Assert.Equal("cleared: territory changed to 132", lifecycle.LastMessage);

        lifecycle.TrySpawn();
        clientState.LogOut(1, 2);
        Assert.Equal(ActorLifecycleState.Destroyed, lifecycle.State);
        Assert.Null(lifecycle.ActiveHandle);
        // The reason is built from LogOut's two arguments, type 1 and code 2.
        Assert.Equal("cleared: logout (type 1, code 2)", lifecycle.LastMessage);

        lifecycle.TrySpawn();
        var handle = lifecycle.ActiveHandle;
        provider.InvalidationSucceeds = false;
        clientState.ChangeTerritory(129);
        // When OnWorldInvalidated returns false the manager enters Faulted, keeps the same handle
        // and prefixes the provider's message with "World cleanup failed: ".
        Assert.Equal(ActorLifecycleState.Faulted, lifecycle.State);
        Assert.Same(handle, lifecycle.ActiveHandle);
        Assert.Equal("World cleanup failed: cleared: territory changed to 129", lifecycle.LastMessage);

        // The kept handle blocks a new spawn until a despawn succeeds.
        Assert.False(lifecycle.TrySpawn());
        Assert.True(lifecycle.TryDespawn());
        Assert.Null(lifecycle.ActiveHandle);
    }

    [Fact]
    public void DisposeUnsubscribesThenDespawnsAndDisposesTheProvider()
    {
        var provider = new TestProvider();
        var clientState = new ClientState { IsLoggedIn = true };
        // Not in a using block, because the test disposes it itself, twice.
        var lifecycle = new ActorLifecycleManager(provider, clientState);
        lifecycle.TrySpawn();

        lifecycle.Dispose();
        Assert.Equal(0, clientState.HandlerCount);
        Assert.Equal(ActorLifecycleState.Destroyed, lifecycle.State);
        Assert.Null(lifecycle.ActiveHandle);

        // The second Dispose does nothing more: the provider sees no further despawn or dispose.
        lifecycle.Dispose();
        Assert.Equal(["spawn", "despawn", "dispose"], provider.Calls);
        Assert.Throws<ObjectDisposedException>(() => lifecycle.TrySpawn());
    }

    private sealed class TestProvider : IActorProvider
    {
        public ActorProviderAvailability Availability { get; set; } = ActorProviderAvailability.Available;
        public bool InvalidationSucceeds { get; set; } = true;
        public List<string> Calls { get; } = [];
        public string Name => "Test provider";
        public string StatusMessage => "test provider status";

        /// <summary>
        /// Always succeeds, with a new handle carrying a fresh Guid and the Unix epoch as its time.
        /// </summary>
        public ActorSpawnResult TrySpawn()
        {
            Calls.Add("spawn");
            return ActorSpawnResult.Created(new ActorHandle(Guid.NewGuid(), DateTimeOffset.UnixEpoch));
        }

        public bool TryDespawn(ActorHandle handle, out string message)
        {
            Calls.Add("despawn");
            message = "despawned";
            return true;
        }

        /// <summary>
        /// Records the call and returns InvalidationSucceeds, so a test can force the
        /// failed-cleanup path.
        /// </summary>
        public bool OnWorldInvalidated(ActorHandle handle, string reason, out string message)
        {
            Calls.Add("invalidated");
            message = "cleared: " + reason;
            return InvalidationSucceeds;
        }

        public void Dispose() => Calls.Add("dispose");
    }
}
