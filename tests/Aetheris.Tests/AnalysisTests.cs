/*
 * Drives the plugin's Analyse tab through a TestHost, clicking its three buttons by their German
 * labels and checking both the rendered frame text and what the copy button leaves on the
 * clipboard. Each test first opens the main window and switches to the tab, and the report and
 * code snapshot only fill in once the probe has run, so the order of clicks matters. Two tests
 * write their own game.json to place objects in slots, and one points function offsets at the test
 * process's own main module, using Linux /proc/self/maps to find executable code inside it.
 */
using System.Diagnostics;

namespace Aetheris.Tests;

public sealed class AnalysisTests
{
    /// <summary>
    /// UI commands for the tab's three buttons; the copy and capture buttons stay disabled until
    /// the probe has run once.
    /// </summary>
    private const string Probe = "click Native Object Manager untersuchen";
    private const string Copy = "click Diagnosebericht kopieren";
    private const string Capture = "click Native Code-Bytes erfassen";

    [Fact]
    public void AnalysisTabProbesCopiesTheReportAndCapturesCode()
    {
        using var host = OpenAnalysisTab(new TestHost());

        // Before any probe, both dependent buttons render with the (disabled) suffix and the
        // clipboard holds nothing.
        var frame = host.Frame(Copy, Capture);
        Assert.Contains("  Button: Diagnosebericht kopieren (disabled)", frame);
        Assert.Contains("  Button: Native Code-Bytes erfassen (disabled)", frame);
        Assert.Contains("Text: Probe has not been run yet.", frame);
        Assert.Equal("(clipboard empty)", host.Run("clipboard"));

        frame = host.Frame(Probe);
        // The trailing newline checks that the copy button line now ends without the (disabled)
        // suffix. The probe prints the global index both in decimal and in hex, so 201 appears as
        // 0x00C9.
        Assert.Contains("  Button: Diagnosebericht kopieren\n", frame);
        Assert.Contains("Text: Read-only inspection completed.", frame);
        Assert.Contains("  • Global ObjectIndex: 201 (0x00C9)", frame);
        Assert.Contains("  • Global pointer check: MATCH", frame);
        Assert.Contains("  • ClientObjectManager index: 0 (0x00000000)", frame);
        Assert.Contains("  • ClientObjectManager entries: 2 / 100 occupied", frame);
        Assert.Contains("  • Entries matching global Object Table: 2", frame);
        Assert.Contains("  • Resolved function addresses: 5 / 5", frame);
        Assert.Contains("Array[3] Entry.Index=7, MemoryIndex=2, ObjectKind=2", frame);

        // Copy places the last probe's report on the clipboard; its snapshot section still says no
        // bytes were captured, because capture has not been clicked yet.
        host.Frame(Copy);
        var report = host.Run("clipboard");
        Assert.StartsWith("ÆTHERIS – NATIVE OBJECT MANAGER DIAGNOSTICS\n", report);
        Assert.Contains("Provider: Native World Actor\nAvailability: Unsupported\nLifecycle: NotCreated\n", report);
        Assert.Contains("Available: True\n", report);
        Assert.Contains("Global ObjectIndex: 201 (0x00C9)\nGlobal index in range: True\n", report);
        Assert.Contains("Global pointer check: MATCH\nClientObjectManager index: 0 (0x00000000)\nClientObjectManager entries: 2 / 100\n", report);
        Assert.Contains("[NATIVE CODE SNAPSHOT]\nNative code bytes have not been captured.\n", report);

        // Capture runs after copy here, so the snapshot is looked for in the frame and not in the
        // report that was already copied.
        host.Frame(Capture);
        Assert.Contains("Text: ÆTHERIS – READ-ONLY NATIVE CODE SNAPSHOT", host.Frame());
    }

    [Fact]
    public void ProbeIsPausedInGPoseAndRefusedWhenLoggedOut()
    {
        using var host = OpenAnalysisTab(new TestHost());
        host.Frame(Probe);

        // GPose is switched on in the same frame as the probe click, so the probe is refused, the
        // earlier result disappears from the frame and copy goes back to disabled.
        var frame = host.Frame("gpose on", Probe);
        Assert.Contains("Text: Read-only native inspection is paused during GPose.", frame);
        Assert.Contains("  Button: Diagnosebericht kopieren (disabled)", frame);
        Assert.DoesNotContain("Global pointer check", frame);

        // Leaving GPose and logging out before probing gives the logged-out refusal instead, and
        // capture stays disabled.
        frame = host.Frame("gpose off", "logout 1 0", Probe);
        Assert.Contains("Text: Not logged in.", frame);
        Assert.Contains("  Button: Native Code-Bytes erfassen (disabled)", frame);
    }

    [Fact]
    public void ProbeReportsAMismatchedSlotAndAnUnmappedLocalPlayer()
    {
        var directory = TestHost.NewDirectory();
        try
        {
            // Slot 201 holds another object, and the client manager holds only that one.
            var state = WriteGameState(directory, """
                "battleCharas": [ { "position": 5, "object": "guard", "index": 3, "memoryIndex": 4, "objectKind": 2 } ],
                "indexSorted": { "201": "guard", "300": "local" }
                """);
            // The local player still claims slot 201 through WriteGameState, but that slot holds
            // the guard and the local object sits at 300, so the pointer check fails and the
            // client manager has no index for the player. No functionOffsets are given, so none of
            // the five functions resolve, and the guard's position 5 shows up as Array[5].
            using var host = OpenAnalysisTab(new TestHost(state));

            var frame = host.Frame(Probe);
            Assert.Contains("  • Global ObjectIndex: 201 (0x00C9)", frame);
            Assert.Contains("  • Global pointer check: MISMATCH", frame);
            Assert.Contains("  • ClientObjectManager index: Not mapped by ClientObjectManager (0xFFFFFFFF)", frame);
            Assert.Contains("  • ClientObjectManager entries: 1 / 100 occupied", frame);
            Assert.Contains("  • Resolved function addresses: 0 / 5", frame);
            Assert.Contains("Array[5] Entry.Index=3, MemoryIndex=4, ObjectKind=2", frame);
            Assert.Contains("GlobalObjectIndex=201", frame);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void CaptureReadsInsideTheMainModuleAndRefusesOutsideIt()
    {
        // The test process's own main module serves as the target module, so the capture can read
        // real memory at a known offset.
        using var process = Process.GetCurrentProcess();
        var module = process.MainModule!;
        var moduleBase = (long)module.BaseAddress;
        var inside = ExecutableOffset(module.FileName, moduleBase, moduleBase + module.ModuleMemorySize);
        // One byte past the module would already be outside; adding 0x1000 to the module size puts
        // this offset clearly beyond the end, so the capture must refuse it.
        var outside = (long)module.ModuleMemorySize + 0x1000;
        var directory = TestHost.NewDirectory();
        try
        {
            // With $$, doubled braces are the interpolation holes and single braces stay JSON, so
            // each offset is written as a hex string such as "0x1A000". GetIndexByObject gets no
            // offset at all and must report an unresolved null address.
            var state = WriteGameState(directory, $$"""
                "indexSorted": { "201": "local" },
                "functionOffsets": { "createBattleCharacter": "0x{{inside:X}}", "getObjectByIndex": "0x{{outside:X}}" }
                """);
            using var host = OpenAnalysisTab(new TestHost(state));

            host.Frame(Probe);
            host.Frame(Capture);
            host.Frame(Copy);
            var report = host.Run("clipboard");
            Assert.Contains("ÆTHERIS – READ-ONLY NATIVE CODE SNAPSHOT\n", report);
            Assert.Contains(
                $"[CreateBattleCharacter]\nAddress: 0x{moduleBase + inside:X}\nRVA: 0x{inside:X}\nStatus: READ\n", report);
            // A full 1024-byte read fits because ExecutableOffset only accepts a mapping at least
            // that long.
            Assert.Contains("Bytes captured: 1024\n", report);
            Assert.Contains(
                $"[GetObjectByIndex]\nAddress: 0x{moduleBase + outside:X}\nStatus: REFUSED – target is outside the current main module.\n", report);
            Assert.Contains("[GetIndexByObject]\nStatus: unresolved (null address)\n", report);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    private static TestHost OpenAnalysisTab(TestHost host)
    {
        // Opens the main window and switches to the Analyse tab, then returns the same host so
        // callers can hold it in a using declaration.
        host.Frame("openmain");
        host.Frame("click Analyse");
        return host;
    }

    /// <summary>
    /// A logged-in game state with the local player at slot 201 and the given "native" members.
    /// </summary>
    private static string WriteGameState(string directory, string nativeMembers)
    {
        // nativeMembers is spliced between the braces of the native object, so callers pass bare
        // JSON members without braces of their own; $$ keeps the single braces literal.
        var path = Path.Combine(directory, "game.json");
        File.WriteAllText(path, $$"""
            { "loggedIn": true, "localPlayer": { "objectIndex": 201, "customize": [] },
              "native": { {{nativeMembers}} } }
            """);
        return path;
    }

    /// <summary>
    /// Offset from the module base of an executable mapping of the main module file that lies
    /// within the module's bounds, as /proc/self/maps lists it.
    /// </summary>
    private static long ExecutableOffset(string? fileName, long moduleBase, long moduleEnd)
    {
        // Each maps line lists the address range, permissions, offset, device, inode and path.
        // Lines with fewer than six fields have no path and are skipped, fields[1][2] is the
        // execute flag (the x in r-xp), and the path must match the module's file name exactly.
        foreach (var line in File.ReadLines("/proc/self/maps"))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 6 || fields[1][2] != 'x' || !line.EndsWith(" " + fileName, StringComparison.Ordinal))
                continue;
            var range = fields[0].Split('-');
            var start = Convert.ToInt64(range[0], 16);
            var end = Convert.ToInt64(range[1], 16);
            // With a base of 0x400000, a mapping 0x401000-0x402000 returns 0x1000. The mapping
            // must lie wholly inside the module and span at least 1024 bytes, so that a full
            // capture stays within it.
            if (start >= moduleBase && end <= moduleEnd && end - start >= 1024)
                return start - moduleBase;
        }

        // Reached only when no mapping qualifies, so the test fails before any host is started.
        throw new InvalidOperationException($"No executable mapping of {fileName} inside the main module.");
    }
}
