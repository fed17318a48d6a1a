/*
 * Shows a defender's name, icon, level, XP progress and computed stats, and sizes its own
 * RectTransform to fit the stat list. Bind stores the definition, research, progression, upgrade
 * flag and biome, picks the prefab whose stats are computed, and then calls Refresh. Refresh
 * writes the UI, gets a DefenderStatSnapshot from DefenderStatCalculator, passes it to the
 * StatPanel, and may fill a nested panel of this same type for a derived unit. The parent binds
 * that nested panel through BindDerivedUnit, shows it or hides it, and passes Hide and Clear down
 * to it. Awake records the height outside the stat panel, which ResizePanel later builds on.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class UnitInfoPanel : MonoBehaviour
{
    [Header("Unit")]
    [SerializeField] private TextMeshProUGUI unitNameText;
    [SerializeField] private Image unitIcon;
    [SerializeField] private TextMeshProUGUI levelText;
    [SerializeField] private Slider levelProgressSlider;

    [Header("Stats")]
    [SerializeField] private StatPanel statPanel;
    /// <summary>
    /// Nested panel for a derived unit; every cascade skips it when it points back at this same
    /// panel, which prevents endless recursion.
    /// </summary>
    [SerializeField] private UnitInfoPanel subUnitInfoPanel;

    [Header("Layout")]
    [SerializeField] private RectTransform panelRect;
    [Tooltip("When enabled, preserves the panel height outside the StatPanel from the initial layout.")]
    [SerializeField] private bool calculateFixedHeightFromLayout = true;
    /// <summary>
    /// Used as is only when calculateFixedHeightFromLayout is off, or when panelRect or statPanel
    /// is missing.
    /// </summary>
    [SerializeField, Min(0f)] private float fixedHeightOutsideStats = 100f;

    [Header("Visibility")]
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private bool hideOnAwake = true;

    private DefenderDefinition definition;
    private ResearchData research;
    private DefenderProgressData progression;
    private bool upgradedKnight;
    private LevelBiome? biome;
    /// <summary>
    /// Prefab used for stat calculation; while it is null, Refresh clears the panel instead of
    /// drawing.
    /// </summary>
    private Defender statPrefab;
    private DefenderType displayedType;
    private string displayedName;
    private Sprite displayedIcon;
    /// <summary>
    /// Set once in Awake and added to the stat panel's required height on every resize.
    /// </summary>
    private float resolvedFixedHeightOutsideStats;

    public DefenderDefinition Definition => definition;

    private void Awake()
    {
        panelRect ??= transform as RectTransform;
        if (levelProgressSlider != null)
        {
            levelProgressSlider.minValue = 0f;
            levelProgressSlider.maxValue = 1f;
            levelProgressSlider.wholeNumbers = false;
        }

        resolvedFixedHeightOutsideStats = fixedHeightOutsideStats;
        // Example: a 300-high panel holding a 180-high stat panel keeps 120 as fixed height; a
        // taller stat panel clamps the result to 0.
        if (calculateFixedHeightFromLayout && panelRect != null && statPanel != null)
        {
            var statPanelRect = statPanel.RectTransform;
            resolvedFixedHeightOutsideStats = Mathf.Max(
                0f,
                panelRect.rect.height - (statPanelRect != null ? statPanelRect.rect.height : 0f));
        }

        canvasGroup ??= GetComponent<CanvasGroup>();
        // Runs after canvasGroup is resolved, so a panel with a CanvasGroup fades out and stays
        // active instead of being deactivated.
        if (hideOnAwake) Hide();
    }

    public void Bind(
        DefenderDefinition unitDefinition,
        ResearchData researchData,
        DefenderProgressData progressionData,
        bool isUpgradedKnight = false,
        LevelBiome? currentBiome = null)
    {
        definition = unitDefinition;
        research = researchData;
        progression = progressionData;
        // The caller's flag can only add the upgrade: an upgraded definition prefab makes this
        // true even when false is passed.
        upgradedKnight = isUpgradedKnight
                         || (unitDefinition != null && unitDefinition.prefab != null && unitDefinition.prefab.upgraded);
        biome = currentBiome;
        // A null definition or prefab leaves statPrefab null, so the Refresh below clears the
        // panel.
        statPrefab = ResolveStatPrefab(unitDefinition);
        displayedType = unitDefinition != null ? unitDefinition.type : DefenderType.Knight;
        displayedName = unitDefinition != null ? unitDefinition.GetLocalizedName() : string.Empty;
        displayedIcon = unitDefinition != null ? unitDefinition.icon : null;

        Refresh();
    }

    /// <summary>
    /// ShadowKnight and Paladin take their stats from the GoldenKnight definition's prefab. That
    /// definition comes from the GameManager's armyComposer or, with no GameManager instance, from
    /// a scene search that includes inactive objects; otherwise the unit's own prefab is used.
    /// </summary>
    private static Defender ResolveStatPrefab(DefenderDefinition unitDefinition)
    {
        if (unitDefinition == null || (unitDefinition.type != DefenderType.ShadowKnight && unitDefinition.type != DefenderType.Paladin))
        {
            return unitDefinition != null ? unitDefinition.prefab : null;
        }
        var composer = GameManager.Instance != null
                       ? GameManager.Instance.armyComposer
                       : FindAnyObjectByType<ArmyComposer>(FindObjectsInactive.Include);
        DefenderDefinition goldenKnightDefinition = composer != null
                                                    ? composer.GetDefinition(DefenderType.GoldenKnight)
                                                    : null;
        return goldenKnightDefinition != null && goldenKnightDefinition.prefab != null
               ? goldenKnightDefinition.prefab
               : unitDefinition.prefab;
    }

    public void Bind(Defender unit, DefenderDefinition unitDefinition, ResearchData researchData, DefenderProgressData progressionData, LevelBiome? currentBiome = null)
    {
        // The upgrade flag comes from the live unit instance rather than the caller.
        Bind(unitDefinition, researchData, progressionData, unit != null && unit.upgraded, currentBiome);
    }

    public void Refresh()
    {
        if (statPrefab == null)
        {
            Clear();
            return;
        }

        if (unitNameText != null) unitNameText.text = displayedName;

        if (unitIcon != null)
        {
            unitIcon.sprite = displayedIcon;
            // The icon is hidden when there is no sprite, so no empty Image shows.
            unitIcon.enabled = unitIcon.sprite != null;
        }

        // The level is read first because the progress bar needs it to find the XP thresholds.
        int level = GetLevel();
        if (levelText != null) levelText.text = LocalizationHelper.GetLocalizedStringWithNumber("game.lvlWithNumber", level);
        RefreshLevelProgress(level);

        DefenderStatSnapshot snapshot = DefenderStatCalculator.Calculate(
            statPrefab,
            displayedType,
            research,
            progression,
            upgradedKnight: upgradedKnight,
            biome: biome);

        statPanel?.Refresh(displayedType, snapshot, definition);
        RefreshSubUnitInfoPanel();
        // Resizing comes last, after the stat panel and sub-panel have been refreshed.
        ResizePanel();
    }

    public void Show()
    {
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }

        // Sets alpha to 1 only; the object is activated first because Hide may have deactivated
        // it.
        SetCanvasVisibility(true);
    }

    public void Hide()
    {
        if (subUnitInfoPanel != null && subUnitInfoPanel != this)
        {
            subUnitInfoPanel.Hide();
        }

        // With a CanvasGroup the object stays active and only becomes transparent; without one it
        // is deactivated.
        if (canvasGroup != null)
        {
            SetCanvasVisibility(false);
            return;
        }

        gameObject.SetActive(false);
    }

    public void Clear()
    {
        // Research, progression, biome, type and upgrade flag are kept, but a null statPrefab
        // makes any later Refresh clear again until Bind is called.
        definition = null;
        statPrefab = null;
        displayedName = string.Empty;
        displayedIcon = null;

        if (unitNameText != null) unitNameText.text = string.Empty;
        if (unitIcon != null)
        {
            unitIcon.sprite = null;
            unitIcon.enabled = false;
        }
        if (levelText != null) levelText.text = string.Empty;
        if (levelProgressSlider != null) levelProgressSlider.SetValueWithoutNotify(0f);

        statPanel?.Clear();
        if (subUnitInfoPanel != null && subUnitInfoPanel != this)
        {
            subUnitInfoPanel.Clear();
            subUnitInfoPanel.Hide();
        }
        ResizePanel();
    }

    private int GetLevel()
    {
        // Returns 1 with no progression data or no entry, and clamps a stored negative level to 0;
        // the displayed type is first mapped to the type its progression is kept under.
        if (progression == null) return 1;

        DefenderType progressionType = DefenderProgressionApplicator.GetProgressionType(displayedType);
        DefenderProgressEntry entry = progression.Get(progressionType);
        return entry != null ? Mathf.Max(0, entry.level) : 1;
    }

    private void RefreshLevelProgress(int level)
    {
        if (levelProgressSlider == null) return;

        DefenderType progressionType = DefenderProgressionApplicator.GetProgressionType(displayedType);
        DefenderProgressEntry entry = progression?.Get(progressionType);
        // Example: level start 100 XP, next level 250, xp 175 gives span 150 and progress
        // (175-100)/150 = 0.5; XP below the start clamps to 0.
        long xp = System.Math.Max(0L, entry != null ? entry.xp : 0L);
        long levelStartXp = definition != null
                            ? definition.GetTotalXpRequiredForLevel(level)
                            : DefenderDefinition.GetDefaultTotalXpRequiredForLevel(level);
        long nextLevelStartXp = definition != null
                                ? definition.GetTotalXpRequiredForLevel(level + 1)
                                : DefenderDefinition.GetDefaultTotalXpRequiredForLevel(level + 1);
        // A span of at least 1 avoids dividing by zero when both thresholds are equal; a next
        // threshold of long.MaxValue shows a full bar.
        double span = System.Math.Max(1d, (double)nextLevelStartXp - levelStartXp);
        float progress = nextLevelStartXp == long.MaxValue
                         ? 1f
                         : (float)System.Math.Clamp((xp - levelStartXp) / span, 0d, 1d);
        levelProgressSlider.SetValueWithoutNotify(progress);
    }

    private void RefreshSubUnitInfoPanel()
    {
        if (subUnitInfoPanel == null || subUnitInfoPanel == this)
        {
            return;
        }

        // With no derived unit, the nested panel is emptied and hidden so it does not show stale
        // stats.
        if (!TryGetSubUnit(out Defender subUnitPrefab, out DefenderType subUnitType))
        {
            subUnitInfoPanel.Clear();
            subUnitInfoPanel.Hide();
            return;
        }

        // The nested panel shares the parent's icon, research, progression and biome, and is
        // treated as upgraded only for the GoldenKnight.
        subUnitInfoPanel.BindDerivedUnit(
            subUnitPrefab,
            subUnitType,
            displayedIcon,
            research,
            progression,
            subUnitType == DefenderType.GoldenKnight,
            biome);
        subUnitInfoPanel.Show();
    }

    private bool TryGetSubUnit(out Defender subUnitPrefab, out DefenderType subUnitType)
    {
        // A Knight with GoldenKnight research above 0 reuses its own stat prefab, shown as a
        // GoldenKnight.
        if (displayedType == DefenderType.Knight
            && research != null
            && research.GetLevel(Research.GoldenKnight) > 0)
        {
            subUnitPrefab = statPrefab;
            subUnitType = DefenderType.GoldenKnight;
            return true;
        }

        // statPrefab is non-null here because Refresh returns early otherwise; the first summon
        // entry whose prefab is a Defender becomes the Necrospawn.
        if (displayedType == DefenderType.Necromancer
            && statPrefab.TryGetComponent(out SummonUnitsAttack summonUnitsAttack))
        {
            for (int i = 0; i < summonUnitsAttack.summons.Count; i++)
            {
                if (summonUnitsAttack.summons[i]?.prefab is Defender summonPrefab)
                {
                    subUnitPrefab = summonPrefab;
                    subUnitType = DefenderType.Necrospawn;
                    return true;
                }
            }
        }

        subUnitPrefab = null;
        // Placeholder type; it is unused when false is returned.
        subUnitType = DefenderType.Knight;
        return false;
    }

    private void BindDerivedUnit(
        Defender unitPrefab,
        DefenderType unitType,
        Sprite unitSprite,
        ResearchData researchData,
        DefenderProgressData progressionData,
        bool isUpgradedKnight,
        LevelBiome? currentBiome)
    {
        // With no definition, XP thresholds fall back to the defaults and the stat panel receives
        // a null definition; the name comes from unit-type localization.
        definition = null;
        statPrefab = unitPrefab;
        displayedType = unitType;
        displayedName = LocalizationHelper.GetLocalizedUnitName(unitType);
        displayedIcon = unitSprite;
        research = researchData;
        progression = progressionData;
        upgradedKnight = isUpgradedKnight;
        biome = currentBiome;

        Refresh();
    }

    private void SetCanvasVisibility(bool visible)
    {
        if (canvasGroup == null) return;
        canvasGroup.alpha = visible ? 1f : 0f;
        // Both stay false in either state, so the panel never takes input or blocks clicks, even
        // when visible.
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
    }

    private void ResizePanel()
    {
        if (panelRect == null) return;

        float statPanelHeight = statPanel != null ? statPanel.RequiredHeight : 0f;
        // Example: 120 fixed height plus a stat panel requiring 200 sets the panel to 320 high
        // along its current anchors.
        panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, resolvedFixedHeightOutsideStats + statPanelHeight);
    }
}
