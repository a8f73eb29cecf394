/*
 * Checks that loading the plugin registers its commands, windows, UI events, IPC subscriptions and
 * client-state events, and that unloading removes all of them. It also checks how the slash
 * command and the open-main-UI callback drive the main window.
 */
namespace Aetheris.Tests;

public sealed class PluginHostTests
{
    [Fact]
    public void LoadRegistersEverythingAndUnloadRemovesIt()
    {
        using var host = new TestHost();

        Assert.Equal("commands 1, windows 2, UI events 2, IPC subscriptions 2, client-state events 2", host.Host.Registrations);
        Assert.Contains("commands 0, windows 0, UI events 0, IPC subscriptions 0, client-state events 0", host.Run("unload"));
    }

    [Fact]
    public void CommandTogglesMainWindowAndOpenMainUiOpensIt()
    {
        using var host = new TestHost();
        const string title = "== Ætheris: Eorzean Companion ==";

        Assert.DoesNotContain(title, host.Frame());
        Assert.Contains(title, host.Frame("/aetheris"));
        // The command toggles whatever arguments follow it, so this second call closes the window.
        // Repeating "openmain" only opens the window, so it stays open.
        Assert.DoesNotContain(title, host.Frame("/aetheris ignored arguments"));
        Assert.Contains(title, host.Frame("openmain"));
        Assert.Contains(title, host.Frame("openmain"));
    }
}
