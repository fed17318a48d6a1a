/*
 * Persistent singleton that stores one screen-space cursor position each frame: InputManager's
 * pointer position while the keyboard is active, or the VirtualCursor's position while a gamepad
 * is active. In Start it subscribes to InputManager's input-method change, switching either the
 * VirtualCursor or the OS cursor, and it unsubscribes in OnDestroy. Click queries use the
 * controller click action or mouse button 0 based on the same input method. IsPointerOverUI
 * raycasts the EventSystem at the stored position.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Provides a unified cursor position for gameplay, choosing between the real
/// mouse pointer and the virtual controller cursor based on the active input method.
/// </summary>
public class CursorPositionManager : MonoBehaviour
{
    private Vector2 _currentCursorPosition;
    /// <summary>
    /// Shared static list, cleared and refilled on each IsPointerOverUI call.
    /// </summary>
    private static readonly List<RaycastResult> UiRaycastResults = new List<RaycastResult>();
    private InputManager _inputManager;
    [SerializeField] private VirtualCursor _virtualCursor;
    public static CursorPositionManager Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Start()
    {
        // Read once in Start; if InputManager.Instance is still null then, nothing is subscribed
        // and Update never changes the position.
        _inputManager = InputManager.Instance;
        if (_inputManager != null)
        {
            _inputManager.OnInputMethodChanged += HandleInputMethodChanged;
            ApplyCursorVisibility(_inputManager.CurrentInputMethod);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        if (_inputManager != null)
        {
            _inputManager.OnInputMethodChanged -= HandleInputMethodChanged;
        }
    }

    private void Update()
    {
        if (_inputManager == null)
        {
            return;
        }

        // Any other case keeps the previous position, for example a gamepad with no VirtualCursor
        // assigned.
        if (_inputManager.CurrentInputMethod == InputManager.InputMethod.Keyboard)
        {
            _currentCursorPosition = _inputManager.GetPointerPosition();
        }
        else if (_inputManager.CurrentInputMethod == InputManager.InputMethod.Gamepad && _virtualCursor != null)
        {
            // Virtual cursor is updated by the VirtualCursor MonoBehaviour itself.
            _currentCursorPosition = _virtualCursor.GetCursorPosition();
        }
    }

    private void HandleInputMethodChanged(InputManager.InputMethod inputMethod, UnityEngine.InputSystem.Gamepad gamepad)
    {
        ApplyCursorVisibility(inputMethod);
    }

    private void ApplyCursorVisibility(InputManager.InputMethod inputMethod)
    {
        if (_virtualCursor == null)
        {
            // Without a VirtualCursor, the OS cursor is hidden and locked while a gamepad is in
            // use.
            Cursor.visible = inputMethod != InputManager.InputMethod.Gamepad;
            Cursor.lockState = inputMethod == InputManager.InputMethod.Gamepad ? CursorLockMode.Locked : CursorLockMode.None;
            return;
        }

        // With a VirtualCursor assigned, the OS cursor's visibility and lock state are left
        // unchanged.
        _virtualCursor.SetVisible(inputMethod == InputManager.InputMethod.Gamepad);
    }

    /// <summary>Returns the current cursor/pointer position in screen space, working across mouse and gamepad inputs.</summary>
    public Vector2 GetCursorPosition()
    {
        // Holds the value from this component's last Update, so a script that runs earlier in the
        // frame can read the previous frame's position.
        return _currentCursorPosition;
    }

    /// <summary>Returns true when pointer (left-click) or controller click is activated this frame.</summary>
    public bool WasPrimaryClickPressedThisFrame()
    {
        if (IsUsingController())
        {
            return _inputManager != null && _inputManager.WasActionPressedThisFrame(InputManager.UIInputAction.ControllerClick);
        }

        return _inputManager != null && _inputManager.WasMouseButtonPressedThisFrame(0);
    }

    /// <summary>Returns true when primary click is released this frame for game input.</summary>
    public bool WasPrimaryClickReleasedThisFrame()
    {
        if (IsUsingController())
        {
            return _inputManager != null && _inputManager.WasActionReleasedThisFrame(InputManager.UIInputAction.ControllerClick);
        }

        return _inputManager != null && _inputManager.WasMouseButtonReleasedThisFrame(0);
    }

    public bool IsUsingController()
    {
        return _inputManager != null && _inputManager.CurrentInputMethod == InputManager.InputMethod.Gamepad;
    }

    public static bool IsPointerOverUI()
    {
        if (EventSystem.current == null)
        {
            return false;
        }

        // Without an instance, the position comes straight from InputManager.Instance, which is
        // not null-checked.
        PointerEventData pointerData = new PointerEventData(EventSystem.current)
        {
            position = Instance != null ? Instance.GetCursorPosition() : InputManager.Instance.GetPointerPosition()
        };

        UiRaycastResults.Clear();
        EventSystem.current.RaycastAll(pointerData, UiRaycastResults);

        for (int i = 0; i < UiRaycastResults.Count; i++)
        {
            GameObject raycastTarget = UiRaycastResults[i].gameObject;
            // The first hit on an active object counts as over UI, whatever its kind.
            if (raycastTarget == null || !raycastTarget.activeInHierarchy)
            {
                continue;
            }

            return true;
        }

        return false;
    }
}
