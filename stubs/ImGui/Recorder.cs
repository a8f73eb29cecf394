// Stand-in for Dalamud.Bindings.ImGui (a text-mode recorder, no renderer).
// The single global context: queued inputs, remembered widget state and the text of the current frame.
using System.Text;

namespace Dalamud.Bindings.ImGui;

internal enum InputKind { Click, Text, Slide, Hover }

internal sealed record QueuedInput(InputKind Kind, string Label, string Text = "", int Value = 0)
{
    public override string ToString() => Kind switch
    {
        InputKind.Click => $"click \"{Label}\"",
        InputKind.Text => $"text \"{Label}\" = \"{Text}\"",
        InputKind.Slide => $"slide \"{Label}\" = {Value}",
        _ => $"hover \"{Label}\"",
    };
}

internal enum ScopeKind { TabItem, Combo, Popup }

internal sealed record Scope(ScopeKind Kind, string Key);

internal sealed class TabBarState
{
    public string? Selected;
    public bool OpenedThisFrame;
    public List<string> Previous = new();
    public List<string> Current = new();
}

internal static class Recorder
{
    public static readonly List<QueuedInput> Pending = new();
    public static readonly Dictionary<string, TabBarState> TabBars = new();
    public static readonly Dictionary<string, bool> Combos = new();
    public static readonly HashSet<string> OpenPopups = new();
    public static readonly Stack<TabBarState> TabBarStack = new();
    public static readonly Stack<Scope> Scopes = new();
    public static readonly Stack<bool> DisabledStack = new();
    public static readonly ImGuiIO IO = new();
    public static readonly ImGuiStyle Style = new();
    private static readonly StringBuilder Frame = new();
    private static string? window;
    public static bool LastItemHovered;
    public static string? Clipboard;

    public static bool Disabled => DisabledStack.Contains(true);

    /// <summary>
    /// State key: window name, the open tab items (each pushes its own ID scope) and the id.
    /// </summary>
    public static string Key(string id) => string.Join(
        "\n",
        [window ?? string.Empty, .. Scopes.Where(scope => scope.Kind == ScopeKind.TabItem).Reverse().Select(scope => scope.Key), id]);

    public static string Visible(string label)
    {
        var index = label.IndexOf("##", StringComparison.Ordinal);
        return index < 0 ? label : label[..index];
    }

    public static string? IdPart(string label)
    {
        var index = label.IndexOf("##", StringComparison.Ordinal);
        return index < 0 ? null : label[(index + 2)..];
    }

    /// <summary>Visible label, followed by " [##id]" when the label has an id part.</summary>
    public static string Show(string label)
        => IdPart(label) is { } id ? $"{Visible(label)} [##{id}]" : label;

    /// <summary>Input label against widget label: visible part, full label or id part; "x*" matches by prefix.</summary>
    public static bool Matches(string input, string label)
    {
        string?[] candidates = [Visible(label), label, IdPart(label)];
        if (input.EndsWith('*'))
        {
            var prefix = input[..^1];
            return candidates.Any(candidate => candidate is not null && candidate.StartsWith(prefix, StringComparison.Ordinal));
        }

        return candidates.Any(candidate => candidate == input);
    }

    /// <summary>Removes and returns the first queued input of this kind for this label, unless disabled.</summary>
    public static QueuedInput? Take(InputKind kind, string label)
    {
        if (Disabled)
            return null;
        var index = Pending.FindIndex(input => input.Kind == kind && Matches(input.Label, label));
        if (index < 0)
            return null;
        var found = Pending[index];
        Pending.RemoveAt(index);
        return found;
    }

    /// <summary>Marks the widget just drawn as the last item; a queued hover for it makes IsItemHovered true.</summary>
    public static void Item(string label) => LastItemHovered = Take(InputKind.Hover, label) is not null;

    /// <summary>Records one line, indented by nesting, with " (disabled)" while disabled. Newlines become "\n".</summary>
    public static void Line(string text, bool markDisabled = true)
    {
        Frame.Append(' ', Scopes.Count * 2).Append(text.ReplaceLineEndings("\\n"));
        if (markDisabled && Disabled)
            Frame.Append(" (disabled)");
        Frame.Append('\n');
    }

    /// <summary>Shared path for widgets that only answer clicks.</summary>
    public static bool Clickable(string caption, string label)
    {
        var clicked = Take(InputKind.Click, label) is not null;
        Line(caption);
        Item(label);
        return clicked;
    }

    public static void PopScope(ScopeKind kind)
    {
        if (Scopes.Count > 0 && Scopes.Peek().Kind == kind)
            Scopes.Pop();
        else
            Line($"(unbalanced: End of {kind} without Begin)", false);
    }

    /// <summary>Closes the innermost open combo or popup (CloseCurrentPopup, or a clicked selectable inside it).</summary>
    public static void CloseInnermost()
    {
        var scope = Scopes.FirstOrDefault(item => item.Kind != ScopeKind.TabItem);
        if (scope?.Kind == ScopeKind.Combo)
            Combos[scope.Key] = false;
        else if (scope?.Kind == ScopeKind.Popup)
            OpenPopups.Remove(scope.Key);
    }

    public static void BeginFrame()
    {
        Frame.Clear();
        ClearNesting();
        window = null;
        LastItemHovered = false;
    }

    public static void BeginWindow(string name)
    {
        if (window is not null)
            EndWindow();
        window = name;
        Frame.Append("== ").Append(name).Append(" ==\n");
    }

    public static void EndWindow()
    {
        if (Scopes.Count + DisabledStack.Count + TabBarStack.Count > 0)
            Line($"(unbalanced: {Scopes.Count} open scope(s), {DisabledStack.Count} BeginDisabled, {TabBarStack.Count} tab bar(s))", false);
        ClearNesting();
        window = null;
    }

    public static string EndFrame()
    {
        if (window is not null)
            EndWindow();
        ClearNesting();
        foreach (var input in Pending)
            Frame.Append("(nothing answered: ").Append(input).Append(")\n");
        Pending.Clear();
        var text = Frame.ToString();
        Frame.Clear();
        return text;
    }

    public static void Reset()
    {
        Pending.Clear();
        TabBars.Clear();
        Combos.Clear();
        OpenPopups.Clear();
        ClearNesting();
        Frame.Clear();
        window = null;
        LastItemHovered = false;
        Clipboard = null;
        IO.KeyCtrl = false;
        IO.KeyShift = false;
    }

    private static void ClearNesting()
    {
        Scopes.Clear();
        DisabledStack.Clear();
        TabBarStack.Clear();
    }
}
