// Stand-in for UnityEngine.EventSystems: the EventSystem, its input module and the pointer event data; what is under the
// pointer is what the device stand-in's pointer commands put there.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1
        }

        public PointerEventData(EventSystem eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerDrag { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();

        private GameObject m_CurrentSelected;

        /// <summary>The first enabled EventSystem, as in Unity.</summary>
        public static EventSystem current => s_EventSystems.Count > 0 ? s_EventSystems[0] : null;

        public bool IsPointerOverGameObject() => Device.UnderPointer != null;

        /// <summary>
        /// Ignores eventData.position and yields at most the one object set as under the pointer,
        /// where Unity raycasts through every raycaster.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            GameObject hit = Device.UnderPointer;
            if (hit != null) raycastResults.Add(new RaycastResult { gameObject = hit });
        }

        public void SetSelectedGameObject(GameObject selected) => m_CurrentSelected = selected;

        private void OnEnable() => s_EventSystems.Add(this);

        private void OnDisable() => s_EventSystems.Remove(this);
    }
}
