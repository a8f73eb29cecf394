// Stand-in for Dalamud.Bindings.ImGui (a text-mode recorder, no renderer).
// The side used by the program that plays the plug-in loader: queue input, frame the drawing, read the text.
namespace Dalamud.Bindings.ImGui;

public static class ImGuiHost
{
    /// <summary>Clicks the first enabled button, selectable, tab, checkbox, combo, icon or colour button with this label.</summary>
    public static void QueueClick(string label) => Recorder.Pending.Add(new QueuedInput(InputKind.Click, label));

    /// <summary>Types text into the first enabled single- or multi-line input with this label.</summary>
    public static void QueueText(string label, string text) => Recorder.Pending.Add(new QueuedInput(InputKind.Text, label, Text: text));

    /// <summary>Moves the first enabled slider with this label to the value (clamped to its range).</summary>
    public static void QueueSlide(string label, int value) => Recorder.Pending.Add(new QueuedInput(InputKind.Slide, label, Value: value));

    /// <summary>Hovers the first enabled item with this label, so IsItemHovered right after it is true.</summary>
    public static void QueueHover(string label) => Recorder.Pending.Add(new QueuedInput(InputKind.Hover, label));

    /// <summary>Holds or releases Ctrl and Shift until the next call.</summary>
    public static void SetModifiers(bool ctrl, bool shift)
    {
        Recorder.IO.KeyCtrl = ctrl;
        Recorder.IO.KeyShift = shift;
    }

    /// <summary>The last text passed to ImGui.SetClipboardText, or null.</summary>
    public static string? Clipboard => Recorder.Clipboard;

    /// <summary>Draws an icon button labelled by its id; answers clicks like a button. Used by ImGuiComponents.IconButton.</summary>
    public static bool IconButton(string id, string iconName)
        => Recorder.Clickable($"Icon button: {id} [{iconName}]", id);

    public static void BeginFrame() => Recorder.BeginFrame();

    public static void BeginWindow(string name) => Recorder.BeginWindow(name);

    public static void EndWindow() => Recorder.EndWindow();

    /// <summary>Returns the text of the frame and drops the inputs nothing answered (listed at the end).</summary>
    public static string EndFrame() => Recorder.EndFrame();

    /// <summary>Forgets tabs, combos, popups, modifiers, queued inputs and the clipboard.</summary>
    public static void Reset() => Recorder.Reset();
}
