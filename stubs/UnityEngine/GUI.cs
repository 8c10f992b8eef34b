// Stand-in for the Unity engine's immediate-mode GUI, which these machines lack. A plain layout: the
// window function is called, each control takes one fixed-height row below the title, and toolbar
// cells split their row. A click from Host.Click acts on the enabled control under it; each control
// drawn is recorded in Host.Drawn.
using System;

namespace UnityEngine
{
    public class GUISkin : Object { }

    public sealed class GUILayoutOption
    {
        internal readonly float width;
        internal GUILayoutOption(float width) { this.width = width; }
    }

    public sealed class Event
    {
        /// <summary>
        /// This is one fixed event that is never null, where the engine swaps Event.current for
        /// each GUI event and gives null outside OnGUI.
        /// </summary>
        public static Event current { get; } = new Event();
        public Vector2 mousePosition;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; set; }
        public static bool enabled { get; set; } = true;
        // Dragging needs a pointer held down, which the host's single clicks never do.
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        const float Title = 22f, Row = 20f, Padding = 6f;
        static Rect area;
        static float next;

        public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            foreach (GUILayoutOption option in options) screenRect.width = option.width;
            area = screenRect;
            next = screenRect.y + Title;
            Record("Window", text, 0f, screenRect);
            // The window function runs once per call here, where the engine calls it for each GUI
            // event, such as Layout and then Repaint.
            func(id);
            screenRect.height = Math.Max(screenRect.height, next + Padding - screenRect.y);
            return screenRect;
        }

        public static bool Toggle(bool value, string text)
        {
            Rect row = NextRow();
            if (Clicked(row)) value = !value;
            Record("Toggle", text, value ? 1f : 0f, row);
            return value;
        }

        public static int Toolbar(int selected, string[] texts)
        {
            Rect row = NextRow();
            var cells = new Rect[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                cells[i] = new Rect(row.x + i * row.width / texts.Length, row.y, row.width / texts.Length, row.height);
                if (Clicked(cells[i])) selected = i;
            }
            for (int i = 0; i < texts.Length; i++) Record("Toolbar", texts[i], i == selected ? 1f : 0f, cells[i]);
            return selected;
        }

        public static void Label(string text) { Record("Label", text, 0f, NextRow()); }

        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            Rect row = NextRow();
            if (Clicked(row))
                value = leftValue + (rightValue - leftValue) * Mathf.Clamp((Host.pendingClick.Value.x - row.x) / row.width, 0f, 1f);
            Record("Slider", "", value, row);
            return value;
        }

        public static bool Button(string text)
        {
            Rect row = NextRow();
            bool clicked = Clicked(row);
            Record("Button", text, 0f, row);
            return clicked;
        }

        static Rect NextRow()
        {
            var row = new Rect(area.x + Padding, next, area.width - 2 * Padding, Row);
            next += Row;
            return row;
        }
        static bool Clicked(Rect rect) { return GUI.enabled && Host.pendingClick.HasValue && rect.Contains(Host.pendingClick.Value); }
        static void Record(string kind, string text, float value, Rect rect)
        {
            Host.Drawn.Add(new DrawnControl { kind = kind, text = text, value = value, enabled = GUI.enabled, rect = rect });
        }
    }
}
