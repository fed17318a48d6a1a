// Stand-in for IMGUI's frame: after the core's OnGUI pass (the Layout event) it runs OnGUI again for each key that went
// down this frame (KeyDown) and for Repaint, which records the controls shown for the screen dump.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>A control drawn in this frame's Repaint, and the behaviour whose OnGUI drew it.</summary>
    internal sealed class GUIDrawn
    {
        internal GUIDrawn(string kind, string text, MonoBehaviour owner)
        {
            Kind = kind;
            Text = text;
            Owner = owner;
        }

        /// <summary>Label, Box, Button, Toggle or TextField.</summary>
        internal string Kind { get; }
        internal string Text { get; }
        internal MonoBehaviour Owner { get; }
        internal bool Clickable => Kind == "Button" || Kind == "Toggle";
    }

    internal static class GUIFrame
    {
        private static readonly List<GUIDrawn> s_Drawn = new List<GUIDrawn>();
        private static readonly List<string> s_QueuedClicks = new List<string>();
        private static readonly List<string> s_Clicks = new List<string>();
        private static readonly List<Event> s_Events = new List<Event>();
        private static MonoBehaviour s_Owner;
        private static bool s_Recording;
        private static bool s_TextTaken;
        private static int s_FieldIndex;
        private static (MonoBehaviour owner, int index) s_LastField = (null, -1);
        private static (MonoBehaviour owner, int index) s_LastFieldThisFrame = (null, -1);

        internal static Event Current { get; private set; }

        /// <summary>The name the next control takes (GUI.SetNextControlName).</summary>
        internal static string NextControlName { get; set; }

        /// <summary>The named control that has keyboard focus; when none, the last text field drawn has it.</summary>
        internal static string FocusName { get; set; }

        static GUIFrame()
        {
            Runtime.BeginGUI += Begin;
            Runtime.EndGUI += End;
            Runtime.Cleared += Clear;
            Begin();
        }

        /// <summary>What this frame's OnGUI showed; kept until the next frame's GUI begins.</summary>
        internal static IReadOnlyList<GUIDrawn> DrawnThisFrame => s_Drawn;

        /// <summary>The next frame, the first button (or toggle) drawn with this label is clicked.</summary>
        internal static void QueueClick(string label) => s_QueuedClicks.Add(label);

        private static void Begin()
        {
            s_Drawn.Clear();
            s_Clicks.Clear();
            s_Clicks.AddRange(s_QueuedClicks);
            s_QueuedClicks.Clear();
            s_Events.Clear();
            foreach (KeyCode key in Device.DownThisFrame)
            {
                if (key < KeyCode.Mouse0) s_Events.Add(new Event(EventType.KeyDown, key));
            }
            s_Events.Add(new Event(EventType.Repaint, KeyCode.None));
            s_TextTaken = false;
            s_LastFieldThisFrame = (null, -1);
            StartBehaviour(null);
            Current = new Event(EventType.Layout, KeyCode.None);
        }

        private static void End()
        {
            List<MonoBehaviour> behaviours = Runtime.FindObjects<MonoBehaviour>(false)
                .Where(mb => Magic.Has(mb.GetType(), "OnGUI"))
                .OrderBy(mb => Magic.ExecutionOrder(mb.GetType()))
                .ToList();
            foreach (Event e in s_Events)
            {
                Current = e;
                s_Recording = e.type == EventType.Repaint;
                foreach (MonoBehaviour mb in behaviours)
                {
                    if (!mb.isActiveAndEnabled) continue;
                    StartBehaviour(mb);
                    Magic.Call(mb, "OnGUI");
                }
            }
            StartBehaviour(null);
            s_Recording = false;
            s_Clicks.Clear();
            s_LastField = s_LastFieldThisFrame;
        }

        private static void StartBehaviour(MonoBehaviour mb)
        {
            s_Owner = mb;
            s_FieldIndex = 0;
            NextControlName = null;
            GUI.color = Color.white;
            GUI.enabled = true;
        }

        internal static void Draw(string kind, string text)
        {
            if (s_Recording && !string.IsNullOrEmpty(text)) s_Drawn.Add(new GUIDrawn(kind, text, s_Owner));
        }

        internal static bool Button(string kind, string text)
        {
            Draw(kind, text);
            NextControlName = null;
            if (s_Owner == null || !GUI.enabled) return false;
            return s_Clicks.Remove(text);
        }

        internal static string TextField(string text)
        {
            string name = NextControlName;
            NextControlName = null;
            int index = s_FieldIndex++;
            bool focused = FocusName != null ? name == FocusName : s_LastField == (s_Owner, index);
            if (focused && s_Owner != null && !s_TextTaken && GUI.enabled && Device.InputString.Length > 0)
            {
                text += Device.InputString;
                s_TextTaken = true;
            }
            if (s_Recording)
            {
                s_Drawn.Add(new GUIDrawn("TextField", text, s_Owner));
                s_LastFieldThisFrame = (s_Owner, index);
            }
            return text;
        }

        private static void Clear()
        {
            s_Drawn.Clear();
            s_QueuedClicks.Clear();
            s_Clicks.Clear();
            FocusName = null;
            s_LastField = (null, -1);
        }
    }
}
