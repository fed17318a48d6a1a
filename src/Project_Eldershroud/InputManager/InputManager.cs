/*
 * Builds one persistent input service that turns Unity Input System actions into named UI commands
 * and gates every query while a debug console is open or a rebind is running. Awake makes the
 * first instance the singleton and creates the actions; each command gets one primary binding per
 * binding group, and that binding is the one shown in prompts, rebound interactively and saved in
 * PlayerPrefs. An owner object can capture a command so that only it sees presses, and a consumed
 * press stays hidden from everyone else for the rest of that frame. Each Update first refreshes
 * suppression, which switches the EventSystem's input module off and back on. It then decides
 * whether keyboard/mouse or a gamepad was used most recently and raises OnInputMethodChanged when
 * that changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Composites;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Localization;

// Centralized input management system
// Handles Input System setup and provides input query methods
public class InputManager : MonoBehaviour
{
    /// <summary>
    /// Group names written into each binding's groups string by GetBindingGroupName, one per
    /// InputBindingGroup value.
    /// </summary>
    private const string KeyboardMouseBindingGroup = "KeyboardMouse";
    private const string GamepadBindingGroup = "Gamepad";
    /// <summary>
    /// Prefix of every saved binding key, so the key for Troop1 on gamepad is
    /// "input.binding.v1.Troop1.Gamepad".
    /// </summary>
    private const string BindingPreferencePrefix = "input.binding.v1";
    /// <summary>
    /// Radius below which a stick vector counts as zero; ApplyStickDeadzone compares the squared
    /// length against 0.2 * 0.2 = 0.04.
    /// </summary>
    private const float StickDeadzone = 0.2f;
    /// <summary>
    /// Passed to WithTimeout, so an interactive rebind with no accepted control ends through the
    /// cancel path after this many seconds.
    /// </summary>
    private const float RebindTimeoutSeconds = 10f;

    /// <summary>
    /// Describes one binding to add in RegisterAction; IsPrimary marks the binding that
    /// presentation, rebinding and reset use, and only the first primary per action and group is
    /// recorded.
    /// </summary>
    private readonly struct BindingDefinition
    {
        public BindingDefinition(string path, InputBindingGroup group, bool isPrimary = true)
        {
            Path = path;
            Group = group;
            IsPrimary = isPrimary;
        }

        public string Path { get; }
        public InputBindingGroup Group { get; }
        public bool IsPrimary { get; }
    }

    public enum InputMethod
    {
        Keyboard,
        Gamepad
    }

    public enum UIInputAction
    {
        Submit,
        Cancel,
        Troop1,
        Troop2,
        Troop3,
        Troop4,
        ControllerClick,
        SpellSlot1,
        SpellSlot2,
        SpellSlot3,
        OrbitalLaser
    }

    /// <summary>
    /// Only these commands can be rebound interactively or are visited by ResetAllBindings; Submit,
    /// Cancel and ControllerClick keep their built-in bindings there.
    /// </summary>
    private static readonly HashSet<UIInputAction> RebindableActions = new()
    {
        UIInputAction.Troop1,
        UIInputAction.Troop2,
        UIInputAction.Troop3,
        UIInputAction.Troop4,
        UIInputAction.SpellSlot1,
        UIInputAction.SpellSlot2,
        UIInputAction.SpellSlot3,
        UIInputAction.OrbitalLaser
    };

    /// <summary>
    /// Static raycast buffer shared by every IsLeftClickOverUiButton call and cleared before each
    /// use, so it is not reallocated per click.
    /// </summary>
    private static readonly List<RaycastResult> RebindUiRaycastResults = new();
    /// <summary>
    /// Compared with Gamepad.layout by exact, case-sensitive match in IsPlayStationGamepad.
    /// </summary>
    private static readonly string[] PlayStationGamepadLayouts =
    {
        "DualShockGamepad",
        "DualShockGamepadHID",
        "DualSenseGamepadHID"
    };

    public static InputManager Instance { get; private set; }

    // Current input method being used
    public InputMethod CurrentInputMethod { get; private set; }

    // Current connected gamepad (if any)
    public Gamepad CurrentGamepad { get; private set; }
    /// <summary>
    /// True from the moment BeginInteractiveRebind stores its operation until
    /// FinishInteractiveRebind or OnDestroy clears it.
    /// </summary>
    public bool IsRebinding => _rebindingOperation != null;
    /// <summary>
    /// Every gated query below returns false or zero while this is true, and
    /// RefreshInputSuppression uses it to decide whether the UI input module must be off.
    /// </summary>
    public bool IsGameplayInputSuppressed => DebugConsole.IsAnyConsoleOpen || IsRebinding;
    /// <summary>
    /// Maps the last detected input method to the binding group whose primary binding should be
    /// displayed or rebound.
    /// </summary>
    public InputBindingGroup CurrentBindingGroup =>
        CurrentInputMethod == InputMethod.Gamepad ? InputBindingGroup.Gamepad : InputBindingGroup.KeyboardMouse;
    public InputDeviceStyle CurrentDeviceStyle => GetDeviceStyle(CurrentInputMethod, CurrentGamepad);

    // Events for input method changes
    public delegate void InputMethodChangedDelegate(InputMethod newMethod, Gamepad gamepad);
    public event InputMethodChangedDelegate OnInputMethodChanged;
    public event Action<UIInputAction> OnBindingChanged;

    // Input action for game-level cursor movement (virtual cursor driven by right stick)
    private InputAction _cursorMovementAction;
    /// <summary>
    /// One Button action per command, created and enabled by RegisterAction and disposed in
    /// OnDestroy.
    /// </summary>
    private readonly Dictionary<UIInputAction, InputAction> _uiActions = new();
    /// <summary>
    /// Index into InputAction.bindings of the primary binding for each command and group; pairs
    /// without an entry cannot be presented, rebound or reset.
    /// </summary>
    private readonly Dictionary<(UIInputAction action, InputBindingGroup group), int> _primaryBindingIndices = new();
    /// <summary>
    /// Current exclusive owner of each captured command; an entry exists only while some object
    /// holds the capture.
    /// </summary>
    private readonly Dictionary<UIInputAction, object> _uiActionOwners = new();
    /// <summary>
    /// Frame number when a captured command's press was last reported, used to hide that press from
    /// other requesters for the rest of the frame.
    /// </summary>
    private readonly Dictionary<UIInputAction, int> _uiActionConsumedFrames = new();
    /// <summary>
    /// Rebinding state captured in BeginInteractiveRebind and read back by FinishInteractiveRebind,
    /// which needs the action, group, prior enabled flag and callback after the operation ends.
    /// </summary>
    private InputActionRebindingExtensions.RebindingOperation _rebindingOperation;
    private UIInputAction _rebindingAction;
    private InputBindingGroup _rebindingGroup;
    private InputAction _rebindingInputAction;
    private bool _rebindingActionWasEnabled;
    private object _rebindingOwner;
    private Action<bool> _rebindCompletion;
    /// <summary>
    /// Last sampled mouse position, so movement can be detected as a change between frames.
    /// </summary>
    private Vector2 _lastMousePosition;
    private bool _hasLastMousePosition;
    /// <summary>
    /// EventSystem input module switched off during suppression, together with its enabled flag
    /// beforehand so it can be restored as it was.
    /// </summary>
    private BaseInputModule _suppressedUiInputModule;
    private bool _suppressedUiInputModuleWasEnabled;

    /// <summary>
    /// A second copy destroys its whole GameObject and returns before touching Instance. The
    /// surviving copy survives scene loads, starts in keyboard mode and seeds the mouse position so
    /// the first frame's position is not taken as movement.
    /// </summary>
    private void Awake()
    {
        // Singleton pattern
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Initialize to keyboard/mouse by default
        CurrentInputMethod = InputMethod.Keyboard;
        CurrentGamepad = null;
        CacheCurrentMousePosition();

        // Setup input actions
        SetupInputActions();
    }

    /// <summary>
    /// Returns at once if the cursor action already exists, so the actions are built only once per
    /// instance.
    /// </summary>
    private void SetupInputActions()
    {
        if (_cursorMovementAction != null)
            return;

        // Create input action for cursor movement
        _cursorMovementAction = new InputAction("CursorMovement", binding: "<Gamepad>/rightStick");
        _cursorMovementAction.AddCompositeBinding("2DVector")
            .With("Up", "<Gamepad>/rightStick/up")
            .With("Down", "<Gamepad>/rightStick/down")
            .With("Left", "<Gamepad>/rightStick/left")
            .With("Right", "<Gamepad>/rightStick/right");
        _cursorMovementAction.AddBinding("<Mouse>/delta");

        // Enable actions
        _cursorMovementAction.Enable();

        RegisterUIActions();
    }

    /// <summary>
    /// The keyboard/mouse and gamepad defaults for every command. Bindings passed false, such as
    /// Enter and the numpad digits, still trigger the command but are never shown or rebound; for
    /// Cancel only buttonEast becomes the gamepad primary because select comes second.
    /// </summary>
    private void RegisterUIActions()
    {
        RegisterAction(
            UIInputAction.Submit,
            new BindingDefinition("<Keyboard>/space", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Keyboard>/enter", InputBindingGroup.KeyboardMouse, false));
        RegisterAction(
            UIInputAction.ControllerClick,
            new BindingDefinition("<Gamepad>/buttonSouth", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.Cancel,
            new BindingDefinition("<Keyboard>/escape", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Gamepad>/buttonEast", InputBindingGroup.Gamepad),
            new BindingDefinition("<Gamepad>/select", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.Troop1,
            new BindingDefinition("<Keyboard>/q", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Gamepad>/leftShoulder", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.Troop2,
            new BindingDefinition("<Keyboard>/w", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Gamepad>/rightShoulder", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.Troop3,
            new BindingDefinition("<Keyboard>/e", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Gamepad>/leftTrigger", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.Troop4,
            new BindingDefinition("<Keyboard>/r", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Gamepad>/rightTrigger", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.SpellSlot1,
            new BindingDefinition("<Keyboard>/1", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Keyboard>/numpad1", InputBindingGroup.KeyboardMouse, false),
            new BindingDefinition("<Gamepad>/dpad/left", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.SpellSlot2,
            new BindingDefinition("<Keyboard>/2", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Keyboard>/numpad2", InputBindingGroup.KeyboardMouse, false),
            new BindingDefinition("<Gamepad>/dpad/up", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.SpellSlot3,
            new BindingDefinition("<Keyboard>/3", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Keyboard>/numpad3", InputBindingGroup.KeyboardMouse, false),
            new BindingDefinition("<Gamepad>/dpad/right", InputBindingGroup.Gamepad));
        RegisterAction(
            UIInputAction.OrbitalLaser,
            new BindingDefinition("<Mouse>/rightButton", InputBindingGroup.KeyboardMouse),
            new BindingDefinition("<Gamepad>/dpad/down", InputBindingGroup.Gamepad));
    }

    /// <summary>
    /// Replaces any existing action for the command with a fresh Button action, adds each binding
    /// with its group tag and records primary indices, then applies saved overrides and enables it.
    /// A primary index already recorded for a command and group is kept, not replaced.
    /// </summary>
    private void RegisterAction(UIInputAction action, params BindingDefinition[] bindings)
    {
        if (_uiActions.TryGetValue(action, out InputAction existingAction))
        {
            existingAction.Disable();
            existingAction.Dispose();
        }

        InputAction inputAction = new(action.ToString(), InputActionType.Button);
        _uiActions[action] = inputAction;

        for (int i = 0; i < bindings.Length; i++)
        {
            BindingDefinition binding = bindings[i];
            // The index the new binding will receive; for Cancel escape gets 0, buttonEast 1 and
            // select 2, so (Cancel, Gamepad) maps to 1.
            int newBindingIndex = inputAction.bindings.Count;
            inputAction.AddBinding(binding.Path, groups: GetBindingGroupName(binding.Group));

            (UIInputAction action, InputBindingGroup group) key = (action, binding.Group);
            if (binding.IsPrimary && !_primaryBindingIndices.ContainsKey(key))
            {
                _primaryBindingIndices[key] = newBindingIndex;
            }
        }

        // Overrides are loaded after the action and primary indices are stored, because
        // LoadBindingOverride looks both up, and before Enable so the action starts with the saved
        // paths.
        LoadBindingOverride(action, InputBindingGroup.KeyboardMouse);
        LoadBindingOverride(action, InputBindingGroup.Gamepad);
        inputAction.Enable();
    }

    /// <summary>
    /// The checks run in order and stop at the first failure: suppression, ownership or same-frame
    /// consumption, the action's existence, and finally the press itself. When the command is
    /// captured and the press goes to its owner, the frame is recorded so other requesters miss
    /// this press even if the capture is released later in the frame.
    /// </summary>
    public bool WasActionPressedThisFrame(UIInputAction action, object requester = null)
    {
        bool pressed = !IsGameplayInputSuppressed &&
            CanReceiveAction(action, requester) &&
            TryGetAction(action, out InputAction inputAction) &&
            inputAction.WasPressedThisFrame();
        if (pressed && _uiActionOwners.ContainsKey(action))
        {
            _uiActionConsumedFrames[action] = Time.frameCount;
        }
        return pressed;
    }

    /// <summary>
    /// A null owner never captures. Capturing again with the current owner succeeds, and a command
    /// held by another object is refused, so the first owner keeps it until it releases.
    /// </summary>
    public bool CaptureAction(UIInputAction action, object owner)
    {
        if (owner == null)
        {
            return false;
        }

        if (_uiActionOwners.TryGetValue(action, out object currentOwner) && currentOwner != owner)
        {
            return false;
        }

        _uiActionOwners[action] = owner;
        return true;
    }

    /// <summary>
    /// Only the current owner can release; the consumed-frame record stays, so a press already
    /// taken this frame stays hidden from others.
    /// </summary>
    public void ReleaseAction(UIInputAction action, object owner)
    {
        if (owner != null &&
            _uiActionOwners.TryGetValue(action, out object currentOwner) &&
            currentOwner == owner)
        {
            _uiActionOwners.Remove(action);
        }
    }

    /// <summary>
    /// A captured command answers only its owner, so a null requester fails. An uncaptured command
    /// is refused only when it was consumed during the current frame.
    /// </summary>
    private bool CanReceiveAction(UIInputAction action, object requester)
    {
        if (_uiActionOwners.TryGetValue(action, out object owner))
        {
            return owner == requester;
        }

        return !_uiActionConsumedFrames.TryGetValue(action, out int consumedFrame) ||
               consumedFrame != Time.frameCount;
    }

    /// <summary>
    /// Same gating as WasActionPressedThisFrame, but releases and held states below never mark the
    /// command as consumed.
    /// </summary>
    public bool WasActionReleasedThisFrame(UIInputAction action, object requester = null)
    {
        return !IsGameplayInputSuppressed &&
            CanReceiveAction(action, requester) &&
            TryGetAction(action, out InputAction inputAction) &&
            inputAction.WasReleasedThisFrame();
    }

    public bool IsActionPressed(UIInputAction action, object requester = null)
    {
        return !IsGameplayInputSuppressed &&
            CanReceiveAction(action, requester) &&
            TryGetAction(action, out InputAction inputAction) &&
            inputAction.IsPressed();
    }

    public bool IsActionRebindable(UIInputAction action)
    {
        return RebindableActions.Contains(action);
    }

    /// <summary>
    /// Uses the binding group and device style of the last detected input method with the default
    /// icon catalog.
    /// </summary>
    public bool TryGetInputPresentation(UIInputAction action, out InputPresentation presentation)
    {
        return TryGetInputPresentation(action, InputIconCatalog.Default, out presentation);
    }

    public bool TryGetInputPresentation(
        UIInputAction action,
        InputIconCatalog iconCatalog,
        out InputPresentation presentation)
    {
        return TryGetInputPresentation(action, CurrentBindingGroup, CurrentDeviceStyle, iconCatalog, out presentation);
    }

    /// <summary>
    /// Resolves the primary binding's effective path, so a saved override wins over the default,
    /// and normalises it into a control path. It then asks the catalog's icon set for a sprite,
    /// localized name and fallback text. The Input System's display string is kept unless the
    /// catalog supplies non-blank text. It returns false when the command or its primary binding is
    /// missing or the path is blank.
    /// </summary>
    public bool TryGetInputPresentation(
        UIInputAction action,
        InputBindingGroup bindingGroup,
        InputDeviceStyle deviceStyle,
        InputIconCatalog iconCatalog,
        out InputPresentation presentation)
    {
        if (iconCatalog == null)
        {
            iconCatalog = InputIconCatalog.Default;
        }

        presentation = default;
        if (!TryGetAction(action, out InputAction inputAction) ||
            !TryGetPrimaryBindingIndex(action, bindingGroup, out int bindingIndex))
        {
            return false;
        }

        string bindingPath = inputAction.bindings[bindingIndex].effectivePath;
        if (string.IsNullOrWhiteSpace(bindingPath))
        {
            return false;
        }

        string controlPath = InputIconSet.NormalizeControlPath(bindingPath);
        string fallbackText = inputAction.GetBindingDisplayString(bindingIndex);
        LocalizedString localizedName = null;
        Sprite sprite = null;
        // Still checked for null, since the default catalog may be null too; without an icon set
        // the presentation carries only the display string.
        InputIconSet iconSet = iconCatalog != null ? iconCatalog.GetIconSet(deviceStyle) : null;
        if (iconSet != null && iconSet.TryGetControl(controlPath, out InputIconSet.ControlPresentation controlPresentation))
        {
            sprite = controlPresentation.sprite;
            localizedName = controlPresentation.localizedName;
            if (!string.IsNullOrWhiteSpace(controlPresentation.fallbackText))
            {
                fallbackText = controlPresentation.fallbackText;
            }
        }

        presentation = new InputPresentation(action, bindingGroup, deviceStyle, controlPath, fallbackText, localizedName, sprite);
        return true;
    }

    /// <summary>
    /// Starts listening for a new control for the primary binding of one rebindable command. It
    /// refuses while another rebind runs or when the command or its primary binding is missing. The
    /// action is switched off first because the Input System does not rebind an enabled action, and
    /// FinishInteractiveRebind switches it back on only if it was on.
    /// </summary>
    public bool BeginInteractiveRebind(
        UIInputAction action,
        InputBindingGroup bindingGroup,
        object owner = null,
        Action<bool> onFinished = null)
    {
        if (IsRebinding ||
            !IsActionRebindable(action) ||
            !TryGetAction(action, out InputAction inputAction) ||
            !TryGetPrimaryBindingIndex(action, bindingGroup, out int bindingIndex))
        {
            return false;
        }

        _rebindingAction = action;
        _rebindingGroup = bindingGroup;
        _rebindingInputAction = inputAction;
        _rebindingActionWasEnabled = inputAction.enabled;
        _rebindingOwner = owner;
        _rebindCompletion = onFinished;

        if (_rebindingActionWasEnabled)
        {
            inputAction.Disable();
        }

        // Pointer position, pointer delta, scroll and both analog sticks can never be picked, and
        // Escape cancels. The OnPotentialMatch handler decides each candidate, and both the cancel
        // and completion paths reach FinishInteractiveRebind with the matching flag.
        InputActionRebindingExtensions.RebindingOperation operation = inputAction
            .PerformInteractiveRebinding(bindingIndex)
            .WithControlsExcluding("<Pointer>/position")
            .WithControlsExcluding("<Pointer>/delta")
            .WithControlsExcluding("<Mouse>/scroll")
            .WithControlsExcluding("<Gamepad>/leftStick")
            .WithControlsExcluding("<Gamepad>/rightStick")
            .WithCancelingThrough("<Keyboard>/escape")
            .WithTimeout(RebindTimeoutSeconds)
            .WithActionEventNotificationsBeingSuppressed()
            .OnPotentialMatch(HandlePotentialRebindMatch)
            .OnCancel(completedOperation => FinishInteractiveRebind(completedOperation, false))
            .OnComplete(completedOperation => FinishInteractiveRebind(completedOperation, true));

        // Candidates are limited to the requested group's devices; for keyboard/mouse both the
        // Keyboard and Mouse paths are added.
        if (bindingGroup == InputBindingGroup.Gamepad)
        {
            operation.WithControlsHavingToMatchPath("<Gamepad>");
        }
        else
        {
            operation.WithControlsHavingToMatchPath("<Keyboard>");
            operation.WithControlsHavingToMatchPath("<Mouse>");
        }

        // Stored before Start so IsRebinding is already true and RefreshInputSuppression switches
        // off the UI module before any input is taken.
        _rebindingOperation = operation;
        RefreshInputSuppression();
        operation.Start();
        return true;
    }

    /// <summary>
    /// Takes the first candidate control straight away, except that a left click landing on a UI
    /// Button cancels the rebind, so clicking a menu button never becomes the new binding.
    /// </summary>
    private static void HandlePotentialRebindMatch(
        InputActionRebindingExtensions.RebindingOperation operation)
    {
        if (IsLeftClickOverUiButton(operation.selectedControl))
        {
            operation.Cancel();
            return;
        }

        operation.Complete();
    }

    /// <summary>
    /// True only for the mouse's left button while an EventSystem exists and a raycast from every
    /// raycaster at the pointer position hits an object with a Button on it or a parent.
    /// </summary>
    private static bool IsLeftClickOverUiButton(InputControl control)
    {
        Mouse mouse = control?.device as Mouse;
        if (mouse == null || control != mouse.leftButton || EventSystem.current == null)
        {
            return false;
        }

        PointerEventData pointerEventData = new(EventSystem.current)
        {
            position = mouse.position.ReadValue()
        };

        RebindUiRaycastResults.Clear();
        EventSystem.current.RaycastAll(pointerEventData, RebindUiRaycastResults);

        for (int i = 0; i < RebindUiRaycastResults.Count; i++)
        {
            GameObject hitObject = RebindUiRaycastResults[i].gameObject;
            if (hitObject != null && hitObject.GetComponentInParent<Button>() != null)
            {
                return true;
            }
        }

        return false;
    }

    public bool BeginInteractiveRebindForCurrentDevice(
        UIInputAction action,
        object owner = null,
        Action<bool> onFinished = null)
    {
        return BeginInteractiveRebind(action, CurrentBindingGroup, owner, onFinished);
    }

    /// <summary>
    /// A null owner cancels any running rebind; otherwise only the owner given at start may cancel.
    /// Cancel reaches FinishInteractiveRebind through OnCancel.
    /// </summary>
    public bool CancelInteractiveRebind(object owner = null)
    {
        if (_rebindingOperation == null || (owner != null && owner != _rebindingOwner))
        {
            return false;
        }

        _rebindingOperation.Cancel();
        return true;
    }

    /// <summary>
    /// Removes the override on the primary binding with the action switched off, then deletes the
    /// saved key, saves and raises OnBindingChanged. Nothing is deleted when the command or primary
    /// binding is missing.
    /// </summary>
    public bool ResetBinding(UIInputAction action, InputBindingGroup bindingGroup)
    {
        if (!TryGetAction(action, out InputAction inputAction) ||
            !TryGetPrimaryBindingIndex(action, bindingGroup, out int bindingIndex))
        {
            return false;
        }

        bool actionWasEnabled = inputAction.enabled;
        if (actionWasEnabled)
        {
            inputAction.Disable();
        }

        inputAction.RemoveBindingOverride(bindingIndex);

        if (actionWasEnabled)
        {
            inputAction.Enable();
        }

        PlayerPrefs.DeleteKey(GetBindingPreferenceKey(action, bindingGroup));
        PlayerPrefs.Save();
        OnBindingChanged?.Invoke(action);
        return true;
    }

    public bool ResetActionBindings(UIInputAction action)
    {
        // The non-short-circuit |= makes sure the gamepad group is reset even when the
        // keyboard/mouse reset already returned true; PlayerPrefs is saved once for both.
        bool changed = ResetBindingWithoutSaving(action, InputBindingGroup.KeyboardMouse);
        changed |= ResetBindingWithoutSaving(action, InputBindingGroup.Gamepad);

        if (!changed)
        {
            return false;
        }

        PlayerPrefs.Save();
        OnBindingChanged?.Invoke(action);
        return true;
    }

    /// <summary>
    /// A running rebind is cancelled first so it finishes before its binding is reset. Each
    /// rebindable command that had a primary binding raises OnBindingChanged, and PlayerPrefs is
    /// saved once at the end.
    /// </summary>
    public void ResetAllBindings()
    {
        CancelInteractiveRebind();

        foreach (UIInputAction action in RebindableActions)
        {
            bool changed = ResetBindingWithoutSaving(action, InputBindingGroup.KeyboardMouse);
            changed |= ResetBindingWithoutSaving(action, InputBindingGroup.Gamepad);

            if (changed)
            {
                OnBindingChanged?.Invoke(action);
            }
        }

        PlayerPrefs.Save();
    }

    /// <summary>
    /// The saved key is deleted before any lookup, so it is removed even for commands without a
    /// primary binding. True means a primary binding was found and reset, not that an override was
    /// actually present.
    /// </summary>
    private bool ResetBindingWithoutSaving(UIInputAction action, InputBindingGroup bindingGroup)
    {
        PlayerPrefs.DeleteKey(GetBindingPreferenceKey(action, bindingGroup));

        if (!TryGetAction(action, out InputAction inputAction) ||
            !TryGetPrimaryBindingIndex(action, bindingGroup, out int bindingIndex))
        {
            return false;
        }

        bool actionWasEnabled = inputAction.enabled;
        if (actionWasEnabled)
        {
            inputAction.Disable();
        }

        inputAction.RemoveBindingOverride(bindingIndex);

        if (actionWasEnabled)
        {
            inputAction.Enable();
        }

        return true;
    }

    /// <summary>
    /// Ignores callbacks from any operation other than the current one. State is copied into locals
    /// before the fields are cleared, so the action can be switched back on, suppression lifted and
    /// listeners called with IsRebinding already false.
    /// </summary>
    private void FinishInteractiveRebind(
        InputActionRebindingExtensions.RebindingOperation operation,
        bool completed)
    {
        if (operation != _rebindingOperation)
        {
            return;
        }

        UIInputAction action = _rebindingAction;
        InputBindingGroup bindingGroup = _rebindingGroup;
        InputAction inputAction = _rebindingInputAction;
        bool actionWasEnabled = _rebindingActionWasEnabled;
        Action<bool> completion = _rebindCompletion;

        if (completed && operation.selectedControl != null)
        {
            // The chosen control becomes a device-neutral path that is applied to the primary
            // binding and saved. When no path can be built, the result is reported as not
            // completed and nothing is stored.
            string portablePath = BuildPortableBindingPath(operation.selectedControl, bindingGroup);
            if (!string.IsNullOrWhiteSpace(portablePath) &&
                TryGetPrimaryBindingIndex(action, bindingGroup, out int targetBindingIndex))
            {
                inputAction.ApplyBindingOverride(targetBindingIndex, portablePath);
                PlayerPrefs.SetString(GetBindingPreferenceKey(action, bindingGroup), portablePath);
                PlayerPrefs.Save();
            }
            else
            {
                completed = false;
            }
        }

        _rebindingOperation = null;
        _rebindingInputAction = null;
        _rebindingOwner = null;
        _rebindCompletion = null;
        operation.Dispose();

        if (actionWasEnabled && inputAction != null)
        {
            inputAction.Enable();
        }

        RefreshInputSuppression();

        // OnBindingChanged fires only for an applied binding; the caller's callback always runs
        // last with the final result.
        if (completed)
        {
            OnBindingChanged?.Invoke(action);
        }

        completion?.Invoke(completed);
    }

    /// <summary>
    /// Walks from the control up to the device, which is not included because its parent is null. A
    /// D-pad left press yields "dpad/left" and becomes "&lt;Gamepad&gt;/dpad/left" for the gamepad
    /// group whatever the pad's layout. The Q key becomes "&lt;Keyboard&gt;/q", and a control that
    /// is itself a device, or that belongs to another device type in the keyboard/mouse group,
    /// gives an empty string.
    /// </summary>
    private static string BuildPortableBindingPath(InputControl control, InputBindingGroup bindingGroup)
    {
        if (control == null)
        {
            return string.Empty;
        }

        Stack<string> namePath = new();
        for (InputControl current = control; current != null && current.parent != null; current = current.parent)
        {
            namePath.Push(current.name);
        }

        if (namePath.Count == 0)
        {
            return string.Empty;
        }

        string controlPath = string.Join("/", namePath);
        if (bindingGroup == InputBindingGroup.Gamepad)
        {
            return $"<Gamepad>/{controlPath}";
        }

        if (control.device is Keyboard)
        {
            return $"<Keyboard>/{controlPath}";
        }

        if (control.device is Mouse)
        {
            return $"<Mouse>/{controlPath}";
        }

        return string.Empty;
    }

    /// <summary>
    /// Applies a saved path to the primary binding only if it starts with the group's device
    /// prefix; a blank or mismatched saved value is deleted so it is not tried again.
    /// </summary>
    private void LoadBindingOverride(UIInputAction action, InputBindingGroup bindingGroup)
    {
        if (!TryGetAction(action, out InputAction inputAction) ||
            !TryGetPrimaryBindingIndex(action, bindingGroup, out int bindingIndex))
        {
            return;
        }

        string key = GetBindingPreferenceKey(action, bindingGroup);
        if (!PlayerPrefs.HasKey(key))
        {
            return;
        }

        string bindingPath = PlayerPrefs.GetString(key, string.Empty);
        if (!IsBindingPathValidForGroup(bindingPath, bindingGroup))
        {
            PlayerPrefs.DeleteKey(key);
            return;
        }

        inputAction.ApplyBindingOverride(bindingIndex, bindingPath);
    }

    /// <summary>
    /// A registered null action counts as missing, so callers can use the out value without a
    /// further check.
    /// </summary>
    private bool TryGetAction(UIInputAction action, out InputAction inputAction)
    {
        return _uiActions.TryGetValue(action, out inputAction) && inputAction != null;
    }

    private bool TryGetPrimaryBindingIndex(UIInputAction action, InputBindingGroup bindingGroup, out int bindingIndex)
    {
        return _primaryBindingIndices.TryGetValue((action, bindingGroup), out bindingIndex);
    }

    private static string GetBindingGroupName(InputBindingGroup bindingGroup)
    {
        return bindingGroup == InputBindingGroup.Gamepad ? GamepadBindingGroup : KeyboardMouseBindingGroup;
    }

    private static string GetBindingPreferenceKey(UIInputAction action, InputBindingGroup bindingGroup)
    {
        return $"{BindingPreferencePrefix}.{action}.{bindingGroup}";
    }

    /// <summary>
    /// Case-insensitive prefix check that accepts the forms BuildPortableBindingPath produces:
    /// &lt;Gamepad&gt;/ for the gamepad group, &lt;Keyboard&gt;/ or &lt;Mouse&gt;/ for the other.
    /// </summary>
    private static bool IsBindingPathValidForGroup(string bindingPath, InputBindingGroup bindingGroup)
    {
        if (string.IsNullOrWhiteSpace(bindingPath))
        {
            return false;
        }

        if (bindingGroup == InputBindingGroup.Gamepad)
        {
            return bindingPath.StartsWith("<Gamepad>/", StringComparison.OrdinalIgnoreCase);
        }

        return bindingPath.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase) ||
               bindingPath.StartsWith("<Mouse>/", StringComparison.OrdinalIgnoreCase);
    }

    // Get cursor movement (right stick)
    public Vector2 GetCursorMovement()
    {
        // Zero while suppressed or before setup. The deadzone applies to mouse delta as well, so a
        // delta of (0.1, 0.1) with squared length 0.02 comes back as zero.
        if (IsGameplayInputSuppressed || _cursorMovementAction == null)
        {
            return Vector2.zero;
        }

        return ApplyStickDeadzone(_cursorMovementAction.ReadValue<Vector2>());
    }
    /// <summary>
    /// The legacy Input class queries below are gated by suppression except
    /// WasKeyPressedThisFrameUnfiltered and GetPointerPosition, which always report raw state.
    /// </summary>
    public bool IsKeyPressed(KeyCode key)
    {
        return !IsGameplayInputSuppressed && Input.GetKey(key);
    }

    public bool WasKeyPressedThisFrame(KeyCode key)
    {
        return !IsGameplayInputSuppressed && WasKeyPressedThisFrameUnfiltered(key);
    }

    public bool WasKeyPressedThisFrameUnfiltered(KeyCode key)
    {
        return Input.GetKeyDown(key);
    }

    public bool IsMouseButtonPressed(int button)
    {
        return !IsGameplayInputSuppressed && Input.GetMouseButton(button);
    }

    public bool WasMouseButtonPressedThisFrame(int button)
    {
        return !IsGameplayInputSuppressed && Input.GetMouseButtonDown(button);
    }

    public bool WasMouseButtonReleasedThisFrame(int button)
    {
        return !IsGameplayInputSuppressed && Input.GetMouseButtonUp(button);
    }

    public Vector2 GetPointerPosition()
    {
        return Input.mousePosition;
    }

    public Vector2 GetScrollDelta()
    {
        return IsGameplayInputSuppressed ? Vector2.zero : Input.mouseScrollDelta;
    }

    public float GetAxis(string axisName)
    {
        return IsGameplayInputSuppressed ? 0f : Input.GetAxis(axisName);
    }

    public float GetAxisRaw(string axisName)
    {
        return IsGameplayInputSuppressed ? 0f : Input.GetAxisRaw(axisName);
    }

    /// <summary>
    /// Restores the UI module and drops any rebind without calling its callbacks, because the field
    /// is cleared before Dispose and FinishInteractiveRebind ignores operations that are no longer
    /// current. A duplicate destroyed in Awake also runs this, but it leaves Instance alone and has
    /// no actions to dispose.
    /// </summary>
    private void OnDestroy()
    {
        RestoreUiInputModule();

        if (_rebindingOperation != null)
        {
            InputActionRebindingExtensions.RebindingOperation operation = _rebindingOperation;
            _rebindingOperation = null;
            operation.Dispose();
        }

        if (Instance == this)
        {
            Instance = null;
        }

        // Disable and dispose input actions
        if (_cursorMovementAction != null)
        {
            _cursorMovementAction.Disable();
            _cursorMovementAction.Dispose();
            _cursorMovementAction = null;
        }

        foreach (InputAction action in _uiActions.Values)
        {
            action.Disable();
            action.Dispose();
        }

        _uiActions.Clear();
        _primaryBindingIndices.Clear();
        _uiActionOwners.Clear();
        _uiActionConsumedFrames.Clear();
    }
    /// <summary>
    /// Suppression is refreshed every frame because the console can open or close at any time.
    /// While suppressed the mouse position is re-cached, so pointer movement during that time does
    /// not switch the input method when suppression ends.
    /// </summary>
    private void Update()
    {
        RefreshInputSuppression();

        if (IsGameplayInputSuppressed)
        {
            CacheCurrentMousePosition();
            return;
        }

        DetectInputMethod();
    }

    /// <summary>
    /// While suppressed, switches off the current EventSystem's input module and remembers its
    /// previous state. If the EventSystem's module changes, the old one is restored before the new
    /// one is switched off. When no longer suppressed, it restores the module.
    /// </summary>
    public void RefreshInputSuppression()
    {
        if (!IsGameplayInputSuppressed)
        {
            RestoreUiInputModule();
            return;
        }

        BaseInputModule inputModule = EventSystem.current != null
            ? EventSystem.current.GetComponent<BaseInputModule>()
            : null;
        if (_suppressedUiInputModule == inputModule)
        {
            return;
        }

        RestoreUiInputModule();

        if (inputModule == null)
        {
            return;
        }

        _suppressedUiInputModule = inputModule;
        _suppressedUiInputModuleWasEnabled = inputModule.enabled;
        inputModule.enabled = false;
    }

    private void RestoreUiInputModule()
    {
        if (_suppressedUiInputModule == null)
        {
            return;
        }

        _suppressedUiInputModule.enabled = _suppressedUiInputModuleWasEnabled;
        _suppressedUiInputModule = null;
    }

    /// <summary>
    /// A gamepad wins only if it updated this frame, has input beyond noise and updated later than
    /// keyboard or mouse. Otherwise any keyboard or mouse activity selects keyboard, and a frame
    /// with no activity leaves the method unchanged.
    /// </summary>
    private void DetectInputMethod()
    {
        double keyboardOrMouseUpdateTime = GetKeyboardOrMouseUpdateTime();
        Gamepad gamepad = Gamepad.current;

        if (gamepad != null &&
            gamepad.wasUpdatedThisFrame &&
            HasMeaningfulGamepadInput(gamepad) &&
            gamepad.lastUpdateTime > keyboardOrMouseUpdateTime)
        {
            SetInputMethod(InputMethod.Gamepad, gamepad);
            return;
        }

        if (keyboardOrMouseUpdateTime > 0.0)
        {
            SetInputMethod(InputMethod.Keyboard, null);
        }
    }

    /// <summary>
    /// Returns 0.0 when neither keyboard nor mouse had activity this frame. The mouse check runs
    /// even after a keyboard update so the cached mouse position is refreshed once per frame.
    /// </summary>
    private double GetKeyboardOrMouseUpdateTime()
    {
        double latestTime = 0.0;

        if (Keyboard.current != null && Keyboard.current.wasUpdatedThisFrame)
        {
            latestTime = Keyboard.current.lastUpdateTime;
        }

        if (Mouse.current != null && HasMeaningfulMouseInput())
        {
            latestTime = Math.Max(latestTime, Mouse.current.lastUpdateTime);
        }

        return latestTime;
    }

    /// <summary>
    /// Counts movement, a left, right or middle press this frame, or non-zero scroll; held buttons
    /// and releases do not count.
    /// </summary>
    private bool HasMeaningfulMouseInput()
    {
        if (Mouse.current == null)
        {
            return false;
        }

        return DidMousePositionChangeThisFrame() ||
               Mouse.current.leftButton.wasPressedThisFrame ||
               Mouse.current.rightButton.wasPressedThisFrame ||
               Mouse.current.middleButton.wasPressedThisFrame ||
               Mouse.current.scroll.ReadValue() != Vector2.zero;
    }

    /// <summary>
    /// Advances the cached position on each call, so calling it twice in one frame would report no
    /// change the second time. The first sample after a reset only seeds the cache and reports no
    /// change.
    /// </summary>
    private bool DidMousePositionChangeThisFrame()
    {
        if (Mouse.current == null)
        {
            _hasLastMousePosition = false;
            return false;
        }

        Vector2 mousePosition = Mouse.current.position.ReadValue();
        if (!_hasLastMousePosition)
        {
            _lastMousePosition = mousePosition;
            _hasLastMousePosition = true;
            return false;
        }

        bool changed = mousePosition != _lastMousePosition;
        _lastMousePosition = mousePosition;
        return changed;
    }

    private void CacheCurrentMousePosition()
    {
        if (Mouse.current == null)
        {
            _hasLastMousePosition = false;
            _lastMousePosition = Vector2.zero;
            return;
        }

        _lastMousePosition = Mouse.current.position.ReadValue();
        _hasLastMousePosition = true;
    }

    /// <summary>
    /// Either stick outside the deadzone counts as input. After that, any button control on the pad
    /// that is pressed past its press point counts, which covers face buttons, shoulders, triggers
    /// and the D-pad.
    /// </summary>
    private static bool HasMeaningfulGamepadInput(Gamepad gamepad)
    {
        if (ApplyStickDeadzone(gamepad.leftStick.ReadValue()) != Vector2.zero)
        {
            return true;
        }

        if (ApplyStickDeadzone(gamepad.rightStick.ReadValue()) != Vector2.zero)
        {
            return true;
        }

        foreach (InputControl control in gamepad.allControls)
        {
            if (control is ButtonControl button &&
                control != gamepad.leftStick &&
                control != gamepad.rightStick &&
                button.IsPressed())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares squared length to avoid a square root: (0.1, 0.15) gives 0.0325 &lt; 0.04 and
    /// becomes zero, while (0.3, 0) gives 0.09 and is kept.
    /// </summary>
    private static Vector2 ApplyStickDeadzone(Vector2 value)
    {
        const float stickDeadzoneSquared = StickDeadzone * StickDeadzone;
        return value.sqrMagnitude < stickDeadzoneSquared ? Vector2.zero : value;
    }

    /// <summary>
    /// Also fires when the method stays Gamepad but a different pad becomes current.
    /// </summary>
    private void SetInputMethod(InputMethod method, Gamepad gamepad)
    {
        if (CurrentInputMethod == method && CurrentGamepad == gamepad)
        {
            return;
        }

        Debug.Log($"Input method changed to: {method}");
        CurrentInputMethod = method;
        CurrentGamepad = gamepad;
        OnInputMethodChanged?.Invoke(method, gamepad);
    }

    /// <summary>
    /// Keyboard mode always maps to the keyboard/mouse style. For gamepads the PlayStation layouts
    /// are checked before the Xbox substrings, and a null or unmatched pad falls back to the
    /// generic style.
    /// </summary>
    public static InputDeviceStyle GetDeviceStyle(InputMethod inputMethod, Gamepad gamepad)
    {
        if (inputMethod != InputMethod.Gamepad)
        {
            return InputDeviceStyle.KeyboardMouse;
        }

        if (IsPlayStationGamepad(gamepad))
        {
            return InputDeviceStyle.PlayStation;
        }

        if (IsXboxGamepad(gamepad))
        {
            return InputDeviceStyle.Xbox;
        }

        return InputDeviceStyle.GenericGamepad;
    }

    private static bool IsPlayStationGamepad(Gamepad gamepad)
    {
        if (gamepad == null)
        {
            return false;
        }

        string layoutName = gamepad.layout;
        for (int i = 0; i < PlayStationGamepadLayouts.Length; i++)
        {
            if (string.Equals(layoutName, PlayStationGamepadLayouts[i], StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any layout whose name contains "XInput" or "Xbox", ignoring case, counts as an Xbox pad.
    /// </summary>
    private static bool IsXboxGamepad(Gamepad gamepad)
    {
        if (gamepad == null || string.IsNullOrWhiteSpace(gamepad.layout))
        {
            return false;
        }

        return gamepad.layout.IndexOf("XInput", StringComparison.OrdinalIgnoreCase) >= 0 ||
               gamepad.layout.IndexOf("Xbox", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
