// Stand-in for the loader's window system (Dalamud.Interface): windows drawn through the text-mode
// ImGui stand-in.
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface
{
    public enum FontAwesomeIcon
    {
        Trash = 0xF1F8,
    }
}

namespace Dalamud.Interface.Components
{
    public static class ImGuiComponents
    {
        public static bool IconButton(string id, FontAwesomeIcon icon) => ImGuiHost.IconButton(id, icon.ToString());
    }
}

namespace Dalamud.Interface.Windowing
{
    public struct WindowSizeConstraints
    {
        public Vector2 MinimumSize { get; set; }
        public Vector2 MaximumSize { get; set; }
    }

    public abstract class Window(string name)
    {
        internal bool WasOpen;

        public string WindowName { get; set; } = name;
        public bool IsOpen { get; set; }
        public WindowSizeConstraints? SizeConstraints { get; set; }

        public void Toggle() => IsOpen = !IsOpen;
        public abstract void Draw();

        /// <summary>
        /// Called once when an open window has been closed, by its close button or by code.
        /// </summary>
        public virtual void OnClose()
        {
        }
    }

    public sealed class WindowSystem
    {
        private static readonly HashSet<string> CloseRequests = new(StringComparer.Ordinal);
        internal static readonly List<WindowSystem> All = [];
        private readonly List<Window> windows = [];

        public WindowSystem(string? imGuiNamespace = null)
        {
            All.Add(this);
        }

        public IReadOnlyList<Window> Windows => windows;

        public void AddWindow(Window window) => windows.Add(window);
        public void RemoveAllWindows() => windows.Clear();

        /// <summary>
        /// Plays a click on the close button of the named window in the next frame.
        /// </summary>
        internal static void RequestClose(string windowName) => CloseRequests.Add(windowName);

        public void Draw()
        {
            foreach (var window in windows.ToArray())
            {
                if (CloseRequests.Remove(window.WindowName))
                    window.IsOpen = false;

                if (!window.IsOpen && window.WasOpen)
                {
                    window.WasOpen = false;
                    window.OnClose();
                }

                if (!window.IsOpen)
                    continue;

                window.WasOpen = true;
                ImGuiHost.BeginWindow(window.WindowName);
                window.Draw();
                ImGuiHost.EndWindow();
            }
        }
    }
}
