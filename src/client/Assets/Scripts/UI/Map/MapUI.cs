/*
 * Drives a pannable, zoomable map panel that shows level and story buttons joined by paths. Each
 * frame it finds the map image and its canvas, shows or hides that canvas to match whether the map
 * menu is visible, ticks the line and cloud animations, and handles keyboard panning, pointer drag
 * and scroll zoom. Every move and zoom clamps the image's anchored position to bounds scaled by
 * the current zoom. Opening the map refreshes the button states and path visibility, fades the
 * biome cloud overlays, animates the view onto the current level, and starts a coroutine that
 * reveals the paths to recently unlocked destinations one element at a time. Any manual move or
 * zoom cancels a running focus animation, and the reveal coroutine is kept to one at a time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Audio;
using UnityEngine.Serialization;

public class MapUI : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; a later duplicate only logs a warning and does not
    /// replace it.
    /// </summary>
    public static MapUI Instance { get; private set; }

    [Header("Map")]
    public GameObject map;
    /// <summary>
    /// The RectTransform that is panned and scaled; its localScale.x is read as the current zoom.
    /// If it is left unassigned, CacheMapReferences resolves it.
    /// </summary>
    [SerializeField] private RectTransform mapImage;

    [Header("Movement")]
    [SerializeField] private float moveSpeed = 800f;
    [SerializeField] private float dragSpeed = 1f;
    [SerializeField] private float focusLerpDuration = 0.35f;
    /// <summary>
    /// Screen-pixel distance within which IsCenteredOn reports a target as centered.
    /// </summary>
    [SerializeField] private float focusCenterTolerance = 24f;
    [SerializeField] private bool clampMovement = true;

    /// <summary>
    /// Scaled by the current zoom in GetScaledMovementBounds; at zoom 0.5 the default -3200 becomes
    /// -1600.
    /// </summary>
    [Tooltip("Minimum anchored-position bounds when the map scale is 1.")]
    [SerializeField] private Vector2 minBounds = new Vector2(-3200f, -3200f);

    [Tooltip("Maximum anchored-position bounds when the map scale is 1.")]
    [SerializeField] private Vector2 maxBounds = new Vector2(3200f, 3200f);

    [Header("Zoom")]
    [SerializeField] private float zoomSpeed = 0.1f;
    [SerializeField] private float minZoom = 0.35f;
    [SerializeField] private float maxZoom = 2.5f;
    [SerializeField] private float selectedLevelZoom = 1.5f;
    /// <summary>
    /// Zoom at which the volume weight is 0; the weight reaches 1 at maxZoom. With the defaults
    /// 0.35 and 2.5, a zoom of 1.425 gives a weight of 0.5.
    /// </summary>
    [FormerlySerializedAs("processingVolumeMaxZoom")]
    [SerializeField, Min(0f)] private float processingVolumeMinZoom = 0.35f;

    [Header("Post Processing")]
    [SerializeField] private Volume processingVolume;

    [Header("Biome Clouds")]
    [SerializeField] private float biomeCloudFadeDuration = 1f;
    /// <summary>
    /// Each entry pairs a biome with a CanvasGroup that fades out once that biome is unlocked;
    /// Swamp entries are skipped.
    /// </summary>
    [SerializeField] private List<BiomeCloudGroup> biomeCloudGroups = new List<BiomeCloudGroup>();

    [Header("Path Reveal Sound")]
    [SerializeField] private AudioResource pathRevealSound;
    /// <summary>
    /// The pitch is start + step * index, capped at the max. With the defaults, index 7 gives 1.28
    /// and index 8 would give 1.32, so it is capped to 1.3.
    /// </summary>
    [SerializeField, Min(0.01f)] private float pathRevealStartPitch = 1f;
    [SerializeField, Min(0f)] private float pathRevealPitchStep = 0.04f;
    [SerializeField, Min(0.01f)] private float pathRevealMaxPitch = 1.3f;

    [Header("Level Unlock Sounds")]
    [SerializeField] private List<AudioResource> levelUnlockSounds = new List<AudioResource>();

    /// <summary>
    /// Set by a press of any of the three mouse buttons; cleared on release or when the map is
    /// hidden.
    /// </summary>
    private bool dragging;
    private Vector2 lastPointerPosition;
    private Canvas mapCanvas;
    /// <summary>
    /// The map whose line and cloud components are cached in the two lists below; a different map
    /// object triggers a re-scan.
    /// </summary>
    private GameObject animatedMap;
    private readonly List<MapLineElement> mapLineElements = new List<MapLineElement>();
    private readonly List<MapCloud> mapClouds = new List<MapCloud>();
    private Coroutine focusLerpCoroutine;
    /// <summary>
    /// Set only by a successful SelectLevel.
    /// </summary>
    private Level selectedLevel;
    /// <summary>
    /// Holds one fade per biome, so a new fade for a biome can stop the one still running.
    /// </summary>
    private readonly Dictionary<LevelBiome, Coroutine> biomeCloudFadeCoroutines = new Dictionary<LevelBiome, Coroutine>();
    /// <summary>
    /// Non-null while the reveal coroutine runs; PlayPendingLevelUnlocks will not start a second
    /// one.
    /// </summary>
    private Coroutine levelUnlockRoutine;
    /// <summary>
    /// Defers completion effects until a frame in which the map is shown.
    /// </summary>
    private bool hasPendingLevelCompletionEffects;

    public bool IsActive => IsShown;

    /// <summary>
    /// Requires the map to be active in the hierarchy and, when a GameMenuUI exists, its Map menu
    /// to be the active one.
    /// </summary>
    public bool IsShown => map != null && map.activeInHierarchy && IsMapMenuVisible();

    public bool ShouldWaitForLevelSelection => IsActive;

    /// <summary>
    /// Falls back to the LevelManager's current level until a level has been selected here.
    /// </summary>
    public Level SelectedLevel => selectedLevel != null
        ? selectedLevel
        : LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : null;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("Multiple MapUI instances found. Using the first instance.");
            return;
        }

        Instance = this;
        CacheMapReferences();
        UpdateProcessingVolumeWeight();
    }

    private void Update()
    {
        // Runs every frame because the image and canvas may not resolve until the map exists; once
        // found, each lookup is skipped.
        CacheMapReferences();
        // Runs before the IsShown check, so the canvas is also disabled on frames when the map is
        // hidden.
        SyncMapCanvasVisibility();
        UpdateProcessingVolumeWeight();

        if (!IsShown)
        {
            // Dropping the drag state here keeps a reopened map from jumping to a stale pointer
            // position.
            dragging = false;
            StopFocusLerp();
            return;
        }

        UpdateMapAnimations();
        // Completion effects queued while the map was hidden play on the first shown frame.
        PlayPendingLevelCompletionEffects();

        // The input handlers below use mapImage without a null check.
        if (mapImage == null)
        {
            return;
        }

        HandleKeyboardMove();
        HandleDrag();
        HandleZoom();
    }

    private void UpdateMapAnimations()
    {
        // map is non-null here because IsShown passed. The list overload refills each list and
        // includes inactive children; components added later are found only when the map reference
        // changes.
        if (animatedMap != map)
        {
            map.GetComponentsInChildren(true, mapLineElements);
            map.GetComponentsInChildren(true, mapClouds);
            animatedMap = map;
        }

        foreach (MapLineElement lineElement in mapLineElements)
        {
            if (lineElement != null && lineElement.isActiveAndEnabled)
            {
                lineElement.UpdateAnimation();
            }
        }

        foreach (MapCloud mapCloud in mapClouds)
        {
            if (mapCloud != null && mapCloud.isActiveAndEnabled)
            {
                mapCloud.UpdateAnimation();
            }
        }
    }

    public void OpenMap()
    {
        if (GameManager.Instance != null && !GameManager.Instance.CanAccessMap())
        {
            return;
        }

        // Refreshes the buttons before the menu shows, so they never appear with stale states.
        RefreshLevelButtons();

        // With a menu system present, this branch only resyncs the image, canvas and visibility;
        // the cloud, focus and unlock steps below run only in the fallback branch.
        if (GameMenuUI.Instance != null)
        {
            GameMenuUI.Instance.DisplayMenu(GameMenuUI.MenuType.Map);
            CacheMapReferences();
            SyncMapCanvasVisibility();
            return;
        }

        if (map != null)
        {
            map.SetActive(true);
            RefreshBiomeClouds();
            FocusOnSelectedLevel();
            PlayPendingLevelUnlocks();
        }
    }

    /// <summary>
    /// Buttons whose ids are recently unlocked get isPending true, and paths into pending
    /// destinations stay hidden, so the reveal coroutine can animate both later.
    /// </summary>
    public void RefreshLevelButtons(bool playCompletionEffects = false)
    {
        if (map == null)
        {
            return;
        }

        HashSet<string> pendingLevelIds = GetPendingLevelIds();
        foreach (MapLevelButton levelButton in map.GetComponentsInChildren<MapLevelButton>(true))
        {
            bool isPending = levelButton.level != null && pendingLevelIds.Contains(levelButton.level.levelId);
            levelButton.RefreshState(isPending, playCompletionEffects);
        }

        HashSet<StoryId> pendingStoryIds = GetPendingStoryIds();
        foreach (MapStoryButton storyButton in map.GetComponentsInChildren<MapStoryButton>(true))
        {
            storyButton.RefreshState(pendingStoryIds.Contains(storyButton.StoryId));
        }

        RefreshPathVisibility(pendingLevelIds, pendingStoryIds);
    }

    /// <summary>
    /// The flag is set after the refresh. If the map is hidden, Update plays the effects once it is
    /// shown, while clouds and unlocks wait for the next OpenMap or ToggleMap.
    /// </summary>
    public void RefreshAfterLevelCompletion()
    {
        RefreshLevelButtons(playCompletionEffects: true);
        hasPendingLevelCompletionEffects = true;

        if (!IsShown)
        {
            return;
        }

        PlayPendingLevelCompletionEffects();
        RefreshBiomeClouds();
        PlayPendingLevelUnlocks();
    }

    private void PlayPendingLevelCompletionEffects()
    {
        if (!hasPendingLevelCompletionEffects || map == null)
        {
            return;
        }

        // Cleared before the loop, so each completion plays its effects once.
        hasPendingLevelCompletionEffects = false;

        foreach (MapLevelButton levelButton in map.GetComponentsInChildren<MapLevelButton>(true))
        {
            levelButton.PlayPendingCompletionEffect();
        }
    }

    public void CloseMap()
    {
        if (GameMenuUI.Instance != null)
        {
            GameMenuUI.Instance.DisplayGame();
            CacheMapReferences();
            SyncMapCanvasVisibility();
            return;
        }

        if (map != null)
        {
            map.SetActive(false);
        }
    }

    /// <summary>
    /// Unlike OpenMap, this returns early when map is null, even when a menu system exists.
    /// </summary>
    public void ToggleMap()
    {
        if (map == null)
        {
            return;
        }

        if (GameManager.Instance != null && !GameManager.Instance.CanAccessMap())
        {
            return;
        }

        if (GameMenuUI.Instance != null)
        {
            if (IsShown)
            {
                GameMenuUI.Instance.DisplayGame();
            }
            else
            {
                GameMenuUI.Instance.DisplayMenu(GameMenuUI.MenuType.Map);
            }

            CacheMapReferences();
            SyncMapCanvasVisibility();
            return;
        }

        // Here the direction comes from activeSelf, not IsShown.
        bool shouldOpen = !map.activeSelf;
        map.SetActive(shouldOpen);

        if (shouldOpen)
        {
            RefreshLevelButtons();
            RefreshBiomeClouds();
            FocusOnSelectedLevel();
            PlayPendingLevelUnlocks();
        }
    }

    public void PlayPendingLevelUnlocks()
    {
        bool hasLevelUnlocks = LevelManager.Instance != null && LevelManager.Instance.RecentlyUnlockedLevelIds.Count > 0;
        bool hasStoryUnlocks = StoryManager.Instance != null && StoryManager.Instance.RecentlyAvailableStories.Count > 0;
        // Because && binds tighter than ||, the middle term reads as "nothing pending of either
        // kind".
        if (levelUnlockRoutine != null || !hasLevelUnlocks && !hasStoryUnlocks || map == null)
        {
            return;
        }

        levelUnlockRoutine = StartCoroutine(AnimatePendingLevelUnlocks());
    }

    private IEnumerator AnimatePendingLevelUnlocks()
    {
        // Copies both lists, so the manager lists can change during the yields without breaking
        // the loops; only these ids are cleared at the end.
        List<string> pendingLevelIds = LevelManager.Instance != null
            ? new List<string>(LevelManager.Instance.RecentlyUnlockedLevelIds)
            : new List<string>();
        List<StoryId> pendingStoryIds = StoryManager.Instance != null
            ? new List<StoryId>(StoryManager.Instance.RecentlyAvailableStories)
            : new List<StoryId>();

        // Buttons and path elements are gathered once, at the start of the animation.
        MapLevelButton[] levelButtons = map.GetComponentsInChildren<MapLevelButton>(true);
        MapStoryButton[] storyButtons = map.GetComponentsInChildren<MapStoryButton>(true);
        MapPathElement[] pathElements = map.GetComponentsInChildren<MapPathElement>(true);

        foreach (string levelId in pendingLevelIds)
        {
            MapLevelButton destinationButton = FindLevelButton(levelButtons, levelId);
            if (destinationButton == null)
            {
                continue;
            }

            List<MapPathElement> pathToDestination = BuildPathTo(destinationButton.RectTransform, pathElements);

            // The counter restarts for each destination, so the pitch climbs again from the start
            // pitch.
            int revealedElementCount = 0;
            foreach (MapPathElement pathElement in pathToDestination)
            {
                if (!pathElement.IsVisible)
                {
                    PlayPathRevealSound(revealedElementCount);
                    revealedElementCount++;
                    // Waits for each reveal before the next one; already visible elements are
                    // skipped and play no sound.
                    yield return pathElement.AnimateReveal();
                }
            }

            // Clears the pending look once the path is revealed. The unlock sounds play even when
            // no element needed revealing.
            destinationButton.RefreshState(false);
            PlayLevelUnlockSounds();
        }

        foreach (StoryId storyId in pendingStoryIds)
        {
            MapStoryButton destinationButton = FindStoryButton(storyButtons, storyId);
            if (destinationButton == null)
            {
                continue;
            }

            List<MapPathElement> pathToDestination = BuildPathTo(destinationButton.RectTransform, pathElements);

            int revealedElementCount = 0;
            foreach (MapPathElement pathElement in pathToDestination)
            {
                if (!pathElement.IsVisible)
                {
                    PlayPathRevealSound(revealedElementCount);
                    revealedElementCount++;
                    yield return pathElement.AnimateReveal();
                }
            }

            destinationButton.RefreshState(false);
            PlayLevelUnlockSounds();
        }

        LevelManager.Instance?.ClearRecentlyUnlockedLevels(pendingLevelIds);
        StoryManager.Instance?.ClearRecentlyAvailableStories(pendingStoryIds);
        // Reset before the calls below so the guard in PlayPendingLevelUnlocks does not block
        // them; ids that arrived during the animation start a fresh run.
        levelUnlockRoutine = null;
        RefreshLevelButtons();
        PlayPendingLevelUnlocks();
    }

    private void PlayPathRevealSound(int elementIndex)
    {
        if (pathRevealSound == null || AudioManager.Instance == null)
        {
            return;
        }

        float pitch = Mathf.Min(pathRevealStartPitch + pathRevealPitchStep * elementIndex, pathRevealMaxPitch);
        AudioManager.Instance.PlayUISound(pathRevealSound, pitch);
    }

    private void PlayLevelUnlockSounds()
    {
        if (levelUnlockSounds == null || AudioManager.Instance == null)
        {
            return;
        }

        foreach (AudioResource unlockSound in levelUnlockSounds)
        {
            if (unlockSound != null)
            {
                // Every non-null sound in the list plays at once, in list order.
                AudioManager.Instance.PlayUISound(unlockSound, false);
            }
        }
    }

    /// <summary>
    /// Sets each element's visibility instantly, with no animation.
    /// </summary>
    private void RefreshPathVisibility(HashSet<string> pendingLevelIds, HashSet<StoryId> pendingStoryIds)
    {
        foreach (MapPathElement pathElement in map.GetComponentsInChildren<MapPathElement>(true))
        {
            bool isVisible = IsPathDestinationVisible(pathElement, pendingLevelIds, pendingStoryIds);
            pathElement.SetVisibleImmediate(isVisible);
        }
    }

    private static HashSet<string> GetPendingLevelIds()
    {
        return LevelManager.Instance != null
            ? new HashSet<string>(LevelManager.Instance.RecentlyUnlockedLevelIds)
            : new HashSet<string>();
    }

    private static HashSet<StoryId> GetPendingStoryIds()
    {
        return StoryManager.Instance != null
            ? new HashSet<StoryId>(StoryManager.Instance.RecentlyAvailableStories)
            : new HashSet<StoryId>();
    }

    private static MapLevelButton FindLevelButton(MapLevelButton[] buttons, string levelId)
    {
        foreach (MapLevelButton levelButton in buttons)
        {
            if (levelButton.level != null && levelButton.level.levelId == levelId)
            {
                return levelButton;
            }
        }

        return null;
    }

    private static MapStoryButton FindStoryButton(MapStoryButton[] buttons, StoryId storyId)
    {
        foreach (MapStoryButton storyButton in buttons)
        {
            if (storyButton.StoryId == storyId)
            {
                return storyButton;
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the element whose NextElement is the destination and walks PreviousElement back,
    /// inserting at the front. For a chain A→B→C→button the result is [A, B, C]. The walk ends at a
    /// null link, an object without a MapPathElement, or a repeat (the visited set). It returns an
    /// empty list if no element points at the destination.
    /// </summary>
    private static List<MapPathElement> BuildPathTo(RectTransform destination, MapPathElement[] pathElements)
    {
        var path = new List<MapPathElement>();
        var visited = new HashSet<MapPathElement>();
        MapPathElement current = FindPathEndingAt(destination, pathElements);

        while (current != null && visited.Add(current))
        {
            path.Insert(0, current);
            RectTransform previous = current.PreviousElement;
            current = previous != null && previous.TryGetComponent(out MapPathElement previousPath)
                ? previousPath
                : null;
        }

        return path;
    }

    /// <summary>
    /// Returns the first match in array order if several elements point at the same destination.
    /// </summary>
    private static MapPathElement FindPathEndingAt(RectTransform destination, MapPathElement[] pathElements)
    {
        foreach (MapPathElement pathElement in pathElements)
        {
            if (pathElement.NextElement == destination)
            {
                return pathElement;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks forward through NextElement to the first level or story button. The path counts as
    /// visible only if that destination is unlocked or revealed and not pending. A null link, an
    /// object with neither button nor path, or a cycle gives false.
    /// </summary>
    private static bool IsPathDestinationVisible(
        MapPathElement start,
        HashSet<string> pendingLevelIds,
        HashSet<StoryId> pendingStoryIds)
    {
        var visitedPaths = new HashSet<MapPathElement>();
        MapPathElement current = start;

        while (current != null && visitedPaths.Add(current))
        {
            RectTransform next = current.NextElement;
            if (next == null)
            {
                return false;
            }

            // The level check comes first, so an object with both button types counts as a level.
            if (next.TryGetComponent(out MapLevelButton levelButton))
            {
                return levelButton.level != null
                    && LevelManager.Instance != null
                    && LevelManager.Instance.IsUnlocked(levelButton.level.levelId)
                    && !pendingLevelIds.Contains(levelButton.level.levelId);
            }

            if (next.TryGetComponent(out MapStoryButton storyButton))
            {
                return storyButton.HasBeenRevealed && !pendingStoryIds.Contains(storyButton.StoryId);
            }

            // On success this also advances current to the next path element.
            if (!next.TryGetComponent(out current))
            {
                return false;
            }
        }

        return false;
    }

    public void RefreshBiomeClouds()
    {
        if (map == null || LevelManager.Instance == null)
        {
            return;
        }

        foreach (var group in biomeCloudGroups)
        {
            // Entries are skipped if their biome is Swamp, which is also the default for a new
            // entry.
            if (group == null || group.biome == LevelBiome.Swamp || group.canvasGroup == null)
            {
                continue;
            }

            // Unlocked biomes fade to 0 and locked ones to 1.
            float targetAlpha = LevelManager.Instance.IsBiomeUnlocked(group.biome) ? 0f : 1f;
            CanvasGroup cloudGroup = group.canvasGroup;
            cloudGroup.interactable = false;
            // Raycasts are turned off, so the clouds never take pointer input meant for the map.
            cloudGroup.blocksRaycasts = false;

            // A group already at its target is left alone, so repeated refreshes don't restart
            // finished fades.
            if (Mathf.Approximately(cloudGroup.alpha, targetAlpha))
            {
                continue;
            }

            // A new fade for the same biome replaces the old one and starts from the alpha reached
            // so far.
            if (biomeCloudFadeCoroutines.TryGetValue(group.biome, out Coroutine existingRoutine) && existingRoutine != null)
            {
                StopCoroutine(existingRoutine);
            }

            biomeCloudFadeCoroutines[group.biome] = StartCoroutine(FadeBiomeCloudRoutine(group.biome, cloudGroup, targetAlpha));
        }
    }

    public void FocusOn(RectTransform target)
    {
        // Keeps the current zoom; selectedLevelZoom is used only while mapImage is unresolved.
        FocusOn(target, mapImage != null ? mapImage.localScale.x : selectedLevelZoom);
    }

    public void FocusOnSelectedLevel()
    {
        CacheMapReferences();

        // With a LevelManager present, its CurrentLevel wins over a level selected here. Buttons
        // are then matched by reference to that Level.
        Level targetLevel = LevelManager.Instance != null ? LevelManager.Instance.CurrentLevel : SelectedLevel;
        if (targetLevel == null || map == null)
        {
            return;
        }

        foreach (MapLevelButton levelButton in map.GetComponentsInChildren<MapLevelButton>(true))
        {
            if (levelButton != null && levelButton.level == targetLevel)
            {
                FocusOn(levelButton.GetComponent<RectTransform>(), selectedLevelZoom);
                return;
            }
        }
    }

    private void FocusOn(RectTransform target, float targetZoom)
    {
        if (target == null)
        {
            return;
        }

        CacheMapReferences();
        if (mapImage == null)
        {
            return;
        }

        if (focusLerpCoroutine != null)
        {
            StopCoroutine(focusLerpCoroutine);
        }

        // The zoom is clamped to [minZoom, maxZoom], and a running focus animation is replaced
        // rather than blended.
        focusLerpCoroutine = StartCoroutine(FocusOnRoutine(target, Mathf.Clamp(targetZoom, minZoom, maxZoom)));
    }

    public bool SelectLevel(Level level)
    {
        if (level == null)
        {
            return false;
        }

        // Delegates to GameManager when present, otherwise to LevelManager; with neither,
        // selection fails.
        bool selected = GameManager.Instance != null
            ? GameManager.Instance.SelectLevel(level)
            : LevelManager.Instance != null && LevelManager.Instance.SelectLevel(level);

        if (!selected)
        {
            return false;
        }

        // The level is stored and the buttons refreshed only after the manager accepts it.
        selectedLevel = level;
        RefreshLevelButtons();
        return true;
    }

    public void StartSelectedLevel()
    {
        Level level = SelectedLevel;
        if (level == null || GameManager.Instance == null)
        {
            return;
        }

        MapLevelInfoPanel.Instance?.Hide();

        // A SkillTreeUI, including an inactive one found by search, takes over the start;
        // GameManager.StartLevel runs only when none exists.
        SkillTreeUI skillTreeUI = SkillTreeUI.Instance != null ? SkillTreeUI.Instance : FindAnyObjectByType<SkillTreeUI>(FindObjectsInactive.Include);
        if (skillTreeUI != null)
        {
            skillTreeUI.ShowArmySelectionOrStart();
            return;
        }

        GameManager.Instance.StartLevel(level);
    }

    public bool IsCenteredOn(RectTransform target)
    {
        if (target == null)
        {
            return false;
        }

        // Compares in screen pixels; the camera is null for overlay canvases.
        Vector2 targetScreenPosition = RectTransformUtility.WorldToScreenPoint(GetCanvasCamera(), target.position);
        Vector2 screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        return Vector2.Distance(targetScreenPosition, screenCenter) <= focusCenterTolerance;
    }

    private void CacheMapReferences()
    {
        if (map == null)
        {
            return;
        }

        if (mapImage == null)
        {
            // The lookup tries "Canvas/Map/Image", then "Map/Image", then the first Image anywhere
            // under the map, and finally the map's own RectTransform.
            Transform imageTransform = map.transform.Find("Canvas/Map/Image");
            if (imageTransform == null)
            {
                imageTransform = map.transform.Find("Map/Image");
            }

            if (imageTransform == null)
            {
                UnityEngine.UI.Image image = map.GetComponentInChildren<UnityEngine.UI.Image>(true);
                imageTransform = image != null ? image.transform : null;
            }

            mapImage = imageTransform != null
                ? imageTransform as RectTransform
                : map.GetComponent<RectTransform>();
        }

        if (mapCanvas == null && mapImage != null)
        {
            // The canvas is resolved only once mapImage is known, because it is searched from the
            // image upward.
            mapCanvas = mapImage.GetComponentInParent<Canvas>();
        }
    }

    private bool IsMapMenuVisible()
    {
        // Without a menu system, IsShown depends only on the map being active.
        return GameMenuUI.Instance == null || GameMenuUI.Instance.IsMenuActive(GameMenuUI.MenuType.Map);
    }

    private void SyncMapCanvasVisibility()
    {
        if (mapCanvas == null)
        {
            return;
        }

        bool shouldShow = IsShown;
        // Writes enabled only when it differs from the wanted state.
        if (mapCanvas.enabled != shouldShow)
        {
            mapCanvas.enabled = shouldShow;
        }
    }

    private IEnumerator FadeBiomeCloudRoutine(LevelBiome biome, CanvasGroup cloudGroup, float targetAlpha)
    {
        float startAlpha = cloudGroup.alpha;
        // Floored at 0.01 so the division below never divides by zero.
        float duration = Mathf.Max(0.01f, biomeCloudFadeDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // Unscaled time keeps the fade running while the time scale is 0.
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / duration);
            cloudGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, Mathf.SmoothStep(0f, 1f, normalized));
            yield return null;
        }

        // Snaps to the exact target, then drops this biome's entry; a stopped fade never reaches
        // here, and its entry is overwritten by the fade that replaced it.
        cloudGroup.alpha = targetAlpha;
        biomeCloudFadeCoroutines.Remove(biome);
    }

    private void HandleKeyboardMove()
    {
        float horizontal = InputManager.Instance.GetAxisRaw("Horizontal");
        float vertical = InputManager.Instance.GetAxisRaw("Vertical");

        if (horizontal == 0f && vertical == 0f)
        {
            return;
        }

        // Normalising keeps diagonals from being faster: input (1,1) becomes (0.707, 0.707), so at
        // 800 the map moves about 566 units per second on each axis.
        Vector2 input = new Vector2(horizontal, vertical).normalized;
        MoveMap(input * moveSpeed * Time.unscaledDeltaTime);
    }

    private void HandleDrag()
    {
        // A press only records the pointer, so the map does not move on the frame the drag starts.
        if (InputManager.Instance.WasMouseButtonPressedThisFrame(0) ||
            InputManager.Instance.WasMouseButtonPressedThisFrame(1) ||
            InputManager.Instance.WasMouseButtonPressedThisFrame(2))
        {
            dragging = true;
            lastPointerPosition = GetPointerPosition();
            return;
        }

        if (InputManager.Instance.WasMouseButtonReleasedThisFrame(0) ||
            InputManager.Instance.WasMouseButtonReleasedThisFrame(1) ||
            InputManager.Instance.WasMouseButtonReleasedThisFrame(2))
        {
            dragging = false;
            return;
        }

        if (!dragging)
        {
            return;
        }

        Vector2 currentPointerPosition = GetPointerPosition();
        Vector2 pointerDelta = currentPointerPosition - lastPointerPosition;
        lastPointerPosition = currentPointerPosition;

        // Dividing by the canvas scale factor turns screen pixels into canvas units: with a factor
        // of 2, a 100-pixel drag moves 50 units.
        MoveMap(pointerDelta / GetCanvasScaleFactor() * dragSpeed);
    }

    private void HandleZoom()
    {
        float scrollDelta = InputManager.Instance.GetScrollDelta().y;
        if (scrollDelta == 0f)
        {
            return;
        }

        float currentZoom = mapImage.localScale.x;
        // Zoom changes additively: scroll 1 at speed 0.1 takes 1.0 to 1.1.
        float targetZoom = Mathf.Clamp(currentZoom + scrollDelta * zoomSpeed, minZoom, maxZoom);
        // At a zoom limit the clamp leaves the value unchanged, so the scroll is ignored and a
        // running focus animation is not cancelled.
        if (Mathf.Approximately(currentZoom, targetZoom))
        {
            return;
        }

        ZoomMap(targetZoom);
    }

    private void MoveMap(Vector2 delta)
    {
        // Any manual pan cancels the focus animation, so the two never fight.
        StopFocusLerp();
        mapImage.anchoredPosition += delta;
        ClampMapPosition();
    }

    private void ZoomMap(float targetZoom)
    {
        StopFocusLerp();

        RectTransform imageParent = mapImage.parent as RectTransform;
        float currentZoom = mapImage.localScale.x;
        Vector2 anchoredPosition = mapImage.anchoredPosition;

        if (imageParent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                imageParent,
                GetPointerPosition(),
                GetCanvasCamera(),
                out Vector2 pointerLocalPosition))
        {
            Vector2 pointerRelativeToMap = pointerLocalPosition - anchoredPosition;
            // Keeps the map point under the pointer fixed. Example: pointer at (100,0), map at
            // (0,0), zoom 1→2: the offset (100,0) doubles to 200, so the map moves to (-100,0) and
            // the point is still at 100. If the conversion fails, the zoom happens around the
            // pivot instead.
            anchoredPosition = pointerLocalPosition - pointerRelativeToMap * (targetZoom / currentZoom);
        }

        mapImage.localScale = new Vector3(targetZoom, targetZoom, mapImage.localScale.z);
        mapImage.anchoredPosition = anchoredPosition;
        ClampMapPosition();
    }

    private void UpdateProcessingVolumeWeight()
    {
        if (processingVolume == null || mapImage == null)
        {
            return;
        }

        // InverseLerp clamps, so zooms below the min give 0 and zooms at maxZoom give 1.
        processingVolume.weight = Mathf.InverseLerp(processingVolumeMinZoom, maxZoom, mapImage.localScale.x);
    }

    private IEnumerator FocusOnRoutine(RectTransform target, float targetZoom)
    {
        Vector2 startPosition = mapImage.anchoredPosition;
        Vector3 startScale = mapImage.localScale;

        // Sets the final scale for a moment to measure where the target would land, then restores
        // it before the frame renders.
        mapImage.localScale = new Vector3(targetZoom, targetZoom, startScale.z);
        Vector2 targetPosition = GetFocusedMapPosition(target);
        mapImage.localScale = startScale;

        float duration = Mathf.Max(0.01f, focusLerpDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            float normalized = Mathf.Clamp01(elapsed / duration);
            float smoothedT = Mathf.SmoothStep(0f, 1f, normalized);

            // Position and scale share the same eased t, and each frame is clamped to bounds for
            // the current scale.
            mapImage.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, smoothedT);
            mapImage.localScale = Vector3.Lerp(
                startScale,
                new Vector3(targetZoom, targetZoom, startScale.z),
                smoothedT);
            ClampMapPosition();
            yield return null;
        }

        // Snaps to the exact end values, because the last eased step may fall short.
        mapImage.anchoredPosition = targetPosition;
        mapImage.localScale = new Vector3(targetZoom, targetZoom, startScale.z);
        ClampMapPosition();
        focusLerpCoroutine = null;
    }

    private Vector2 GetFocusedMapPosition(RectTransform target)
    {
        Vector2 targetScreenPosition = RectTransformUtility.WorldToScreenPoint(GetCanvasCamera(), target.position);
        Vector2 screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        // Example: a target at (1200,540) on a 1920×1080 screen gives an offset of (-240,0), so
        // the map shifts 240 pixels left.
        Vector2 screenOffset = screenCenter - targetScreenPosition;

        // The offset is divided by the scale factor to turn pixels into canvas units before it is
        // added to the anchored position.
        Vector2 focusedPosition = mapImage.anchoredPosition + screenOffset / GetCanvasScaleFactor();

        if (!clampMovement)
        {
            return focusedPosition;
        }

        // Uses the current scale, which FocusOnRoutine has set to the target zoom while measuring.
        GetScaledMovementBounds(out Vector2 scaledMinBounds, out Vector2 scaledMaxBounds);
        focusedPosition.x = Mathf.Clamp(focusedPosition.x, scaledMinBounds.x, scaledMaxBounds.x);
        focusedPosition.y = Mathf.Clamp(focusedPosition.y, scaledMinBounds.y, scaledMaxBounds.y);
        return focusedPosition;
    }

    private void StopFocusLerp()
    {
        if (focusLerpCoroutine == null)
        {
            return;
        }

        StopCoroutine(focusLerpCoroutine);
        focusLerpCoroutine = null;
    }

    private void ClampMapPosition()
    {
        if (!clampMovement)
        {
            return;
        }

        GetScaledMovementBounds(out Vector2 scaledMinBounds, out Vector2 scaledMaxBounds);

        Vector2 clampedPosition = mapImage.anchoredPosition;
        clampedPosition.x = Mathf.Clamp(clampedPosition.x, scaledMinBounds.x, scaledMaxBounds.x);
        clampedPosition.y = Mathf.Clamp(clampedPosition.y, scaledMinBounds.y, scaledMaxBounds.y);
        mapImage.anchoredPosition = clampedPosition;
    }

    private void GetScaledMovementBounds(out Vector2 scaledMinBounds, out Vector2 scaledMaxBounds)
    {
        Vector3 mapScale = mapImage != null ? mapImage.localScale : Vector3.one;
        Vector2 absoluteMapScale = new Vector2(Mathf.Abs(mapScale.x), Mathf.Abs(mapScale.y));
        Vector2 scaledMin = Vector2.Scale(minBounds, absoluteMapScale);
        Vector2 scaledMax = Vector2.Scale(maxBounds, absoluteMapScale);

        // Min and Max reorder the corners, so a negative scale or swapped inspector values still
        // give a valid range; ±3200 at zoom 2.5 becomes ±8000.
        scaledMinBounds = Vector2.Min(scaledMin, scaledMax);
        scaledMaxBounds = Vector2.Max(scaledMin, scaledMax);
    }

    private Vector2 GetPointerPosition()
    {
        // Prefers CursorPositionManager's cursor when one exists, otherwise the raw pointer
        // position.
        return CursorPositionManager.Instance != null
            ? CursorPositionManager.Instance.GetCursorPosition()
            : InputManager.Instance.GetPointerPosition();
    }

    private float GetCanvasScaleFactor()
    {
        return mapCanvas != null ? mapCanvas.scaleFactor : 1f;
    }

    private Camera GetCanvasCamera()
    {
        // Overlay canvases need a null camera for RectTransformUtility's conversions.
        return mapCanvas == null || mapCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : mapCanvas.worldCamera;
    }

    [System.Serializable]
    private class BiomeCloudGroup
    {
        /// <summary>
        /// The default biome is Swamp, which RefreshBiomeClouds skips, so an entry does nothing
        /// until its biome is set.
        /// </summary>
        public LevelBiome biome = LevelBiome.Swamp;
        public CanvasGroup canvasGroup;
    }
}
