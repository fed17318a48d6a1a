/*
 * Drives one level node on the world map. It mirrors the level's locked, completed and selected
 * state from LevelManager and MapUI, and animates hover and press by nudging the image and its
 * shadow inside an invisible, padded click area. Left clicks go through the Button's onClick to
 * select the level, open the info panel and focus the map on the node. Right clicks ask
 * LevelManager to reset a completed level. RefreshState is where all state is read: it plays the
 * flag raise when a level turns completed between refreshes and can queue a firework for
 * PlayPendingCompletionEffect. A press that travels past a small threshold before release cancels
 * the click that follows.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class MapLevelButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    public Level level;

    [Header("Level State")]
    [SerializeField] private Sprite lockedSprite;
    [SerializeField] private Sprite unlockedSprite;
    [SerializeField] private GameObject flag;
    [SerializeField] private UISpriteAnimation flagLoopAnimation;
    [SerializeField] private UISpriteAnimation flagCompletionAnimation;
    [SerializeField] private GameObject firework;
    [SerializeField] private UISpriteAnimation fireworkAnimation;
    [SerializeField] private GameObject selectedIndicator;

    private Image uiImage;
    private Shadow shadow;
    private Button button;
    private RectTransform imageRect;
    private RectTransform clickArea;
    private RectTransform buttonRect;
    private Vector2 originalImagePosition;
    /// <summary>
    /// Used only when no Shadow is found, since Awake overwrites it with the shadow's own distance.
    /// </summary>
    private Vector2 originalShadowDistance = new Vector2(0, -4);
    private float hoverMovePixels = 4;
    private float pressMovePixels = 4;
    private float hoverShadowMovePixels = -4;
    private Vector2 pressedShadowDistance = Vector2.zero;
    private Vector2 clickPadding = new Vector2(8, 8);
    private float hoverClickPaddingIncrease = 4;
    /// <summary>
    /// Pixels the pointer may travel between press and release before the release counts as a drag
    /// rather than a click.
    /// </summary>
    private float clickDragThreshold = 8;
    private bool pointerInside;
    private bool pointerDown;
    private Vector2 pointerDownPosition;
    private bool suppressClickAfterDrag;
    /// <summary>
    /// False until the first RefreshState, so a level already complete on load shows its looping
    /// flag instead of the raise animation.
    /// </summary>
    private bool hasRefreshedState;
    /// <summary>
    /// Completion as seen on the previous refresh. A change from false to true triggers the flag
    /// raise.
    /// </summary>
    private bool wasCompleted;
    private bool completionEffectPending;

    /// <summary>
    /// Falls back to the component's own transform while Awake has not yet cached buttonRect.
    /// </summary>
    public RectTransform RectTransform => buttonRect != null ? buttonRect : transform as RectTransform;

    private void Awake()
    {
        button = GetComponent<Button>();
        button.onClick.AddListener(StartAssignedLevel);

        buttonRect = GetComponent<RectTransform>();

        if (uiImage == null)
        {
            uiImage = GetComponent<Image>();
        }

        if (uiImage != null)
        {
            // With no unlocked sprite assigned, the sprite the Image starts with becomes the
            // unlocked look.
            if (unlockedSprite == null)
            {
                unlockedSprite = uiImage.sprite;
            }

            imageRect = uiImage.rectTransform;
            originalImagePosition = imageRect.anchoredPosition;

            if (shadow == null)
            {
                shadow = uiImage.GetComponent<Shadow>();
            }
        }

        if (shadow != null)
        {
            originalShadowDistance = shadow.effectDistance;
        }

        if (selectedIndicator == null)
        {
            // The three names are tried in this order, and the first child found becomes the
            // selection marker.
            Transform indicator = transform.Find("selectedIndicator")
                                  ?? transform.Find("SelectedIndicator")
                                  ?? transform.Find("MapSelection");
            if (indicator != null)
            {
                selectedIndicator = indicator.gameObject;
            }
        }

        FindFlagAnimations();
        if (flagCompletionAnimation != null)
        {
            flagCompletionAnimation.Completed += OnFlagCompletionAnimationFinished;
            // The raise and firework animations start disabled and are switched on only by
            // RefreshState or PlayFireworkAnimation.
            flagCompletionAnimation.enabled = false;
        }

        FindFireworkAnimation();
        if (fireworkAnimation != null)
        {
            fireworkAnimation.Completed += OnFireworkAnimationFinished;
            fireworkAnimation.enabled = false;
        }
        if (firework != null)
        {
            firework.SetActive(false);
        }

        EnsureClickArea();
    }

    private void Start()
    {
        RefreshState();
    }

    protected virtual void OnEnable()
    {
        RefreshState();
    }

    private void OnDestroy()
    {
        if (button != null)
        {
            button.onClick.RemoveListener(StartAssignedLevel);
        }

        if (flagCompletionAnimation != null)
        {
            flagCompletionAnimation.Completed -= OnFlagCompletionAnimationFinished;
        }
        if (fireworkAnimation != null)
        {
            fireworkAnimation.Completed -= OnFireworkAnimationFinished;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (button != null && !button.interactable)
        {
            return;
        }

        pointerInside = true;
        LevelPopup.Instance?.Show(level, buttonRect);
        ApplyVisuals();
        ApplyClickAreaPadding();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Exit is not gated on interactable, so a button that locked while hovered still drops its
        // hover state and popup.
        pointerInside = false;
        pointerDown = false;
        LevelPopup.Instance?.Hide(buttonRect);
        ApplyVisuals();
        ApplyClickAreaPadding();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (button != null && !button.interactable)
        {
            return;
        }

        pointerDown = true;
        pointerDownPosition = eventData.position;
        suppressClickAfterDrag = false;
        ApplyVisuals();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Example: a press at (100, 100) released at (110, 100) travels 10 px, above the 8 px
        // threshold, so the next click is swallowed.
        if (pointerDown && Vector2.Distance(eventData.position, pointerDownPosition) > clickDragThreshold)
        {
            suppressClickAfterDrag = true;
        }

        pointerDown = false;
        ApplyVisuals();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only right clicks are handled here. Left clicks reach StartAssignedLevel through the
        // Button's onClick, which checks the same drag flag.
        if (eventData.button != PointerEventData.InputButton.Right)
        {
            return;
        }

        if (suppressClickAfterDrag)
        {
            suppressClickAfterDrag = false;
            return;
        }

        LevelManager levelManager = LevelManager.Instance;
        // Nothing is refreshed or saved unless LevelManager reports that the level was reset.
        if (levelManager == null || !levelManager.TryResetCompletedLevel(level))
        {
            return;
        }

        RefreshState();
        GameManager.Instance?.Save();
        Debug.Log($"Reset completed level '{level.levelId}'.", level);
    }

    private void OnDisable()
    {
        // Clears every pointer flag so a re-enabled button does not come back stuck hovered or
        // pressed.
        StopFireworkAnimation();
        pointerInside = false;
        pointerDown = false;
        suppressClickAfterDrag = false;
        LevelPopup.Instance?.Hide(buttonRect);
        ApplyVisuals();
        ApplyClickAreaPadding();
    }

    private void ApplyVisuals()
    {
        if (imageRect != null)
        {
            // Pressed wins over hovered. A press moves the image 4 px down, a hover 4 px up, and
            // otherwise it sits at its original position.
            float buttonMovePixels = pointerDown
                ? -pressMovePixels
                : pointerInside
                    ? hoverMovePixels
                    : 0;

            imageRect.anchoredPosition = originalImagePosition + new Vector2(0, buttonMovePixels);
        }

        if (shadow != null)
        {
            // A press flattens the shadow to zero, while a hover lengthens it, so the default (0,
            // -4) becomes (0, -8) as the image lifts.
            if (pointerDown)
            {
                shadow.effectDistance = pressedShadowDistance;
            }
            else if (pointerInside)
            {
                shadow.effectDistance = originalShadowDistance + new Vector2(0, hoverShadowMovePixels);
            }
            else
            {
                shadow.effectDistance = originalShadowDistance;
            }
        }
    }

    /// <summary>
    /// A non-null holdLockedForReveal forces the hold decision; null looks the level up in
    /// LevelManager's recently unlocked list. playCompletionEffects only matters on the refresh
    /// where the level first becomes completed.
    /// </summary>
    public void RefreshState(bool? holdLockedForReveal = null, bool playCompletionEffects = false)
    {
        if (button == null)
        {
            button = GetComponent<Button>();
        }

        if (uiImage == null)
        {
            uiImage = GetComponent<Image>();
        }

        LevelManager levelManager = LevelManager.Instance;
        bool unlocked = level != null && levelManager != null && levelManager.IsUnlocked(level.levelId);
        bool completed = level != null && levelManager != null && levelManager.IsCompleted(level.levelId);
        bool held = holdLockedForReveal ?? ShouldHoldLockedForReveal();
        // A held level is unlocked in LevelManager but is still shown and behaves as locked.
        bool effectiveUnlocked = unlocked && !held;

        button.interactable = effectiveUnlocked;

        if (uiImage != null)
        {
            Sprite sprite = effectiveUnlocked ? unlockedSprite : lockedSprite;
            // A missing sprite for the current state leaves the existing sprite in place.
            if (sprite != null)
            {
                uiImage.sprite = sprite;
            }
        }

        if (flag != null)
        {
            // True only when the level turns completed between two refreshes; the first refresh
            // never counts.
            bool showCompletionAnimation = hasRefreshedState && completed && !wasCompleted;
            flag.SetActive(completed);

            if (completed)
            {
                if (showCompletionAnimation && flagCompletionAnimation != null)
                {
                    if (flagLoopAnimation != null)
                    {
                        flagLoopAnimation.enabled = false;
                    }

                    flagCompletionAnimation.Restart();
                }
                else if (!FlagCompletionAnimationPlaying)
                {
                    if (flagCompletionAnimation != null)
                    {
                        flagCompletionAnimation.enabled = false;
                    }

                    if (flagLoopAnimation != null)
                    {
                        flagLoopAnimation.enabled = true;
                    }
                }
            }

            // The firework is only queued here, and only when a flag object exists; it plays when
            // PlayPendingCompletionEffect is called.
            if (showCompletionAnimation && playCompletionEffects)
            {
                completionEffectPending = true;
            }
        }

        wasCompleted = completed;

        hasRefreshedState = true;

        // MapUI's selection takes precedence. LevelManager's current level is used only when there
        // is no MapUI.
        Level selectedLevel = MapUI.Instance != null
            ? MapUI.Instance.SelectedLevel
            : levelManager != null ? levelManager.CurrentLevel : null;
        if (selectedIndicator != null)
        {
            selectedIndicator.SetActive(level != null && level == selectedLevel);
        }

        // A button that is not effectively unlocked is lowered, loses its hover padding and closes
        // its popup, so it cannot stay raised after locking.
        if (!effectiveUnlocked)
        {
            pointerInside = false;
            pointerDown = false;
            LevelPopup.Instance?.Hide(buttonRect);
            ApplyVisuals();
            ApplyClickAreaPadding();
        }

    }

    public void PlayPendingCompletionEffect()
    {
        // Plays at most once per queued completion; further calls do nothing until RefreshState
        // queues another.
        if (!completionEffectPending)
        {
            return;
        }

        completionEffectPending = false;
        PlayFireworkAnimation();
    }

    private bool ShouldHoldLockedForReveal()
    {
        if (level == null || LevelManager.Instance == null)
        {
            return false;
        }

        foreach (string levelId in LevelManager.Instance.RecentlyUnlockedLevelIds)
        {
            if (levelId == level.levelId)
            {
                return true;
            }
        }

        return false;
    }

    private bool FlagCompletionAnimationPlaying
    {
        // The enabled flag serves as the playing state, because the finish handler disables the
        // raise animation.
        get { return flagCompletionAnimation != null && flagCompletionAnimation.enabled; }
    }

    private void FindFlagAnimations()
    {
        if (flag == null || (flagLoopAnimation != null && flagCompletionAnimation != null))
        {
            return;
        }

        UISpriteAnimation[] animations = flag.GetComponents<UISpriteAnimation>();
        foreach (UISpriteAnimation animation in animations)
        {
            // Components are sorted by their Looping flag: the first looping one becomes the idle
            // loop and the first non-looping one the raise. Later matches and already assigned
            // slots are left alone.
            if (animation.Looping && flagLoopAnimation == null)
            {
                flagLoopAnimation = animation;
            }
            else if (!animation.Looping && flagCompletionAnimation == null)
            {
                flagCompletionAnimation = animation;
            }
        }
    }

    private void OnFlagCompletionAnimationFinished()
    {
        flagCompletionAnimation.enabled = false;

        if (flagLoopAnimation != null)
        {
            flagLoopAnimation.Restart();
        }
    }

    private void FindFireworkAnimation()
    {
        if (firework == null)
        {
            Transform fireworkTransform = transform.Find("Firework");
            if (fireworkTransform != null)
            {
                firework = fireworkTransform.gameObject;
            }
        }

        if (fireworkAnimation == null && firework != null)
        {
            // Passing true includes inactive children, which matters because the firework object
            // stays inactive between plays.
            fireworkAnimation = firework.GetComponentInChildren<UISpriteAnimation>(true);
        }
    }

    private void PlayFireworkAnimation()
    {
        if (firework == null || fireworkAnimation == null)
        {
            return;
        }

        if (!firework.activeSelf)
        {
            firework.SetActive(true);
        }

        fireworkAnimation.Restart();
    }

    private void OnFireworkAnimationFinished()
    {
        StopFireworkAnimation();
    }

    private void StopFireworkAnimation()
    {
        if (fireworkAnimation != null)
        {
            fireworkAnimation.enabled = false;
        }

        if (firework != null)
        {
            firework.SetActive(false);
        }
    }

    private void StartAssignedLevel()
    {
        // Consumes the drag flag, so only the single click right after a drag is ignored.
        if (suppressClickAfterDrag)
        {
            suppressClickAfterDrag = false;
            return;
        }

        SelectAssignedLevel();
    }

    protected virtual void SelectAssignedLevel()
    {
        // Refreshes first, so a level that became locked since the last refresh cannot be selected
        // through a stale interactable flag.
        RefreshState();
        if (level == null || GameManager.Instance == null || button == null || !button.interactable)
        {
            return;
        }

        // If MapUI refuses the selection, the info panel is not shown and the map does not move.
        if (MapUI.Instance != null && !MapUI.Instance.SelectLevel(level))
        {
            return;
        }

        MapLevelInfoPanel.Instance?.Show(level);
        if (MapUI.Instance != null && buttonRect != null)
        {
            MapUI.Instance.FocusOn(buttonRect);
        }
    }

    private void EnsureClickArea()
    {
        // Reuses an existing ClickArea child or builds one whose transparent Image serves only as
        // a raycast target.
        clickArea = transform.Find("ClickArea") as RectTransform;
        if (clickArea == null)
        {
            var clickAreaObject = new GameObject("ClickArea", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            clickArea = clickAreaObject.GetComponent<RectTransform>();
            clickArea.SetParent(transform, false);
        }

        clickArea.anchorMin = Vector2.zero;
        clickArea.anchorMax = Vector2.one;
        // As the last sibling it is drawn on top, so it catches the pointer before the button's
        // other children.
        clickArea.SetAsLastSibling();
        ApplyClickAreaPadding();

        Image clickAreaImage = clickArea.GetComponent<Image>();
        clickAreaImage.color = Color.clear;
        clickAreaImage.raycastTarget = true;
    }

    private void ApplyClickAreaPadding()
    {
        if (clickArea == null)
        {
            return;
        }

        // The area extends past the button on every side. With the defaults, a 100 x 50 button
        // gets a 116 x 66 hit area, growing to 124 x 74 while hovered.
        Vector2 padding = clickPadding + Vector2.one * (pointerInside ? hoverClickPaddingIncrease : 0);
        clickArea.offsetMin = -padding;
        clickArea.offsetMax = padding;
    }
}
