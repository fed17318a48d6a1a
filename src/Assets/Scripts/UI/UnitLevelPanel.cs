/*
 * Builds one row for each progression type that the army composer currently has selected, stacks
 * the rows top-down, resizes the panel to fit them, and animates XP the game manager awards.
 * Refresh hides every cached row, then re-binds and positions only the visible ones. AnimateXpGain
 * calls Refresh first, then starts one staggered coroutine for each row that has a positive gain.
 * Each row coroutine splits its gain into per-level segments, with a sound and a shake at every
 * level-up. An award version number stops the same award playing twice, whether it comes through
 * the event or is picked up on enable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Displays combat defender levels using the panel size, padding and spacing stored in the scene.
/// </summary>
public class UnitLevelPanel : MonoBehaviour
{
    [SerializeField] private UnitLevelRow rowPrefab;
    [SerializeField] private RectTransform rowContainer;
    [Header("Content")]
    [SerializeField] private List<DefenderDefinition> defenderDefinitions = new();

    /// <summary>
    /// The paddings and spacing are in the panel's local units. topPadding is the gap above the
    /// first row's top edge, and bottomPadding is the gap below the last row.
    /// </summary>
    [SerializeField] private float topPadding = 12f;
    [SerializeField] private float spacing = 12f;
    [SerializeField] private float bottomPadding = 12f;

    [Header("Layout")]
    [SerializeField] private RectTransform panelRect;

    [Header("XP Animation")]
    [SerializeField, Min(0.01f)] private float xpAnimationDuration = 1.5f;
    [SerializeField, Min(0f)] private float animationDelay = 0.2f;
    [SerializeField, Min(0f)] private float rowAnimationDelay = 0.1f;
    [SerializeField, Min(0f)] private float fullSliderPause = 0.5f;
    [SerializeField, Min(0f)] private float vibrationStrength = 3f;
    [SerializeField, Min(0f)] private float vibrationFrequency = 18f;
    [SerializeField] private Color animationBlue = new(0.2f, 0.55f, 1f);
    [SerializeField] private Color animationWhite = Color.white;
    [SerializeField, Min(0f)] private float colorCycleSpeed = 5f;
    [SerializeField] private AudioResource sliderFullSound;
    [SerializeField, Min(0.01f)] private float sliderFullStartPitch = 1f;
    [SerializeField, Min(0f)] private float sliderFullPitchStep = 0.05f;
    [SerializeField, Min(0.01f)] private float sliderFullMaxPitch = 1.3f;
    /// <summary>
    /// This increase is added per completed level-up and only applies when a gain spans more than
    /// three levels; maxMultiLevelSpeedMultiplier caps the result.
    /// </summary>
    [SerializeField, Min(0f)] private float multiLevelSpeedIncrease = 0.35f;
    [SerializeField, Min(1f)] private float maxMultiLevelSpeedMultiplier = 3f;

    [Header("Debug")]
    [SerializeField] private bool showLevelUpDebugWindow = false;

    /// <summary>
    /// The cache is keyed by the definition's own type and keeps rows across refreshes. visibleRows
    /// and visibleRowsInOrder are keyed by progression type and rebuilt on each Refresh.
    /// </summary>
    private readonly Dictionary<DefenderType, UnitLevelRow> instantiatedRows = new();
    private readonly Dictionary<DefenderType, UnitLevelRow> visibleRows = new();
    private readonly List<UnitLevelRow> visibleRowsInOrder = new();
    private readonly List<Coroutine> rowXpAnimationRoutines = new();
    private const long DebugXpAward = 5000;
    private static readonly Rect DebugWindowRect = new(10f, 10f, 130f, 70f);

    private GameManager subscribedManager;
    private Coroutine xpAnimationRoutine;
    /// <summary>
    /// Starts at 0, so only award versions above 0 are ever played.
    /// </summary>
    private int lastPlayedAwardVersion;
    private bool warnedAboutMissingRowPrefab;

    private void Awake()
    {
        // Without explicit references, the panel's own RectTransform serves as both the sized
        // panel and the row parent.
        if (panelRect == null)
            panelRect = transform as RectTransform;

        if (rowContainer == null)
            rowContainer = panelRect;
    }

    private void OnEnable()
    {
        // Connecting comes before TryPlayLatestXpGain because that method returns early when no
        // manager is subscribed.
        ConnectToGameManager();
        Refresh();
        TryPlayLatestXpGain();
    }

    private void OnDisable()
    {
        DisconnectFromGameManager();
        // Stopping here also clears the row effects, so a row re-enabled later does not keep its
        // mid-animation state.
        StopXpGainAnimation();
    }

    private void OnGUI()
    {
        if (!showLevelUpDebugWindow)
            return;

        GUI.Box(DebugWindowRect, "Unit Levels");

        if (GUI.Button(new Rect(20f, 35f, 110f, 25f), "levelup"))
            AwardDebugXp();
    }

    public void Refresh()
    {
        // Every cached row is hidden first, so rows whose type left the army stay inactive without
        // being destroyed.
        visibleRows.Clear();
        visibleRowsInOrder.Clear();

        foreach (UnitLevelRow row in instantiatedRows.Values)
        {
            row.gameObject.SetActive(false);
        }

        GameManager manager = GameManager.Instance;
        DefenderProgressData progressData = manager != null ? manager.defenderProgress : null;
        ResearchData research = manager != null ? manager.research : null;
        HashSet<DefenderType> combatTypes = GetCombatTypes(manager != null ? manager.armyComposer : null);
        HashSet<DefenderType> displayedTypes = new();

        float currentY = topPadding;
        int visibleRowCount = 0;
        for (int i = 0; i < defenderDefinitions.Count; i++)
        {
            DefenderDefinition definition = defenderDefinitions[i];
            if (definition == null)
                continue;

            DefenderType progressType = DefenderProgressionApplicator.GetProgressionType(definition.type);
            // A type is skipped when it is not in the current army. It is also skipped when an
            // earlier definition already produced it, so two definitions sharing a progression
            // type give a single row.
            if (!combatTypes.Contains(progressType) || !displayedTypes.Add(progressType))
                continue;

            UnitLevelRow row = GetOrCreateRow(definition);
            if (row == null)
                continue;

            DefenderProgressEntry entry = progressData?.Get(progressType);
            long xp = entry != null ? entry.xp : 0L;

            row.gameObject.SetActive(true);
            // With no research data every row is treated as unlocked.
            bool unlocked = research == null || ArmyComposer.IsUnlocked(definition.type, research);
            row.Bind(definition, xp, unlocked);
            visibleRows[progressType] = row;
            visibleRowsInOrder.Add(row);
            visibleRowCount++;

            RectTransform rowRect = row.RectTransform;
            float rowHeight = rowRect.rect.height;
            Vector2 anchoredPosition = rowRect.anchoredPosition;
            // Rows are positioned by their centre, going downward. For example, with topPadding 12
            // and a 40-high row, y is -32 and currentY becomes 12 + 40 + 12 = 64 for the next row.
            anchoredPosition.y = -(currentY + rowHeight * 0.5f);
            rowRect.anchoredPosition = anchoredPosition;

            currentY += rowHeight + spacing;
        }

        // This removes the spacing added after the last row. With no rows, the height is just
        // topPadding + bottomPadding, which is 24 with the defaults.
        if (visibleRowCount > 0)
            currentY -= spacing;

        float preferredHeight = currentY + bottomPadding;
        panelRect?.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);

        // The container is only resized separately when it is a different object; otherwise the
        // panel resize already covers it.
        if (rowContainer != null && rowContainer != panelRect)
            rowContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);
    }

    /// <summary>
    /// Returns an empty set when there is no composer, which makes Refresh show no rows. Types are
    /// mapped to progression types, so the set matches the keys that Refresh checks.
    /// </summary>
    private static HashSet<DefenderType> GetCombatTypes(ArmyComposer composer)
    {
        HashSet<DefenderType> types = new();
        if (composer == null)
            return types;

        for (int i = 0; i < composer.SlotCount; i++)
        {
            if (composer.TryGetSelectedType(i, out DefenderType type))
                types.Add(DefenderProgressionApplicator.GetProgressionType(type));
        }

        for (int i = 0; i < composer.SpecialUnitSlotCount; i++)
        {
            DefenderDefinition special = composer.GetSelectedSpecialUnit(i);
            if (special != null)
                types.Add(DefenderProgressionApplicator.GetProgressionType(special.type));
        }

        return types;
    }

    public Coroutine PlayXpGainAnimation(IReadOnlyList<DefenderXpGain> xpGains)
    {
        // Returns null when nothing runs, so callers yielding on the result do not wait. A new
        // award replaces any animation already in progress.
        if (!isActiveAndEnabled || xpGains == null || xpGains.Count == 0)
            return null;

        if (xpAnimationRoutine != null)
            StopXpGainAnimation();

        xpAnimationRoutine = StartCoroutine(AnimateXpGain(xpGains));
        return xpAnimationRoutine;
    }

    public System.Collections.IEnumerator AnimateXpGain(IReadOnlyList<DefenderXpGain> xpGains)
    {
        // Refresh runs first so that visibleRowsInOrder reflects the current army before gains are
        // matched to rows.
        Refresh();

        List<(UnitLevelRow Row, DefenderXpGain Gain, bool Unlocked)> animatedRows = new();
        ResearchData research = GameManager.Instance != null ? GameManager.Instance.research : null;
        Dictionary<DefenderType, DefenderXpGain> gainsByDefender = new();

        for (int i = 0; i < xpGains.Count; i++)
        {
            DefenderXpGain gain = xpGains[i];
            if (gain.GainedXp <= 0)
                continue;

            // If several gains share a defender type, the last one in the list wins.
            gainsByDefender[gain.DefenderType] = gain;
        }

        for (int i = 0; i < visibleRowsInOrder.Count; i++)
        {
            UnitLevelRow row = visibleRowsInOrder[i];
            DefenderType progressType = DefenderProgressionApplicator.GetProgressionType(row.DefenderType);
            if (!gainsByDefender.TryGetValue(progressType, out DefenderXpGain gain))
                continue;

            bool unlocked = research == null || ArmyComposer.IsUnlocked(row.DefenderType, research);
            // Every animated row drops back to its starting XP at once, before its staggered
            // delay, so no row shows the final value early.
            row.SetDisplayedXp(gain.StartingXp, unlocked, false);
            animatedRows.Add((row, gain, unlocked));
        }

        if (animatedRows.Count == 0)
        {
            // The field is cleared here because this coroutine ends without reaching the final
            // reset.
            xpAnimationRoutine = null;
            yield break;
        }

        int completedRows = 0;
        for (int i = 0; i < animatedRows.Count; i++)
        {
            (UnitLevelRow row, DefenderXpGain gain, bool unlocked) = animatedRows[i];
            // With the default 0.2 delay and 0.1 per row, the third row (i = 2) starts after 0.4
            // seconds.
            float rowStartDelay = animationDelay + i * rowAnimationDelay;
            // Row coroutines run independently. Each one reports back through this callback, which
            // increments the shared counter that the loop below waits on.
            Coroutine rowRoutine = StartCoroutine(AnimateRowXp(row, gain, unlocked, rowStartDelay, () => completedRows++));
            rowXpAnimationRoutines.Add(rowRoutine);
        }

        while (completedRows < animatedRows.Count)
        {
            yield return null;
        }

        rowXpAnimationRoutines.Clear();

        xpAnimationRoutine = null;
    }

    private System.Collections.IEnumerator AnimateRowXp(
        UnitLevelRow row,
        DefenderXpGain gain,
        bool unlocked,
        float delay,
        System.Action onComplete)
    {
        if (delay > 0f)
            yield return new WaitForSecondsRealtime(delay);

        row.SetGainedXp(gain.GainedXp);
        row.BeginXpGainAnimation();

        long displayedXp = gain.StartingXp;
        int currentLevel = gain.StartingLevel;
        int levelDiff = Mathf.Max(0, gain.EndingLevel - gain.StartingLevel);
        // Every gain uses the same base duration. Acceleration is reserved for gains of four or
        // more levels.
        bool accelerateLevelUps = levelDiff > 3;
        float totalDuration = Mathf.Max(0.01f, xpAnimationDuration);

        while (displayedXp < gain.EndingXp)
        {
            int completedLevelUps = Mathf.Max(0, currentLevel - gain.StartingLevel);
            // With the default 0.35 step, after two level-ups the multiplier is 1 + 2 × 0.35 =
            // 1.7, and it never exceeds maxMultiLevelSpeedMultiplier.
            float speedMultiplier = accelerateLevelUps
                ? Mathf.Min(1f + completedLevelUps * multiLevelSpeedIncrease, maxMultiLevelSpeedMultiplier)
                : 1f;

            long nextLevelXp = row.GetTotalXpRequiredForLevel(currentLevel + 1);
            // A threshold of long.MaxValue is treated as unreachable, so the segment runs straight
            // to EndingXp.
            bool reachesNextLevel = nextLevelXp != long.MaxValue && nextLevelXp <= gain.EndingXp;

            long segmentEndXp = reachesNextLevel ? nextLevelXp : gain.EndingXp;
            long segmentXp = segmentEndXp - displayedXp;
            // Each segment gets time in proportion to its share of the whole gain. For a 1000 XP
            // gain, a 250 XP segment gets 1.5 × 0.25 = 0.375 seconds before the speed multiplier
            // is applied.
            float segmentDuration = totalDuration * (float)(segmentXp / (double)gain.GainedXp) / speedMultiplier;
            // A level-reaching segment stops one XP short of the threshold, never below the
            // current value. The full bar is then shown through SetProgressFull, and the threshold
            // XP is only set after the pause.
            long segmentTargetXp = reachesNextLevel
                ? System.Math.Max(displayedXp, nextLevelXp - 1L)
                : segmentEndXp;

            yield return AnimateXpSegment(row, displayedXp, segmentTargetXp, unlocked, segmentDuration);

            if (!reachesNextLevel)
            {
                displayedXp = segmentEndXp;
                continue;
            }

            row.SetProgressFull();
            row.EndXpGainAnimation();

            if (sliderFullSound != null && AudioManager.Instance != null)
            {
                // Pitch rises with each level-up. With the defaults, the third level-up (two
                // completed) plays at 1 + 2 × 0.05 = 1.1, capped at 1.3.
                float pitch = Mathf.Min(sliderFullStartPitch + completedLevelUps * sliderFullPitchStep, sliderFullMaxPitch);
                AudioManager.Instance.PlayUISound(sliderFullSound, pitch);
            }

            float pauseDuration = Mathf.Max(0f, fullSliderPause) / speedMultiplier;
            // The pause uses unscaled time, like the segments, so it still runs when
            // Time.timeScale is 0.
            for (float elapsed = 0f; elapsed < pauseDuration; elapsed += Time.unscaledDeltaTime)
            {
                float normalized = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, pauseDuration));
                // The shake follows a triangle shape: 0 at the start and end of the pause, peaking
                // at 5 halfway through.
                float shakeAmount = (1f - Mathf.Abs(normalized * 2f - 1f)) * 5f;
                row.SetLevelUpStrength(shakeAmount);
                yield return null;
            }

            row.SetLevelUpStrength(0f);
            row.SetDisplayedXp(nextLevelXp, unlocked, true);
            displayedXp = nextLevelXp;
            currentLevel++;

            if (displayedXp < gain.EndingXp)
                row.BeginXpGainAnimation();
        }

        // The row ends on the exact final XP, whatever rounding happened in the segments.
        row.SetDisplayedXp(gain.EndingXp, unlocked, true);
        row.EndXpGainAnimation();
        onComplete?.Invoke();
    }

    private System.Collections.IEnumerator AnimateXpSegment(
        UnitLevelRow row,
        long startingXp,
        long endingXp,
        bool unlocked,
        float duration)
    {
        // The floor prevents a division by zero when a segment has zero XP.
        duration = Mathf.Max(0.01f, duration);
        float elapsed = 0f;
        while (elapsed < duration)
        {
            float normalized = Mathf.Clamp01(elapsed / duration);
            float eased = Mathf.SmoothStep(0f, 1f, normalized);
            long displayedXp = startingXp + (long)System.Math.Round((endingXp - startingXp) * (double)eased);
            row.SetDisplayedXp(displayedXp, unlocked, false);
            ApplyRowAnimation(row);
            yield return null;
            // Time advances after the yield, so the first frame shows the starting value. The line
            // after the loop then snaps the row to the exact target.
            elapsed += Time.unscaledDeltaTime;
        }

        row.SetDisplayedXp(endingXp, unlocked, false);
    }

    private void ApplyRowAnimation(UnitLevelRow row)
    {
        row.ApplyXpGainAnimation(
            Time.realtimeSinceStartup,
            vibrationStrength,
            vibrationFrequency,
            animationBlue,
            animationWhite,
            colorCycleSpeed);
    }

    private void ConnectToGameManager()
    {
        GameManager manager = GameManager.Instance;
        // Nothing happens when there is no manager or it is already subscribed, so repeated
        // enables never double-subscribe.
        if (manager == null || subscribedManager == manager)
            return;

        DisconnectFromGameManager();
        subscribedManager = manager;
        subscribedManager.DefenderXpAwarded += OnDefenderXpAwarded;
    }

    private void DisconnectFromGameManager()
    {
        if (subscribedManager != null)
            subscribedManager.DefenderXpAwarded -= OnDefenderXpAwarded;

        subscribedManager = null;
    }

    private void OnDefenderXpAwarded(IReadOnlyList<DefenderXpGain> xpGains, int version)
    {
        // Versions at or below the last one played are ignored, so an award already shown in
        // TryPlayLatestXpGain is not replayed when its event arrives.
        if (version <= lastPlayedAwardVersion)
            return;

        lastPlayedAwardVersion = version;
        PlayXpGainAnimation(xpGains);
    }

    private void TryPlayLatestXpGain()
    {
        if (subscribedManager == null)
            return;

        // This catches an award made while the panel was disabled and therefore not subscribed.
        if (subscribedManager.DefenderXpAwardVersion <= lastPlayedAwardVersion)
            return;

        if (subscribedManager.LatestDefenderXpGains.Count == 0)
            return;

        lastPlayedAwardVersion = subscribedManager.DefenderXpAwardVersion;
        PlayXpGainAnimation(subscribedManager.LatestDefenderXpGains);
    }

    private void EndRowAnimations()
    {
        foreach (UnitLevelRow row in instantiatedRows.Values)
        {
            row?.EndXpGainAnimation();
        }
    }

    private void StopXpGainAnimation()
    {
        // Row coroutines were started separately with StartCoroutine, so stopping the parent does
        // not stop them; each one is stopped here.
        if (xpAnimationRoutine != null)
        {
            StopCoroutine(xpAnimationRoutine);
            xpAnimationRoutine = null;
        }

        for (int i = 0; i < rowXpAnimationRoutines.Count; i++)
        {
            if (rowXpAnimationRoutines[i] != null)
                StopCoroutine(rowXpAnimationRoutines[i]);
        }

        rowXpAnimationRoutines.Clear();
        EndRowAnimations();
    }

    private void AwardDebugXp()
    {
        GameManager manager = GameManager.Instance;
        if (manager == null)
            return;

        // A progress container is created on demand, so the debug award works on fresh data.
        if (manager.defenderProgress == null)
            manager.defenderProgress = new DefenderProgressData();

        List<DefenderXpGain> gains = new();
        HashSet<DefenderType> awardedTypes = new();

        for (int i = 0; i < defenderDefinitions.Count; i++)
        {
            DefenderDefinition definition = defenderDefinitions[i];
            if (definition == null)
                continue;

            DefenderType progressType = DefenderProgressionApplicator.GetProgressionType(definition.type);
            // Each progression type is awarded once, even when several definitions share it.
            if (!awardedTypes.Add(progressType))
                continue;

            DefenderProgressEntry entry = manager.defenderProgress.GetOrCreate(progressType);
            long startingXp = entry.xp;
            manager.defenderProgress.AddXp(progressType, DebugXpAward, definition, out int startingLevel, out int endingLevel);
            entry = manager.defenderProgress.Get(progressType);
            // The gain is measured from the stored totals rather than assumed to equal
            // DebugXpAward, so whatever AddXp actually applied is what gets animated.
            long gainedXp = entry.xp - startingXp;

            gains.Add(new DefenderXpGain(progressType, startingXp, gainedXp, entry.xp, startingLevel, endingLevel));

            // One currency unit is granted for each level gained, in the currency tied to that
            // defender's skill point type.
            if (manager.research != null && endingLevel > startingLevel)
            {
                SkillPointType type = SkillPointTypeHelper.FromDefenderType(progressType);
                manager.research.AddCurrency(SkillPointTypeHelper.ToCurrencyType(type), endingLevel - startingLevel);
            }
        }

        // Progress is saved before the animation starts, so stopping the animation does not affect
        // the stored result.
        manager.Save();
        PlayXpGainAnimation(gains);
    }

    private UnitLevelRow GetOrCreateRow(DefenderDefinition definition)
    {
        // A cached row that no longer exists compares equal to null and is recreated below.
        if (instantiatedRows.TryGetValue(definition.type, out UnitLevelRow existing) && existing != null)
            return existing;

        if (rowPrefab == null)
        {
            // The warning is logged only once, since Refresh would otherwise repeat it for every
            // row on every refresh.
            if (!warnedAboutMissingRowPrefab)
            {
                Debug.LogWarning("UnitLevelPanel requires a UnitLevelRow prefab before it can create rows.", this);
                warnedAboutMissingRowPrefab = true;
            }
            return null;
        }

        Transform parent = rowContainer != null ? rowContainer : transform;
        existing = Instantiate(rowPrefab, parent);
        existing.name = definition.name + " Level Row";
        instantiatedRows[definition.type] = existing;
        return existing;
    }
}
