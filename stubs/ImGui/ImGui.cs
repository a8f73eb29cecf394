// Stand-in for Dalamud.Bindings.ImGui (a text-mode recorder, no renderer).
// Each call records a line for the current frame and answers the inputs queued through ImGuiHost.
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

public static class ImGui
{
    // Tabs

    public static bool BeginTabBar(string id)
    {
        var key = Recorder.Key(id);
        if (!Recorder.TabBars.TryGetValue(key, out var bar))
            Recorder.TabBars[key] = bar = new TabBarState();

        // A click on a tab drawn in the previous frame is applied here, so it shows in this frame.
        if (!Recorder.Disabled)
        {
            var index = Recorder.Pending.FindIndex(input =>
                input.Kind == InputKind.Click && bar.Previous.Any(label => Recorder.Matches(input.Label, label)));
            if (index >= 0)
            {
                var click = Recorder.Pending[index];
                Recorder.Pending.RemoveAt(index);
                bar.Selected = bar.Previous.First(label => Recorder.Matches(click.Label, label));
            }
        }

        bar.Current.Clear();
        bar.OpenedThisFrame = false;
        Recorder.TabBarStack.Push(bar);
        return true;
    }

    public static void EndTabBar()
    {
        // Real ImGui asserts on a mismatched EndTabBar; this stub only records a marker line.
        if (Recorder.TabBarStack.Count == 0)
        {
            Recorder.Line("(unbalanced: EndTabBar without BeginTabBar)", false);
            return;
        }

        var bar = Recorder.TabBarStack.Pop();
        bar.Previous = new List<string>(bar.Current);
        if (bar.Current.Count > 0 && (bar.Selected is null || !bar.Current.Contains(bar.Selected)))
            bar.Selected = bar.Current[0];
    }

    public static bool BeginTabItem(string label)
    {
        // Real ImGui asserts here outside a tab bar; the stub just returns false.
        if (Recorder.TabBarStack.Count == 0)
            return false;

        var bar = Recorder.TabBarStack.Peek();
        bar.Current.Add(label);
        // Only reached by tabs not drawn last frame; BeginTabBar handles the others. Such a click
        // opens the tab from the next frame on if another tab is already open in this one.
        if (Recorder.Take(InputKind.Click, label) is not null)
            bar.Selected = label;
        bar.Selected ??= label;

        var open = bar.Selected == label && !bar.OpenedThisFrame;
        bar.OpenedThisFrame |= open;
        Recorder.Line($"Tab: {Recorder.Visible(label)}{(open ? " (open)" : string.Empty)}");
        Recorder.Item(label);
        if (open)
            Recorder.Scopes.Push(new Scope(ScopeKind.TabItem, label));
        return open;
    }

    public static void EndTabItem() => Recorder.PopScope(ScopeKind.TabItem);

    // Clickable widgets

    public static bool Button(string label, Vector2 size = default)
        => Recorder.Clickable($"Button: {Recorder.Show(label)}", label);

    public static bool SmallButton(string label)
        => Recorder.Clickable($"Small button: {Recorder.Show(label)}", label);

    /// <summary>
    /// Colour, flags and size are ignored and only the id part is written, whereas ImGui draws a
    /// swatch in the given colour.
    /// </summary>
    public static bool ColorButton(string id, ref Vector4 color, ImGuiColorEditFlags flags = ImGuiColorEditFlags.None, Vector2 size = default)
        => Recorder.Clickable($"Colour button: {Recorder.IdPart(id) ?? id}", id);

    /// <summary>A clicked selectable inside an open combo or popup also closes it, as in ImGui.</summary>
    public static bool Selectable(string label, bool selected = false, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None, Vector2 size = default)
    {
        // Flags and size are ignored, so no flag can keep a popup open after a click here.
        var clicked = Recorder.Clickable($"Selectable: {Recorder.Show(label)}{(selected ? " (selected)" : string.Empty)}", label);
        if (clicked)
            Recorder.CloseInnermost();
        return clicked;
    }

    public static bool Checkbox(string label, ref bool value)
    {
        var clicked = Recorder.Take(InputKind.Click, label) is not null;
        if (clicked)
            value = !value;
        Recorder.Line($"Checkbox: [{(value ? "x" : " ")}] {Recorder.Show(label)}");
        Recorder.Item(label);
        return clicked;
    }

    public static bool BeginCombo(string label, string preview)
    {
        var key = Recorder.Key(label);
        var open = Recorder.Combos.GetValueOrDefault(key);
        if (Recorder.Take(InputKind.Click, label) is not null)
            Recorder.Combos[key] = open = !open;
        open &= !Recorder.Disabled;

        Recorder.Line($"Combo: {Recorder.Show(label)} = {preview}{(open ? " (open)" : string.Empty)}");
        Recorder.Item(label);
        if (open)
            Recorder.Scopes.Push(new Scope(ScopeKind.Combo, key));
        return open;
    }

    public static void EndCombo() => Recorder.PopScope(ScopeKind.Combo);

    // Value widgets

    public static bool InputText(string label, ref string value, int maxLength)
    {
        var input = Recorder.Take(InputKind.Text, label);
        if (input is not null)
            value = maxLength > 0 && input.Text.Length > maxLength ? input.Text[..maxLength] : input.Text;
        Recorder.Line($"Input: {Recorder.Show(label)} = \"{value}\"");
        Recorder.Item(label);
        return input is not null;
    }

    public static bool InputTextMultiline(string label, ref string value, int maxLength, Vector2 size = default)
        => InputText(label, ref value, maxLength);

    public static bool SliderInt(string label, ref int value, int min, int max)
    {
        var input = Recorder.Take(InputKind.Slide, label);
        if (input is not null)
            value = Math.Max(min, Math.Min(max, input.Value));
        Recorder.Line($"Slider: {Recorder.Show(label)} = {value} ({min}..{max})");
        Recorder.Item(label);
        return input is not null;
    }

    /// <summary>ABGR packed colour (R in the low byte, A in the high byte) to 0..1 floats.</summary>
    public static Vector4 ColorConvertU32ToFloat4(uint abgr)
        => new((abgr & 0xFF) / 255f, ((abgr >> 8) & 0xFF) / 255f, ((abgr >> 16) & 0xFF) / 255f, ((abgr >> 24) & 0xFF) / 255f);

    // Popups

    public static void OpenPopup(string id) => Recorder.OpenPopups.Add(Recorder.Key(id));

    public static bool BeginPopup(string id)
    {
        var key = Recorder.Key(id);
        if (!Recorder.OpenPopups.Contains(key))
            return false;
        Recorder.Line($"Popup: {id}");
        Recorder.Scopes.Push(new Scope(ScopeKind.Popup, key));
        return true;
    }

    public static bool BeginPopupModal(string name, ref bool open, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        var key = Recorder.Key(name);
        if (!Recorder.OpenPopups.Contains(key))
            return false;
        if (!open)
        {
            Recorder.OpenPopups.Remove(key);
            return false;
        }

        Recorder.Line($"Modal: {Recorder.Visible(name)}");
        Recorder.Scopes.Push(new Scope(ScopeKind.Popup, key));
        return true;
    }

    public static void EndPopup() => Recorder.PopScope(ScopeKind.Popup);

    public static void CloseCurrentPopup() => Recorder.CloseInnermost();

    // Disabled blocks

    public static void BeginDisabled(bool disabled = true) => Recorder.DisabledStack.Push(disabled);

    public static void EndDisabled()
    {
        // Real ImGui asserts when EndDisabled has no matching BeginDisabled; the stub records a
        // marker line instead.
        if (Recorder.DisabledStack.Count > 0)
            Recorder.DisabledStack.Pop();
        else
            Recorder.Line("(unbalanced: EndDisabled without BeginDisabled)", false);
    }

    // Text

    public static void TextUnformatted(string text) => Text("Text: ", text);

    public static void TextWrapped(string text) => Text("Text: ", text);

    public static void TextDisabled(string text) => Text("Disabled text: ", text);

    public static void BulletText(string text) => Text("• ", text);

    private static void Text(string prefix, string text)
    {
        Recorder.Line(prefix + text);
        Recorder.Item(text);
    }

    // Layout (no renderer, so mostly nothing to do)

    public static void Separator() => Recorder.Line("---", false);

    public static void Spacing() { }

    /// <summary>
    /// SameLine writes nothing, so widgets ImGui would place on one row come out as separate
    /// recorded lines.
    /// </summary>
    public static void SameLine() { }

    public static void SetNextItemWidth(float width) { }

    public static void SetItemDefaultFocus() { }

    public static void Columns(int count = 1, string? id = null, bool border = true) { }

    public static void NextColumn() { }

    public static void SetColumnWidth(int index, float width) { }

    /// <summary>
    /// Fixed, unlike ImGui, where this is the space left in the current window.
    /// </summary>
    public static Vector2 GetContentRegionAvail() => new(640, 400);

    /// <summary>
    /// Fixed at 22, whereas ImGui computes it from the font size and the style's frame padding.
    /// </summary>
    public static float GetFrameHeight() => 22f;

    public static ImGuiStyle GetStyle() => Recorder.Style;

    // Input, tooltips, clipboard

    public static ImGuiIO GetIO() => Recorder.IO;

    public static bool IsItemHovered() => Recorder.LastItemHovered;

    public static void SetTooltip(string text) => Recorder.Line("Tooltip: " + text);

    /// <summary>
    /// Stored in the recorder, not on the system clipboard.
    /// </summary>
    public static void SetClipboardText(string text) => Recorder.Clipboard = text;
}
