// Stand-in for the player's screen: `show` prints each visible text and clickable object, indented by the hierarchy, and
// the IMGUI labels, boxes and buttons drawn this frame; a click on an IMGUI button goes through its label.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static partial class Device
    {
        /// <summary>Writes the screen to Runtime.Output.</summary>
        public static void Show() => Runtime.Output.Write(ScreenText());

        public static string ScreenText()
        {
            var text = new StringBuilder();
            text.Append($"-- {Runtime.ActiveScene.name} (t={Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture)}s)\n");
            foreach (GameObject root in Runtime.RootGameObjects())
            {
                Describe(root.transform, 0, text);
            }
            foreach (GUIDrawn drawn in GUIFrame.DrawnThisFrame)
            {
                string owner = drawn.Owner != null ? drawn.Owner.name : "GUI";
                text.Append($"{owner} [gui {drawn.Kind.ToLowerInvariant()}] \"{drawn.Text}\"\n");
            }
            return text.ToString();
        }

        /// <summary>Writes the lines of an object and what it holds; false when nothing under it shows.</summary>
        private static bool Describe(Transform t, int depth, StringBuilder text)
        {
            if (HidesItself(t)) return false;
            string own = OwnLine(t.gameObject);
            var below = new StringBuilder();
            bool any = false;
            for (int i = 0; i < t.childCount; i++)
            {
                any |= Describe(t.GetChild(i), depth + 1, below);
            }
            if (own == null && !any) return false;
            text.Append(new string(' ', depth * 2)).Append(t.name);
            if (own != null) text.Append(own);
            text.Append('\n').Append(below);
            return true;
        }

        private static string OwnLine(GameObject go)
        {
            var line = new StringBuilder();
            TMP_Text label = go.GetComponent<TMP_Text>();
            if (label != null && label.enabled && !string.IsNullOrEmpty(label.text)) line.Append($" \"{Displayed(label)}\"");
            Selectable selectable = go.GetComponent<Selectable>();
            if (selectable != null && selectable.enabled)
            {
                string kind = selectable is Toggle toggle ? (toggle.isOn ? "toggle on" : "toggle off")
                    : selectable is Slider slider ? "slider " + slider.value.ToString("0.##", CultureInfo.InvariantCulture)
                    : "button";
                line.Append($" [{kind}{(selectable.interactable ? string.Empty : ", not interactable")}]");
            }
            else if (go.GetComponent<IPointerClickHandler>() != null || go.GetComponent<IPointerDownHandler>() != null
                     || go.GetComponent<IBeginDragHandler>() != null)
            {
                line.Append(" [clickable]");
            }
            else if (go.GetComponent<Collider2D>() is Collider2D collider && collider.enabled)
            {
                Vector3 p = go.transform.position;
                line.Append(string.Format(CultureInfo.InvariantCulture, " [world {0:0.##},{1:0.##}]", p.x, p.y));
            }
            return line.Length > 0 ? line.ToString() : null;
        }

        /// <summary>The text as TMP shows it: rich-text tags applied (allcaps, uppercase) and removed.</summary>
        private static string Displayed(TMP_Text label)
        {
            if (!label.richText) return label.text;
            string text = Regex.Replace(label.text, "<(allcaps|uppercase)>(.*?)(</\\1>|$)", m => m.Groups[2].Value.ToUpperInvariant(),
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return Regex.Replace(text, "</?[a-zA-Z#][^<>]*>", string.Empty);
        }

        /// <summary>A click on the IMGUI button or toggle drawn with that label this frame.</summary>
        private static bool ClickGui(string label)
        {
            foreach (GUIDrawn drawn in GUIFrame.DrawnThisFrame)
            {
                if (!drawn.Clickable || drawn.Text != label) continue;
                GUIFrame.QueueClick(label);
                Runtime.Step();
                return true;
            }
            return false;
        }
    }
}
