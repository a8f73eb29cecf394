// Stand-in for Dalamud.Bindings.ImGui (a text-mode recorder, no renderer).
// Enums and the small IO/style objects the plug-in reads.
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

[Flags]
public enum ImGuiSelectableFlags
{
    None = 0,
}

[Flags]
public enum ImGuiWindowFlags
{
    None = 0,
    AlwaysAutoResize = 64,
}

[Flags]
public enum ImGuiColorEditFlags
{
    None = 0,
    NoTooltip = 64,
}

/// <summary>Input state; one shared instance that reflects the modifiers set by the host.</summary>
public sealed class ImGuiIO
{
    public bool KeyCtrl { get; internal set; }
    public bool KeyShift { get; internal set; }
}

/// <summary>Style values used for layout arithmetic.</summary>
public sealed class ImGuiStyle
{
    public Vector2 ItemSpacing { get; set; } = new(8, 4);
}
