// Stand-in for UnityEngine.InputSystem.UI.InputSystemUIInputModule: the EventSystem's input module a scene adds; the UI stand-in delivers the pointer events.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : BaseInputModule
    {
    }
}
