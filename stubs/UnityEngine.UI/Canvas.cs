// Stand-in for UnityEngine's Canvas, CanvasGroup and CanvasRenderer: settings kept, nothing drawn; CanvasGroup's alpha,
// interactable and blocksRaycasts decide what the pointer commands and the screen dump see.
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }

        /// <summary>The canvas closest to the root among this one and the canvases above it.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas canvas = t.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }

        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        /// <summary>Whether every enabled CanvasGroup on t and above it passes the test.</summary>
        internal static bool AllAbove(Transform t, Predicate<CanvasGroup> test)
        {
            for (; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !test(group)) return false;
                }
            }
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
    }
}
