/*
 * Keeps a registry of skill-node icons and, each frame while the skill tree menu is open,
 * refreshes icons marked dirty, picks the hovered icon under the pointer, shows its popup once
 * pointer motion settles, handles left-click buys and right-click refunds, ticks animating icons
 * and recolors the lines of nodes whose visuals changed. Icons join through static calls, which
 * find or add the controller on the DynamicSkillTree object when none exists yet. Dirty icons flow
 * into the animated set and the changed-node set, and Update runs these passes in a fixed order so
 * each frame's changes reach line colors in that same frame. A research Changed event marks every
 * icon dirty. A successful buy can trigger one unit-unlock presentation for a newly unlocked
 * defender.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Controls node hover popups, left/right clicks, and line color updates.
/// Registered nodes and dirty line endpoints keep cached visuals fresh without scene-wide scans.
/// </summary>
[DisallowMultipleComponent]
public class SkillTreeNodeController : MonoBehaviour
{
    /// <summary>
    /// World-space margin: an icon that newly overlaps the pointer takes the hover only if it is
    /// closer than the current one by more than this.
    /// </summary>
    [Header("Hover Selection")]
    [SerializeField, Min(0f)]
    private float hoverSwitchDistance = 0.1f;
    /// <summary>
    /// Limit on the smoothed pointer speed in cursor (screen) units per second; at or below it the
    /// pointer counts as settled.
    /// </summary>
    [Header("Popup Motion Gate")]
    [SerializeField, Min(0f)]
    private float popupMaxPointerSpeed = 35f;
    [SerializeField, Min(0f)]
    private float popupMaxPointerAcceleration = 600f;
    /// <summary>
    /// Unscaled seconds the pointer must stay settled before the popup opens.
    /// </summary>
    [SerializeField, Min(0f)]
    private float popupSettleDuration = 0.08f;
    /// <summary>
    /// Rate of exponential smoothing; each frame blends by 1 - exp(-rate * dt), so 20 at dt = 1/60
    /// gives a factor of about 0.28.
    /// </summary>
    [SerializeField, Min(0.01f)]
    private float pointerMotionSmoothing = 20f;

    /// <summary>
    /// Seconds between checks that the primary button is still held while a press is pending.
    /// </summary>
    private const float PrimaryPressValidationInterval = 1f;

    [Header("Unit Unlock Presentation")]
    [SerializeField]
    private PresentImagePopup unitUnlockPopup;

    /// <summary>
    /// Backs the static API, so icons can register without holding a reference to the controller.
    /// </summary>
    private static SkillTreeNodeController instance;
    private readonly HashSet<SkillNodeIcon> icons = new();
    /// <summary>
    /// Icons whose cached visual state must be rebuilt on the next active frame.
    /// </summary>
    private readonly HashSet<SkillNodeIcon> dirtyIcons = new();
    /// <summary>
    /// Icons ticked every frame until TickVisuals reports they are done.
    /// </summary>
    private readonly HashSet<SkillNodeIcon> animatedIcons = new();
    /// <summary>
    /// Snapshot buffer, so the sets can change while the loop runs over them.
    /// </summary>
    private readonly List<SkillNodeIcon> workList = new();
    private readonly List<Collider2D> overlapResults = new();
    private readonly HashSet<SkillNode> changedLineNodes = new();
    /// <summary>
    /// Cleared once per pass and handed to every changed node's UpdateLineRendererColors call, so
    /// it spans the whole pass.
    /// </summary>
    private readonly HashSet<SkillTreeLine> updatedLines = new();

    private SkillNodeIcon hoveredIcon;
    /// <summary>
    /// The icon hovered when the button went down; a release counts as a click only if it still
    /// matches.
    /// </summary>
    private SkillNodeIcon primaryPressedIcon;
    private SkillNodeIcon secondaryPressedIcon;
    private Vector2 primaryPressPosition;
    private Vector2 secondaryPressPosition;
    private Vector2 previousPointerPosition;
    private Vector2 previousPointerVelocity;
    private Vector2 smoothedPointerVelocity;
    private Vector2 smoothedPointerAcceleration;
    private float popupSettleTimer;
    private float nextPrimaryPressValidationTime;
    private bool hoverSoundPlayed;
    private bool hasPointerMotionSample;
    /// <summary>
    /// The ResearchData whose Changed event is hooked; compared each frame so the handler moves
    /// when GameManager's research object is replaced.
    /// </summary>
    private ResearchData subscribedResearch;

    private void Awake()
    {
        instance = this;

        ResolveUnitUnlockPopup();
    }

    /// <summary>
    /// Marks everything dirty because icon visuals may be stale after a disabled period;
    /// GameManager may not exist yet, so Start and Update retry the subscription.
    /// </summary>
    private void OnEnable()
    {
        instance = this;
        SubscribeToResearch();
        MarkAllDirty();
    }

    private void Start()
    {
        SubscribeToResearch();
        MarkAllDirty();
    }

    /// <summary>
    /// Drops hover (which closes the popup) and pending presses, so re-enabling cannot fire a stale
    /// click.
    /// </summary>
    private void OnDisable()
    {
        SetHoveredIcon(null);
        primaryPressedIcon = null;
        secondaryPressedIcon = null;
        ResetPointerMotion();
        UnsubscribeFromResearch();
    }

    private void OnDestroy()
    {
        UnsubscribeFromResearch();

        // Clears the static only if it still points here, so a newer controller is left in place.
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        // Runs every frame to pick up a research object that appeared late or was swapped; it
        // returns at once when nothing changed.
        SubscribeToResearch();

        // With the menu closed, all icon work is skipped and dirty icons stay queued until it
        // reopens; hover and presses are reset so reopening starts clean.
        if (!IsSkillTreeMenuActive())
        {
            SetHoveredIcon(null);
            primaryPressedIcon = null;
            secondaryPressedIcon = null;
            ResetPointerMotion();
            return;
        }

        // Order matters: refreshed icons join the animated set before ticking, and both passes
        // queue nodes that the line pass recolors in this same frame.
        RefreshDirtyIcons();
        UpdatePointerInteraction();
        UpdateAnimatedIcons();
        RefreshChangedLines();
    }

    private void LateUpdate()
    {
        if (IsSkillTreeMenuActive())
            SkillNodeIcon.UpdateRipples();
    }

    /// <summary>
    /// Marks a new icon dirty for its first refresh; if no controller can be found or created, the
    /// icon is not tracked at all.
    /// </summary>
    public static void Register(SkillNodeIcon icon)
    {
        if (icon == null) return;

        EnsureInstance();
        if (instance == null) return;

        instance.icons.Add(icon);
        instance.dirtyIcons.Add(icon);
    }

    /// <summary>
    /// Unlike Register, this never creates the controller; it removes the icon from every set and
    /// clears any hover or press reference to it.
    /// </summary>
    public static void Unregister(SkillNodeIcon icon)
    {
        if (instance == null || icon == null) return;

        instance.icons.Remove(icon);
        instance.dirtyIcons.Remove(icon);
        instance.animatedIcons.Remove(icon);

        if (instance.hoveredIcon == icon)
            instance.SetHoveredIcon(null);
        if (instance.primaryPressedIcon == icon)
            instance.primaryPressedIcon = null;
        if (instance.secondaryPressedIcon == icon)
            instance.secondaryPressedIcon = null;
    }

    public static void MarkDirty(SkillNodeIcon icon)
    {
        if (icon == null) return;

        EnsureInstance();
        instance?.dirtyIcons.Add(icon);
    }

    /// <summary>
    /// Also serves as the research Changed handler; null entries left by destroyed icons are
    /// skipped.
    /// </summary>
    public static void MarkAllDirty()
    {
        EnsureInstance();
        if (instance == null) return;

        foreach (SkillNodeIcon icon in instance.icons)
        {
            if (icon != null)
                instance.dirtyIcons.Add(icon);
        }
    }

    /// <summary>
    /// Adds or removes the icon from per-frame ticking according to its
    /// NeedsContinuousVisualUpdates flag; it never creates the controller.
    /// </summary>
    public static void RefreshAnimationRegistration(SkillNodeIcon icon)
    {
        if (instance == null || icon == null) return;

        if (icon.NeedsContinuousVisualUpdates)
            instance.animatedIcons.Add(icon);
        else
            instance.animatedIcons.Remove(icon);
    }

    /// <summary>
    /// Finds the controller on the DynamicSkillTree object, adding one if missing; with no
    /// DynamicSkillTree, instance stays null and callers return early.
    /// </summary>
    private static void EnsureInstance()
    {
        if (instance != null || DynamicSkillTree.Instance == null) return;

        instance = DynamicSkillTree.Instance.GetComponent<SkillTreeNodeController>();
        if (instance == null)
            instance = DynamicSkillTree.Instance.gameObject.AddComponent<SkillTreeNodeController>();
    }

    private void SubscribeToResearch()
    {
        ResearchData research = GameManager.Instance != null ? GameManager.Instance.research : null;
        if (subscribedResearch == research)
            return;

        UnsubscribeFromResearch();
        subscribedResearch = research;
        if (subscribedResearch != null)
            subscribedResearch.Changed += MarkAllDirty;
    }

    private void UnsubscribeFromResearch()
    {
        if (subscribedResearch != null)
            subscribedResearch.Changed -= MarkAllDirty;
        subscribedResearch = null;
    }

    /// <summary>
    /// The set is copied and cleared before refreshing, so icons marked dirty during a refresh wait
    /// for the next frame instead of being lost.
    /// </summary>
    private void RefreshDirtyIcons()
    {
        if (dirtyIcons.Count == 0)
            return;

        workList.Clear();
        workList.AddRange(dirtyIcons);
        dirtyIcons.Clear();

        foreach (SkillNodeIcon icon in workList)
        {
            // Inactive icons leave the dirty set without a refresh; they are refreshed again only
            // when marked anew, for example by MarkAllDirty.
            if (icon == null || !icon.isActiveAndEnabled)
                continue;

            icon.RefreshCachedVisualState();
            // Every refreshed icon is ticked at least once, and TickVisuals decides whether it
            // keeps animating.
            animatedIcons.Add(icon);
            if (icon.node != null)
                changedLineNodes.Add(icon.node);
        }
    }

    /// <summary>
    /// Works on a snapshot because finished or inactive icons are removed from animatedIcons during
    /// the loop.
    /// </summary>
    private void UpdateAnimatedIcons()
    {
        if (animatedIcons.Count == 0)
            return;

        workList.Clear();
        workList.AddRange(animatedIcons);

        foreach (SkillNodeIcon icon in workList)
        {
            if (icon == null || !icon.isActiveAndEnabled)
            {
                animatedIcons.Remove(icon);
                continue;
            }

            // changedAlpha means the icon's alpha moved, so the node's connecting lines need new
            // colors.
            bool keepAnimating = icon.TickVisuals(Time.deltaTime, out bool changedAlpha);
            if (!keepAnimating)
                animatedIcons.Remove(icon);

            if (changedAlpha && icon.node != null)
                changedLineNodes.Add(icon.node);
        }
    }

    /// <summary>
    /// Each changed node recolors its own lines; the set is cleared afterwards so a node is handled
    /// once per frame.
    /// </summary>
    private void RefreshChangedLines()
    {
        if (changedLineNodes.Count == 0)
            return;

        updatedLines.Clear();
        foreach (SkillNode node in changedLineNodes)
            node?.UpdateLineRendererColors(updatedLines);
        changedLineNodes.Clear();
    }

    /// <summary>
    /// Without an active skill tree camera or a cursor manager there is nothing to hit-test, so
    /// hover and motion are reset.
    /// </summary>
    private void UpdatePointerInteraction()
    {
        if (SkillTreeCamera.Camera == null || !SkillTreeCamera.Camera.isActiveAndEnabled || CursorPositionManager.Instance == null)
        {
            SetHoveredIcon(null);
            ResetPointerMotion();
            return;
        }

        Vector2 cursorPosition = CursorPositionManager.Instance.GetCursorPosition();
        UpdatePointerMotion(cursorPosition);
        Vector2 mouseWorld = SkillTreeCamera.Camera.ScreenToWorldPoint(cursorPosition);
        // A pointer over UI counts as no hit, which unhovers the current icon.
        SkillNodeIcon hitIcon = SkillNodeIcon.IsPointerOverUI() ? null : FindClosestHoveredIcon(mouseWorld);
        SetHoveredIcon(hitIcon);
        UpdateHoveredPopup();

        HandlePointerButtons(cursorPosition);
    }

    /// <summary>
    /// The first sample after a reset, or a zero delta time, only seeds the position, so no
    /// velocity spike comes from a jump.
    /// </summary>
    private void UpdatePointerMotion(Vector2 pointerPosition)
    {
        float deltaTime = Time.unscaledDeltaTime;
        if (!hasPointerMotionSample || deltaTime <= 0f)
        {
            previousPointerPosition = pointerPosition;
            previousPointerVelocity = Vector2.zero;
            smoothedPointerVelocity = Vector2.zero;
            smoothedPointerAcceleration = Vector2.zero;
            hasPointerMotionSample = true;
            return;
        }

        // Finite difference in cursor units per second; moving 2 units in 1/60 s gives 120.
        Vector2 velocity = (pointerPosition - previousPointerPosition) / deltaTime;
        // Built from the raw previous velocity, not the smoothed one.
        Vector2 acceleration = (velocity - previousPointerVelocity) / deltaTime;
        float smoothing = 1f - Mathf.Exp(-pointerMotionSmoothing * deltaTime);
        smoothedPointerVelocity = Vector2.Lerp(smoothedPointerVelocity, velocity, smoothing);
        smoothedPointerAcceleration = Vector2.Lerp(smoothedPointerAcceleration, acceleration, smoothing);
        previousPointerPosition = pointerPosition;
        previousPointerVelocity = velocity;
    }

    /// <summary>
    /// A popup already showing this icon only keeps its highlight; otherwise the settle timer must
    /// run out before a show is requested.
    /// </summary>
    private void UpdateHoveredPopup()
    {
        if (hoveredIcon == null)
        {
            popupSettleTimer = 0f;
            return;
        }

        if (SkillTreeNodePopup.Instance != null &&
            SkillTreeNodePopup.Instance.IsShowing(hoveredIcon.outlineSprite))
        {
            SkillNodeIcon.SetHoveredNodeHighlight(hoveredIcon.node);
            return;
        }

        SkillNodeIcon.SetHoveredNodeHighlight(null);
        bool pointerSettled = smoothedPointerVelocity.magnitude <= popupMaxPointerSpeed &&
            smoothedPointerAcceleration.magnitude <= popupMaxPointerAcceleration;
        // Any unsettled frame resets the timer; at 60 fps with 0.08 s, five settled frames in a
        // row are needed (4 × 1/60 ≈ 0.067 s, 5 × 1/60 ≈ 0.083 s).
        popupSettleTimer = pointerSettled ? popupSettleTimer + Time.unscaledDeltaTime : 0f;
        if (popupSettleTimer >= popupSettleDuration)
        {
            // The popup may turn the request down, so visibility is checked again before setting
            // the highlight and playing the sound once per hover.
            hoveredIcon.ShowPopupFromController();
            bool popupVisible = SkillTreeNodePopup.Instance != null &&
                SkillTreeNodePopup.Instance.IsShowing(hoveredIcon.outlineSprite);
            SkillNodeIcon.SetHoveredNodeHighlight(popupVisible ? hoveredIcon.node : null);
            if (!hoverSoundPlayed && popupVisible)
            {
                hoveredIcon.PlayHoverSoundFromController();
                hoverSoundPlayed = true;
            }
        }
    }

    private void ResetPointerMotion()
    {
        hasPointerMotionSample = false;
        previousPointerVelocity = Vector2.zero;
        smoothedPointerVelocity = Vector2.zero;
        smoothedPointerAcceleration = Vector2.zero;
        popupSettleTimer = 0f;
        hoverSoundPlayed = false;
    }

    /// <summary>
    /// Gets every collider at the point, keeps only registered active icons and takes the nearest
    /// by squared distance, with hysteresis against the current hover.
    /// </summary>
    private SkillNodeIcon FindClosestHoveredIcon(Vector2 mouseWorld)
    {
        ContactFilter2D noFilter = default;
        noFilter.NoFilter();
        Physics2D.OverlapPoint(mouseWorld, noFilter, overlapResults);

        SkillNodeIcon closest = null;
        float bestDistance = float.PositiveInfinity;
        bool contendsWithCurrentHover = false;

        foreach (Collider2D col in overlapResults)
        {
            SkillNodeIcon candidate = col != null ? col.GetComponentInParent<SkillNodeIcon>() : null;
            if (candidate == null || !icons.Contains(candidate) || !candidate.isActiveAndEnabled)
                continue;
            if (candidate == hoveredIcon)
                contendsWithCurrentHover = true;

            float distanceSqr = ((Vector2)candidate.transform.position - mouseWorld).sqrMagnitude;
            if (distanceSqr < bestDistance)
            {
                bestDistance = distanceSqr;
                closest = candidate;
            }
        }

        // The hysteresis applies only while the current icon is still under the pointer; otherwise
        // the nearest candidate wins outright.
        if (closest == null || hoveredIcon == null || closest == hoveredIcon || !contendsWithCurrentHover)
            return closest;

        float currentDistance = Vector2.Distance(
            (Vector2)hoveredIcon.transform.position,
            mouseWorld
        );

        // Example: candidate at 0.30, current at 0.35, margin 0.1; 0.40 is not below 0.35, so the
        // current icon stays.
        return Mathf.Sqrt(bestDistance) + hoverSwitchDistance < currentDistance
            ? closest
            : hoveredIcon;
    }

    /// <summary>
    /// Leaving an icon closes its popup; highlight, settle timer and sound flag reset, so the new
    /// icon must settle again.
    /// </summary>
    private void SetHoveredIcon(SkillNodeIcon icon)
    {
        if (hoveredIcon == icon)
            return;

        if (hoveredIcon != null)
        {
            hoveredIcon.SetHoveredFromController(false);
            hoveredIcon.ClosePopupFromController();
        }

        hoveredIcon = icon;

        if (hoveredIcon != null)
            hoveredIcon.SetHoveredFromController(true);

        SkillNodeIcon.SetHoveredNodeHighlight(null);
        popupSettleTimer = 0f;
        hoverSoundPlayed = false;
    }

    /// <summary>
    /// Right uses mouse button 1 from InputManager; left uses CursorPositionManager's primary
    /// click. A click needs the same icon hovered at press and release and a pointer move shorter
    /// than that icon's dragThreshold.
    /// </summary>
    private void HandlePointerButtons(Vector2 pointerPosition)
    {
        InputManager input = InputManager.Instance;
        CursorPositionManager cursor = CursorPositionManager.Instance;
        if (input == null || cursor == null) return;

        bool rightPressed = input.WasMouseButtonPressedThisFrame(1);
        bool rightReleased = input.WasMouseButtonReleasedThisFrame(1);
        bool leftPressed = cursor.WasPrimaryClickPressedThisFrame();
        bool leftReleased = cursor.WasPrimaryClickReleasedThisFrame();

        if (rightPressed)
        {
            secondaryPressedIcon = hoveredIcon;
            secondaryPressPosition = pointerPosition;
        }

        if (rightReleased)
        {
            if (secondaryPressedIcon != null &&
                secondaryPressedIcon == hoveredIcon &&
                Vector2.Distance(pointerPosition, secondaryPressPosition) < secondaryPressedIcon.dragThreshold)
            {
                secondaryPressedIcon.TryRefundFromController();
            }

            secondaryPressedIcon = null;
        }

        if (leftPressed)
        {
            // A press that starts over UI arms nothing, even when an icon is hovered.
            primaryPressedIcon = SkillNodeIcon.IsPointerOverUI() ? null : hoveredIcon;
            primaryPressPosition = pointerPosition;
            nextPrimaryPressValidationTime = Time.unscaledTime + PrimaryPressValidationInterval;
        }

        if (leftReleased)
        {
            if (primaryPressedIcon != null &&
                primaryPressedIcon == hoveredIcon &&
                Vector2.Distance(pointerPosition, primaryPressPosition) < primaryPressedIcon.dragThreshold)
            {
                // Unlocked defender types are taken before the buy, so the presentation can tell
                // which ones this buy unlocked.
                HashSet<DefenderType> previouslyUnlocked = GetUnlockedDefenderTypes();
                primaryPressedIcon.TryBuyFromController();
                PlayNewDefenderUnlockPresentation(previouslyUnlocked);
            }

            primaryPressedIcon = null;
        }

        // A once-per-second check that the button is really held; if the release was missed, the
        // pending press is dropped.
        if (primaryPressedIcon != null && Time.unscaledTime >= nextPrimaryPressValidationTime)
        {
            nextPrimaryPressValidationTime = Time.unscaledTime + PrimaryPressValidationInterval;
            bool primaryStillPressed = cursor.IsUsingController()
                ? input.IsActionPressed(InputManager.UIInputAction.ControllerClick)
                : input.IsMouseButtonPressed(0);
            if (!primaryStillPressed)
                primaryPressedIcon = null;
        }
    }

    private static bool IsSkillTreeMenuActive()
    {
        return GameMenuUI.Instance != null &&
               GameMenuUI.Instance.IsMenuActive(GameMenuUI.MenuType.Skilltree);
    }

    /// <summary>
    /// Returns an empty set when GameManager, armyComposer or research is missing; the presentation
    /// step returns early in that same case.
    /// </summary>
    private static HashSet<DefenderType> GetUnlockedDefenderTypes()
    {
        HashSet<DefenderType> unlocked = new();
        GameManager gameManager = GameManager.Instance;
        if (gameManager?.armyComposer == null || gameManager.research == null)
            return unlocked;

        foreach (DefenderDefinition definition in gameManager.armyComposer.DefenderDefinitions)
        {
            if (definition != null &&
                ArmyComposer.IsUnlocked(definition.type, gameManager.research))
            {
                unlocked.Add(definition.type);
            }
        }

        return unlocked;
    }

    /// <summary>
    /// Plays at most one presentation per click, for the first defender in definition order that
    /// was locked before, is unlocked now and has not been presented yet; the game saves only when
    /// the mark reports a change.
    /// </summary>
    private void PlayNewDefenderUnlockPresentation(HashSet<DefenderType> previouslyUnlocked)
    {
        GameManager gameManager = GameManager.Instance;
        if (gameManager?.armyComposer == null || gameManager.research == null)
            return;

        ResolveUnitUnlockPopup();
        if (unitUnlockPopup == null)
            return;

        foreach (DefenderDefinition definition in gameManager.armyComposer.DefenderDefinitions)
        {
            if (definition == null ||
                previouslyUnlocked.Contains(definition.type) ||
                !ArmyComposer.IsUnlocked(definition.type, gameManager.research) ||
                gameManager.research.HasPlayedDefenderUnlockPresentation(definition.type))
            {
                continue;
            }

            unitUnlockPopup.Play(definition);
            if (gameManager.research.MarkDefenderUnlockPresentationPlayed(definition.type))
                gameManager.Save();
            break;
        }
    }

    /// <summary>
    /// Scene search, including inactive objects, runs only while the field is unset, and it runs
    /// again on later calls if none is found.
    /// </summary>
    private void ResolveUnitUnlockPopup()
    {
        if (unitUnlockPopup == null)
            unitUnlockPopup = FindAnyObjectByType<PresentImagePopup>(FindObjectsInactive.Include);
    }
}
