/*
 * Singleton controller that switches between the in-game menu screens and back to the game view.
 * DisplayMenu checks availability, moves a selection outline to the menu's button, and then either
 * hands its show and completion callbacks to a ScreenFader camera switch or runs both at once when
 * no fader or camera is found. ShowMenu toggles the shared canvas groups, each menu's own canvas
 * groups and panel objects, then raises CurrentMenuChanged; HideAllMenus does the reverse. Button
 * listeners are added on enable and removed on disable through a list kept in step with menus by
 * index. Update eases the outline toward the selected button every frame in unscaled time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameMenuUI : MonoBehaviour
{
    /// <summary>
    /// Inspector entry for one menu. Several entries may share a type: ShowMenu gathers panels from
    /// all of them, while Find-based lookups use only the first match.
    /// </summary>
    [Serializable]
    public class Menu
    {
        public MenuType type;
        [Tooltip("Camera activated at the midpoint of the transition to this menu.")]
        public GameObject targetCamera;
        public MenuButton button;
        public List<CanvasGroup> canvasGroups = new List<CanvasGroup>();
        [Tooltip("GameObjects enabled while this menu is displayed and disabled otherwise.")]
        public List<GameObject> gameObjects = new List<GameObject>();
    }

    /// <summary>
    /// Set by the first instance's Awake; a later instance logs a warning and leaves it unchanged,
    /// though its own enable and start logic still runs.
    /// </summary>
    public static GameMenuUI Instance { get; private set; }

    public enum MenuType
    {
        Skilltree,
        Map,
        Army,
        Journal
    }

    [SerializeField] private List<Menu> menus = new List<Menu>();
    [SerializeField] private List<CanvasGroup> menuCanvasGroups = new List<CanvasGroup>();
    [SerializeField] private CanvasGroup switcherCanvas;
    [SerializeField] private RectTransform selectionOutline;
    [SerializeField, Min(0f)] private float outlinePositionLerpSpeed = 12f;
    [SerializeField, Min(0f)] private float outlineScaleLerpSpeed = 12f;
    [SerializeField, Min(0f)] private float outlineSizeLerpSpeed = 12f;
    [SerializeField] private ScreenFader screenFader;

    /// <summary>
    /// Kept index-aligned with menus: slot i holds the listener added to menus[i], or null, so
    /// RemoveButtonListeners can pair them by position.
    /// </summary>
    private readonly List<UnityEngine.Events.UnityAction> registeredActions = new List<UnityEngine.Events.UnityAction>();
    /// <summary>
    /// Last alert per menu type; a missing key reads as no alert.
    /// </summary>
    private readonly Dictionary<MenuType, bool> menuAlertStates = new Dictionary<MenuType, bool>();
    /// <summary>
    /// Null means no menu is shown.
    /// </summary>
    private MenuType? currentMenuType;
    private RectTransform selectedButtonRect;

    public MenuType? CurrentMenuType => currentMenuType;

    public event Action<MenuType?> CurrentMenuChanged;
    public event Action<MenuType, bool> MenuAlertChanged;
    public event Action MenuAvailabilityChanged;

    public bool IsMenuActive(MenuType menuType)
    {
        return isActiveAndEnabled && currentMenuType == menuType;
    }

    public void SetMenuAlert(MenuType menuType, bool active)
    {
        // The first call for a type counts as a change even when it sets false, so
        // SetMenuAlert(Map, false) raises MenuAlertChanged once.
        bool stateChanged = !menuAlertStates.TryGetValue(menuType, out bool previousState) || previousState != active;
        menuAlertStates[menuType] = active;

        // The button is updated on every call, whether or not the stored state changed.
        menus.Find(entry => entry != null && entry.type == menuType)?.button?.SetAlert(active);

        if (stateChanged)
        {
            MenuAlertChanged?.Invoke(menuType, active);
        }
    }

    public bool IsMenuAlertActive(MenuType menuType)
    {
        return menuAlertStates.TryGetValue(menuType, out bool active) && active;
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("Multiple GameMenuUI instances found. Using the first instance.");
            return;
        }

        Instance = this;
        CacheSwitcherCanvas();
    }

    private void OnEnable()
    {
        RegisterButtonListeners();
    }

    private void Start()
    {
        RegisterMenuCameras();
        RefreshMenuAvailability();
    }

    private void OnDisable()
    {
        RemoveButtonListeners();
    }

    private void Update()
    {
        AnimateSelectionOutline();
    }

    public void DisplayMenu(MenuType menuType)
    {
        DisplayMenu(menuType, null);
    }

    public void DisplayMenu(MenuType menuType, Action onComplete)
    {
        // Asking for the menu already shown, or an unavailable one, returns without invoking
        // onComplete.
        if (currentMenuType == menuType)
        {
            return;
        }

        if (!IsMenuAvailable(menuType))
        {
            return;
        }

        // The outline starts moving to the new button at once, before any fade.
        UpdateSelectionOutline(menuType);

        Menu menu = menus.Find(menu => menu != null && menu.type == menuType);
        if (menuType == MenuType.Map)
        {
            MapUI.Instance?.RefreshLevelButtons(false);
        }

        var showMenu = new Action(() => ShowMenu(menuType));
        var completeTransition = new Action(() =>
        {
            if (menuType == MenuType.Map)
            {
                MapUI.Instance?.RefreshBiomeClouds();
                MapUI.Instance?.FocusOnSelectedLevel();
                MapUI.Instance?.PlayPendingLevelUnlocks();
            }

            onComplete?.Invoke();
        });

        ScreenFader fader = GetScreenFader();
        // Returns null without a fader, and Army and Journal have no fallback camera, so unless a
        // camera is assigned those switch at once, showing first and then completing.
        GameObject targetCamera = ResolveMenuCamera(menu, fader);

        if (fader != null && targetCamera != null)
        {
            fader.SwitchToCamera(targetCamera, completeTransition, showMenu);
        }
        else
        {
            showMenu();
            completeTransition();
        }
    }

    public void DisplayGame()
    {
        DisplayGame(null);
    }

    public void DisplayGame(Action onComplete)
    {
        ScreenFader fader = GetScreenFader();
        if (fader != null)
        {
            // HideAllMenus is handed to the fader; without a fader the menus hide first and
            // onComplete runs right after.
            fader.SwitchToGame(onComplete, HideAllMenus);
            return;
        }

        HideAllMenus();
        onComplete?.Invoke();
    }

    private void ShowMenu(MenuType menuType)
    {
        // Set first so UpdateSwitcherCanvasVisibility sees a menu as open.
        currentMenuType = menuType;

        SetMenuCanvasGroupsVisible(true);
        UpdateSwitcherCanvasVisibility();

        // Panels are collected first so that an object listed under several entries stays active
        // when any entry of the shown type lists it; otherwise a later entry of another type would
        // switch it off again.
        HashSet<GameObject> currentMenuPanels = new HashSet<GameObject>();
        foreach (Menu menu in menus)
        {
            if (menu == null || menu.type != menuType || menu.gameObjects == null)
            {
                continue;
            }

            foreach (GameObject panel in menu.gameObjects)
            {
                if (panel != null)
                {
                    currentMenuPanels.Add(panel);
                }
            }
        }

        foreach (Menu menu in menus)
        {
            if (menu == null)
            {
                continue;
            }

            bool isDisplayed = menu.type == menuType;
            foreach (CanvasGroup canvasGroup in menu.canvasGroups)
            {
                SetCanvasGroupVisible(canvasGroup, isDisplayed);
            }

            SetGameObjectsActive(menu.gameObjects, currentMenuPanels);
        }

        if (menuType == MenuType.Army)
        {
            ShowArmyIntroductionIfNeeded();
        }

        CurrentMenuChanged?.Invoke(currentMenuType);
    }

    private static void ShowArmyIntroductionIfNeeded()
    {
        var storyData = StoryManager.Instance != null
            ? StoryManager.Instance.Data
            : GameManager.Instance?.StoryData;
        // Saving and the dialog only happen when story data exists and
        // MarkArmyMenuIntroductionShown returns true.
        if (storyData == null || !storyData.MarkArmyMenuIntroductionShown())
        {
            return;
        }

        GameManager.Instance?.Save();
        DialogManager.Instance?.QueueDialog(
            LocalizationHelper.GetLocalizedString("instruction.army"),
            DialogCharacter.Queen
        );
    }

    public void HideAllMenus()
    {
        currentMenuType = null;
        UpdateSelectionOutline(null);
        SetMenuCanvasGroupsVisible(false);
        SetCanvasGroupVisible(switcherCanvas, false);

        foreach (Menu menu in menus)
        {
            if (menu == null)
            {
                continue;
            }

            foreach (CanvasGroup canvasGroup in menu.canvasGroups)
            {
                SetCanvasGroupVisible(canvasGroup, false);
            }

            SetGameObjectsActive(menu.gameObjects, false);
        }

        CurrentMenuChanged?.Invoke(currentMenuType);
    }

    private void SetMenuCanvasGroupsVisible(bool visible)
    {
        foreach (CanvasGroup canvasGroup in menuCanvasGroups)
        {
            SetCanvasGroupVisible(canvasGroup, visible);
        }
    }

    private void RegisterButtonListeners()
    {
        // Removing first means a repeated enable cannot leave a listener from this list added
        // twice.
        RemoveButtonListeners();

        foreach (Menu menu in menus)
        {
            if (menu == null || menu.button == null)
            {
                // The null placeholder keeps registeredActions aligned with menus.
                registeredActions.Add(null);
                continue;
            }

            MenuType menuType = menu.type;
            // The type is copied at registration, so each button opens the type its entry had
            // then.
            UnityEngine.Events.UnityAction action = () => DisplayMenu(menuType);
            menu.button.AddListener(action);
            registeredActions.Add(action);
        }
    }

    public void RefreshMenuAvailability()
    {
        foreach (Menu menu in menus)
        {
            if (menu?.button == null)
            {
                continue;
            }

            // Unavailable menus have their button hidden rather than disabled.
            menu.button.gameObject.SetActive(IsMenuAvailable(menu.type));
        }

        // The outline and switcher are refreshed because hiding buttons can change both the
        // selected target and the active button count.
        UpdateSelectionOutline(currentMenuType);
        UpdateSwitcherCanvasVisibility();
        MenuAvailabilityChanged?.Invoke();
    }

    private void UpdateSwitcherCanvasVisibility()
    {
        CacheSwitcherCanvas();
        // The switcher shows only while a menu is open and at least two buttons are active, so
        // with just the map unlocked it stays hidden.
        SetCanvasGroupVisible(switcherCanvas, currentMenuType.HasValue && CountActiveMenuButtons() >= 2);
    }

    private void CacheSwitcherCanvas()
    {
        if (switcherCanvas != null)
        {
            return;
        }

        // Falls back to a child named "SwitcherCanvas" when none is assigned.
        Transform switcherTransform = transform.Find("SwitcherCanvas");
        if (switcherTransform != null)
        {
            switcherCanvas = switcherTransform.GetComponent<CanvasGroup>();
        }
    }

    private int CountActiveMenuButtons()
    {
        int activeButtonCount = 0;
        foreach (Menu menu in menus)
        {
            // activeInHierarchy also counts a button as inactive when one of its parents is off.
            if (menu?.button != null && menu.button.gameObject.activeInHierarchy)
            {
                activeButtonCount++;
            }
        }

        return activeButtonCount;
    }

    private void UpdateSelectionOutline(MenuType? menuType)
    {
        // The outline is hidden when no type is given or the type has no button.
        selectedButtonRect = null;

        foreach (Menu menu in menus)
        {
            if (menu?.button != null && menuType.HasValue && menuType.Value == menu.type)
            {
                selectedButtonRect = menu.button.RectTransform;
                break;
            }
        }

        if (selectionOutline != null)
        {
            selectionOutline.gameObject.SetActive(selectedButtonRect != null);
        }
    }

    private void AnimateSelectionOutline()
    {
        if (selectionOutline == null || selectedButtonRect == null)
        {
            return;
        }

        // 1 − e^(−speed·dt) makes the easing independent of frame rate. At speed 12, a frame of
        // 1/60 s covers about 18% of the remaining gap, and a frame of 1/30 s covers about 33%,
        // the same as two 1/60 s frames.
        float lerpFactor = 1f - Mathf.Exp(-outlinePositionLerpSpeed * Time.unscaledDeltaTime);
        float scaleLerpFactor = 1f - Mathf.Exp(-outlineScaleLerpSpeed * Time.unscaledDeltaTime);
        float sizeLerpFactor = 1f - Mathf.Exp(-outlineSizeLerpSpeed * Time.unscaledDeltaTime);

        selectionOutline.position = Vector3.Lerp(
            selectionOutline.position,
            selectedButtonRect.position,
            lerpFactor
        );
        selectionOutline.localScale = Vector3.Lerp(
            selectionOutline.localScale,
            GetTargetOutlineScale(),
            scaleLerpFactor
        );

        // The size is set through SetSizeWithCurrentAnchors so the result holds whatever anchors
        // the outline uses.
        Vector2 currentSize = selectionOutline.rect.size;
        Vector2 targetSize = selectedButtonRect.rect.size;
        Vector2 interpolatedSize = Vector2.Lerp(currentSize, targetSize, sizeLerpFactor);

        selectionOutline.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, interpolatedSize.x);
        selectionOutline.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, interpolatedSize.y);
    }

    /// <summary>
    /// Divides the button's world scale by the outline parent's world scale, giving a local scale
    /// that makes the outline's world scale match the button.
    /// </summary>
    private Vector3 GetTargetOutlineScale()
    {
        Vector3 selectedButtonScale = selectedButtonRect.lossyScale;
        Transform outlineParent = selectionOutline.parent;

        if (outlineParent == null)
        {
            return selectedButtonScale;
        }

        Vector3 parentScale = outlineParent.lossyScale;
        return new Vector3(
            DivideScale(selectedButtonScale.x, parentScale.x),
            DivideScale(selectedButtonScale.y, parentScale.y),
            DivideScale(selectedButtonScale.z, parentScale.z)
        );
    }

    private static float DivideScale(float scale, float parentScale)
    {
        // A zero parent scale would divide by zero, so the button's scale is used unchanged.
        return Mathf.Approximately(parentScale, 0f) ? scale : scale / parentScale;
    }

    public bool IsMenuAvailable(MenuType menuType)
    {
        // Without a GameManager every menu counts as available.
        if (GameManager.Instance == null)
        {
            return true;
        }

        switch (menuType)
        {
            case MenuType.Map:
                return GameManager.Instance.CanAccessMap();

            case MenuType.Skilltree:
                return GameManager.Instance.CanAccessSkillTree();

            case MenuType.Army:
                return GameManager.Instance.CanAccessArmyComposer();

            case MenuType.Journal:
                return GameManager.Instance.CanAccessJournal();

            default:
                return true;
        }
    }

    private void RemoveButtonListeners()
    {
        // Bounded by both counts, so lists of different length are never indexed past either end.
        for (int i = 0; i < registeredActions.Count && i < menus.Count; i++)
        {
            Menu menu = menus[i];
            UnityEngine.Events.UnityAction action = registeredActions[i];
            if (menu?.button != null && action != null)
            {
                menu.button.RemoveListener(action);
            }
        }

        registeredActions.Clear();
    }

    private ScreenFader GetScreenFader()
    {
        if (screenFader == null && GameManager.Instance != null)
        {
            // Fetched lazily from GameManager and kept for later calls.
            screenFader = GameManager.Instance.screenFader;
        }

        return screenFader;
    }

    private void RegisterMenuCameras()
    {
        ScreenFader fader = GetScreenFader();
        if (fader == null)
        {
            return;
        }

        foreach (Menu menu in menus)
        {
            // ResolveMenuCamera also stores each menu's fallback camera in its entry as a side
            // effect.
            fader.RegisterCamera(ResolveMenuCamera(menu, fader));
        }
    }

    private static GameObject ResolveMenuCamera(Menu menu, ScreenFader fader)
    {
        if (menu == null || fader == null)
        {
            return null;
        }

        // The resolved camera is written back to targetCamera, so later calls return it directly;
        // Skilltree and Map fall back to the fader's cameras.
        return menu.targetCamera != null
            ? menu.targetCamera
            : menu.targetCamera = menu.type switch
            {
                MenuType.Skilltree => fader.skillTreeCamera,
                MenuType.Map => fader.mapCamera,
                _ => null
            };
    }

    private void SetCanvasGroupVisible(CanvasGroup canvasGroup, bool visible)
    {
        if (canvasGroup == null)
        {
            return;
        }

        // A hidden group is fully transparent, takes no input and lets raycasts through to what
        // lies beneath.
        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }

    private static void SetGameObjectsActive(List<GameObject> gameObjects, bool active)
    {
        if (gameObjects == null)
        {
            return;
        }

        foreach (GameObject gameObject in gameObjects)
        {
            // Only objects whose own active flag differs are changed, so no redundant SetActive
            // calls are made.
            if (gameObject != null && gameObject.activeSelf != active)
            {
                gameObject.SetActive(active);
            }
        }
    }

    private static void SetGameObjectsActive(List<GameObject> gameObjects, HashSet<GameObject> activeGameObjects)
    {
        if (gameObjects == null)
        {
            return;
        }

        foreach (GameObject gameObject in gameObjects)
        {
            if (gameObject == null)
            {
                continue;
            }

            bool shouldBeActive = activeGameObjects.Contains(gameObject);
            if (gameObject.activeSelf != shouldBeActive)
            {
                gameObject.SetActive(shouldBeActive);
            }
        }
    }
}
