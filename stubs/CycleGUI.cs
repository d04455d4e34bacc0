// Stand-in for the host's UI library CycleGUI, which no registry serves. A panel keeps its builder
// action; Press re-runs it as one frame in which the user pressed the control with that label (and
// picked Folder in a folder prompt), so code behind the controls can be driven. Painter keeps the
// dots drawn since the last Clear instead of rendering them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;

namespace CycleGUI
{
    /// <summary>A screen the host shows panels on.</summary>
    public class Terminal
    {
    }

    public class Panel
    {
        public enum Docking { Left, Right, Top, Bottom }

        internal Action<PanelBuilder> build;
        public string Title { get; private set; }
        public bool Exited { get; private set; }

        /// <summary>Label of the control pressed in the frame being built.</summary>
        public string Pressed { get; private set; }
        /// <summary>Folder the user picks when a folder prompt opens.</summary>
        public string Folder { get; set; }

        public Panel ShowTitle(string title)
        {
            Title = title;
            return this;
        }

        public Panel SetDefaultDocking(Docking docking, bool showTitle = true) => this;

        public void SwitchTerminal(Terminal terminal)
        {
        }

        public void Exit() => Exited = true;

        /// <summary>Builds one frame with the control labelled <paramref name="label"/> pressed.</summary>
        public void Press(string label)
        {
            Pressed = label;
            try { build(new PanelBuilder(this)); }
            finally { Pressed = null; }
        }
    }

    public class PanelBuilder
    {
        public Panel Panel { get; }

        public PanelBuilder(Panel panel) => Panel = panel;

        public bool Toggle(string label, ref bool value)
        {
            if (Panel.Pressed != label) return false;
            value = !value;
            return true;
        }

        public bool CheckBox(string label, ref bool value) => Toggle(label, ref value);

        public void Label(string text)
        {
        }

        public bool Button(string label) => Panel.Pressed == label;

        public bool ButtonGroup(string label, string[] buttons, out int index, bool flexible = true)
        {
            index = Array.IndexOf(buttons, Panel.Pressed);
            return index >= 0;
        }

        public bool SelectFolder(string prompt, out string folder)
        {
            folder = Panel.Folder;
            return folder != null;
        }
    }

    public static class GUI
    {
        /// <summary>Shows a panel built by <paramref name="build"/> on every frame; the first frame is built now.</summary>
        public static Panel PromptPanel(Action<PanelBuilder> build, Terminal terminal = null)
        {
            var panel = new Panel { build = build };
            panel.Press(null);
            return panel;
        }
    }
}

namespace CycleGUI.API
{
    /// <summary>Named 3D overlay of dots in the host's viewer.</summary>
    public class Painter
    {
        private static readonly ConcurrentDictionary<string, Painter> painters = new ConcurrentDictionary<string, Painter>();

        public List<(Color color, Vector3 position, float size)> Dots { get; } = new List<(Color, Vector3, float)>();

        public static Painter GetPainter(string name) => painters.GetOrAdd(name, _ => new Painter());

        public void Clear()
        {
            lock (Dots) Dots.Clear();
        }

        public void DrawDot(Color color, Vector3 position, float size)
        {
            lock (Dots) Dots.Add((color, position, size));
        }
    }
}
