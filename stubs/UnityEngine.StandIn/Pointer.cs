// Stand-in for the mouse pointer's device commands (click, right click, hover, drag on a named object): UI objects get
// Unity's pointer events, world objects get the pointer moved onto them and the mouse button pressed.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static partial class Device
    {
        private const int DragFrames = 6;

        private static readonly List<GameObject> s_Hovered = new List<GameObject>();
        private static GameObject s_PointerEnter;
        private static Vector2 s_HoverPosition;

        /// <summary>The UI object under the pointer: the one last entered, while the pointer stays there and it can still be hit.</summary>
        internal static GameObject UnderPointer
        {
            get
            {
                if (s_PointerEnter == null || PointerScreenPosition != s_HoverPosition || !IsVisible(s_PointerEnter)) return null;
                return CanvasGroup.AllAbove(s_PointerEnter.transform, g => g.blocksRaycasts) ? s_PointerEnter : null;
            }
        }

        /// <summary>A click (button 0 left, 1 right) on the first visible object of that name or path; false with a reason when nothing takes it.</summary>
        public static bool Click(string name, int button)
        {
            GameObject go = FindVisible(name);
            if (go == null && button == 0 && ClickGui(name)) return true;
            if (go == null) return Fail($"no visible object named '{name}'");
            KeyCode key = KeyCode.Mouse0 + button;
            if (!IsUi(go))
            {
                MovePointer(null, PointerScreenPosition);
                PointerScreenPosition = ScreenPointOf(go);
                Runtime.Step();
                Press(key);
                Runtime.Step();
                Release(key);
                Runtime.Step();
                return true;
            }
            GameObject target = PointerTarget(go, name, true);
            if (target == null) return false;
            MovePointer(target, ScreenPointOf(go));
            Runtime.Step();
            PointerEventData data = NewEventData(button, target);
            Press(key);
            GameObject press = ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            GameObject clickHandler = GetEventHandler<IPointerClickHandler>(target);
            if (press == null) press = clickHandler;
            Runtime.Step();
            Release(key);
            if (press != null) Execute<IPointerUpHandler>(press, h => h.OnPointerUp(data));
            if (clickHandler != null && IsVisible(target) && clickHandler == GetEventHandler<IPointerClickHandler>(target))
            {
                Execute<IPointerClickHandler>(clickHandler, h => h.OnPointerClick(data));
            }
            Runtime.Step();
            return true;
        }

        /// <summary>The pointer onto that object for a frame (a UI object gets pointer enter); null leaves the UI object it is over.</summary>
        public static bool Hover(string name)
        {
            if (name == null)
            {
                MovePointer(null, PointerScreenPosition);
                Runtime.Step();
                return true;
            }
            GameObject go = FindVisible(name);
            if (go == null) return Fail($"no visible object named '{name}'");
            if (IsUi(go))
            {
                GameObject target = PointerTarget(go, name, false);
                if (target == null) return false;
                MovePointer(target, ScreenPointOf(go));
            }
            else
            {
                MovePointer(null, PointerScreenPosition);
                PointerScreenPosition = ScreenPointOf(go);
            }
            Runtime.Step();
            return true;
        }

        /// <summary>A left-button drag from one object to another object or to a point "X,Y" (screen pixels for a UI drag, world units otherwise).</summary>
        public static bool Drag(string from, string to)
        {
            GameObject source = FindVisible(from);
            if (source == null) return Fail($"no visible object named '{from}'");
            bool ui = IsUi(source);
            GameObject destination = null;
            Vector2 end;
            if (TryParsePoint(to, out Vector2 point))
            {
                end = ui ? point : WorldToScreen(point);
            }
            else
            {
                destination = FindVisible(to);
                if (destination == null) return Fail($"no visible object named '{to}'");
                end = ScreenPointOf(destination);
            }
            Vector2 start = ScreenPointOf(source);
            return ui ? DragUi(source, from, destination, to, start, end) : DragWorld(start, end);
        }

        private static bool DragWorld(Vector2 start, Vector2 end)
        {
            MovePointer(null, PointerScreenPosition);
            PointerScreenPosition = start;
            Runtime.Step();
            Press(KeyCode.Mouse0);
            Runtime.Step();
            for (int i = 1; i <= DragFrames; i++)
            {
                PointerScreenPosition = Vector2.Lerp(start, end, (float)i / DragFrames);
                Runtime.Step();
            }
            Release(KeyCode.Mouse0);
            Runtime.Step();
            return true;
        }

        /// <summary>As Unity's input module drags: down, begin drag, drag while moving, then up, drop on what is under the pointer, end drag.</summary>
        private static bool DragUi(GameObject source, string from, GameObject destination, string to, Vector2 start, Vector2 end)
        {
            GameObject target = PointerTarget(source, from, true);
            if (target == null) return false;
            GameObject dragHandler = GetEventHandler<IDragHandler>(target);
            if (dragHandler == null) return Fail($"nothing on '{from}' can be dragged");
            MovePointer(target, start);
            Runtime.Step();
            PointerEventData data = NewEventData(0, target);
            data.pointerDrag = dragHandler;
            Press(KeyCode.Mouse0);
            GameObject press = ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data)) ?? GetEventHandler<IPointerClickHandler>(target);
            Runtime.Step();
            Execute<IBeginDragHandler>(dragHandler, h => h.OnBeginDrag(data));
            if (press != dragHandler)
            {
                if (press != null) Execute<IPointerUpHandler>(press, h => h.OnPointerUp(data));
                press = null;
            }
            GameObject dropTarget = null;
            bool dropped = true;
            for (int i = 1; i <= DragFrames; i++)
            {
                data.position = Vector2.Lerp(start, end, (float)i / DragFrames);
                if (i < DragFrames)
                {
                    PointerScreenPosition = data.position;
                }
                else
                {
                    bool uiDestination = destination != null && IsUi(destination);
                    dropTarget = uiDestination ? PointerTarget(destination, to, false) : null;
                    dropped = !uiDestination || dropTarget != null;
                    MovePointer(dropTarget, data.position);
                }
                Execute<IDragHandler>(dragHandler, h => h.OnDrag(data));
                Runtime.Step();
            }
            Release(KeyCode.Mouse0);
            if (press != null) Execute<IPointerUpHandler>(press, h => h.OnPointerUp(data));
            if (dropTarget != null) ExecuteHierarchy<IDropHandler>(dropTarget, h => h.OnDrop(data));
            Execute<IEndDragHandler>(dragHandler, h => h.OnEndDrag(data));
            Runtime.Step();
            return dropped;
        }

        /// <summary>Active in the hierarchy, and no enabled CanvasGroup with alpha 0 or disabled Canvas on it or above it.</summary>
        internal static bool IsVisible(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                if (HidesItself(t)) return false;
            }
            return true;
        }

        /// <summary>
        /// The first visible object, in hierarchy order, whose name (or whose path's last segments, "A/B") matches; with
        /// "#N" after it, the Nth such object.
        /// </summary>
        internal static GameObject FindVisible(string nameOrPath)
        {
            int index = 1, hash = nameOrPath.LastIndexOf('#');
            if (hash > 0 && int.TryParse(nameOrPath.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n)
                && n > 0)
            {
                index = n;
                nameOrPath = nameOrPath.Substring(0, hash);
            }
            string[] parts = nameOrPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            foreach (GameObject root in Runtime.RootGameObjects())
            {
                GameObject found = FindVisible(root.transform, parts, ref index);
                if (found != null) return found;
            }
            return null;
        }

        private static GameObject FindVisible(Transform t, string[] parts, ref int index)
        {
            if (HidesItself(t)) return null;
            if (PathEndsWith(t, parts) && --index == 0) return t.gameObject;
            for (int i = 0; i < t.childCount; i++)
            {
                GameObject found = FindVisible(t.GetChild(i), parts, ref index);
                if (found != null) return found;
            }
            return null;
        }

        private static bool PathEndsWith(Transform t, string[] parts)
        {
            for (int i = parts.Length - 1; i >= 0; i--, t = t.parent)
            {
                if (t == null || t.name != parts[i]) return false;
            }
            return true;
        }

        private static bool HidesItself(Transform t)
        {
            if (!t.gameObject.activeSelf) return true;
            foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
            {
                if (group.enabled && group.alpha <= 0f) return true;
            }
            Canvas canvas = t.GetComponent<Canvas>();
            return canvas != null && !canvas.enabled;
        }

        /// <summary>UI: a RectTransform, or pointer handlers without a collider; anything else is clicked in the world.</summary>
        private static bool IsUi(GameObject go)
        {
            if (go.transform is RectTransform) return true;
            if (WorldCollider(go) != null) return false;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (Array.Exists(c.GetType().GetInterfaces(), i => i.Namespace == "UnityEngine.EventSystems")) return true;
            }
            return false;
        }

        private static Collider2D WorldCollider(GameObject go)
        {
            foreach (Collider2D collider in go.GetComponentsInChildren<Collider2D>())
            {
                if (collider.enabled) return collider;
            }
            return null;
        }

        /// <summary>A UI object's world position is its screen position (screen-space canvases); a world object's goes through the camera.</summary>
        private static Vector2 ScreenPointOf(GameObject go)
        {
            if (go.transform is RectTransform) return go.transform.position;
            Collider2D collider = WorldCollider(go);
            return WorldToScreen(collider != null ? collider.bounds.center : go.transform.position);
        }

        private static Vector2 WorldToScreen(Vector2 world)
        {
            Camera camera = Camera.main;
            return camera != null ? (Vector2)camera.WorldToScreenPoint(world) : world;
        }

        /// <summary>
        /// What the pointer hits over a UI object: the object, or the nearest parent with a raycast-target graphic when its own
        /// graphics let the pointer through; null (with the reason written) when raycasts are blocked, UI input is off or, for a
        /// press, it is not interactable.
        /// </summary>
        private static GameObject PointerTarget(GameObject go, string name, bool press)
        {
            EventSystem eventSystem = EventSystem.current;
            BaseInputModule module = eventSystem != null ? eventSystem.GetComponent<BaseInputModule>() : null;
            if (module != null && !module.enabled) return FailTarget("UI input is off (the EventSystem's input module is disabled)");
            if (!CanvasGroup.AllAbove(go.transform, g => g.blocksRaycasts)) return FailTarget($"'{name}' doesn't take the pointer (a CanvasGroup blocks raycasts)");
            GameObject target = null;
            Graphic[] graphics = go.GetComponentsInChildren<Graphic>();
            if (graphics.Length == 0 || Array.Exists(graphics, g => g.enabled && g.raycastTarget)) target = go;
            for (Transform t = go.transform.parent; target == null && t != null; t = t.parent)
            {
                if (Array.Exists(t.GetComponents<Graphic>(), g => g.enabled && g.raycastTarget)) target = t.gameObject;
            }
            if (target == null) return FailTarget($"'{name}' doesn't take the pointer (its graphics are not raycast targets)");
            if (!press) return target;
            Selectable selectable = target.GetComponentInParent<Selectable>();
            bool interactable = selectable != null ? selectable.IsInteractable() : CanvasGroup.AllAbove(target.transform, g => g.interactable);
            return interactable ? target : FailTarget($"'{name}' is not interactable");
        }

        /// <summary>Pointer exit for what the pointer leaves and enter for what it enters (the target and its parents), as Unity does.</summary>
        private static void MovePointer(GameObject target, Vector2 screen)
        {
            PointerScreenPosition = screen;
            s_HoverPosition = screen;
            s_PointerEnter = target;
            var chain = new List<GameObject>();
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            List<GameObject> leaving = s_Hovered.FindAll(old => !chain.Exists(go => ReferenceEquals(go, old)));
            List<GameObject> entering = chain.FindAll(go => !s_Hovered.Exists(old => ReferenceEquals(go, old)));
            s_Hovered.Clear();
            s_Hovered.AddRange(chain);
            PointerEventData data = NewEventData(0, target);
            foreach (GameObject go in leaving)
            {
                if (go != null) Execute<IPointerExitHandler>(go, h => h.OnPointerExit(data));
            }
            foreach (GameObject go in entering) Execute<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
        }

        private static PointerEventData NewEventData(int button, GameObject pressed)
        {
            return new PointerEventData(EventSystem.current)
            {
                button = (PointerEventData.InputButton)button,
                position = PointerScreenPosition,
                pointerPressRaycast = new RaycastResult { gameObject = pressed }
            };
        }

        /// <summary>ExecuteEvents.Execute: every enabled handler of that kind on the object.</summary>
        private static void Execute<T>(GameObject go, Action<T> call)
        {
            foreach (T handler in go.GetComponents<T>())
            {
                if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
                try
                {
                    call(handler);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>ExecuteEvents.GetEventHandler: the object itself or the first parent with an enabled handler of that kind.</summary>
        private static GameObject GetEventHandler<T>(GameObject go)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                foreach (T handler in t.GetComponents<T>())
                {
                    if (!(handler is Behaviour b) || b.isActiveAndEnabled) return t.gameObject;
                }
            }
            return null;
        }

        private static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call)
        {
            GameObject handler = GetEventHandler<T>(go);
            if (handler != null) Execute(handler, call);
            return handler;
        }

        private static bool TryParsePoint(string text, out Vector2 point)
        {
            point = default;
            string[] parts = text.Split(',');
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
            point = new Vector2(x, y);
            return true;
        }

        private static bool Fail(string reason)
        {
            Runtime.Output.WriteLine(reason);
            return false;
        }

        private static GameObject FailTarget(string reason)
        {
            Fail(reason);
            return null;
        }
    }
}
