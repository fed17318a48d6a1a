/*
 * Draws each damage dealer's share as one segment of a stacked bar, with a legend row per dealer,
 * then animates it. Render keeps dealers with positive damage, sorts them by damage (largest
 * first) and hides every item built earlier. It hides the whole chart when fewer than two dealers
 * remain. Segments and rows are pooled by index and reused across renders, and each segment is
 * linked to its row. A coroutine then grows the bar, counts the damage figures up and fades in the
 * segment percentages; a new Render stops any animation still running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Inspector entry pairing a tower layer with its legend icon; GetDealerIcon takes the first entry
/// whose layer matches and whose icon is set.
/// </summary>
[Serializable]
public sealed class TowerDamageIcon
{
    public TowerLayerType layerType;
    public Sprite icon;
}

/// <summary>
/// Inspector entry pairing a spell type with its legend icon, matched the same way as tower
/// entries.
/// </summary>
[Serializable]
public sealed class SpellDamageIcon
{
    public SpellType spellType;
    public Sprite icon;
}

[DisallowMultipleComponent]
public sealed class DamageBreakdownChart : MonoBehaviour
{
    [Header("Assigned UI")]
    [SerializeField] private RectTransform barContainer;
    [SerializeField] private RectTransform legendContainer;
    [SerializeField] private DamageBreakdownSegment segmentPrefab;
    [SerializeField] private DamageBreakdownRow rowPrefab;

    [Header("Tower Icons")]
    [SerializeField] private List<TowerDamageIcon> towerIcons = new List<TowerDamageIcon>();

    [Header("Spell Icons")]
    [SerializeField] private List<SpellDamageIcon> spellIcons = new List<SpellDamageIcon>();
    /// <summary>
    /// Used only for beam dealers that matched neither a tower layer nor a spell type.
    /// </summary>
    [SerializeField] private Sprite beamIcon;

    [Header("Chart Size")]
    [Min(0f)]
    [SerializeField] private float twoDealerHeight = 500f;
    [Min(0f)]
    [SerializeField] private float fifteenDealerHeight = 950f;

    [Header("Colours")]
    [Range(0f, 1f)]
    [SerializeField] private float segmentSaturation = 0.5f;
    [Range(0f, 1f)]
    [SerializeField] private float segmentValue = 0.92f;

    [Header("Animation")]
    [Min(0f)]
    [SerializeField] private float animationDuration = 2f;
    [Min(0f)]
    [SerializeField] private float percentageFadeDuration = 0.4f;
    /// <summary>
    /// Gap between the chart's top and the bar's top once the grow animation ends.
    /// </summary>
    [SerializeField] private float endingTopInset = 20f;

    /// <summary>
    /// Filtered and sorted each Render; entry i always drives segments[i] and rows[i].
    /// </summary>
    private readonly List<DamageDealerResult> visibleResults = new List<DamageDealerResult>();
    private readonly List<DamageBreakdownSegment> segments = new List<DamageBreakdownSegment>();
    private readonly List<DamageBreakdownRow> rows = new List<DamageBreakdownRow>();
    private Coroutine animationCoroutine;
    /// <summary>
    /// Written by SetChartHeight and read by GetStartingTopInset; it stays 0 if the chart is not a
    /// RectTransform.
    /// </summary>
    private float currentChartHeight;

    public int VisibleDealerCount => visibleResults.Count;

    public void RefreshFromGameManager()
    {
        GameManager manager = GameManager.Instance;
        Render(manager != null ? manager.DamageBreakdown : null);
    }

    public void Render(IReadOnlyList<DamageDealerResult> results)
    {
        // A running animation would keep writing insets and damage values into pooled items that
        // are about to be rebound.
        if (animationCoroutine != null)
        {
            StopCoroutine(animationCoroutine);
            animationCoroutine = null;
        }

        visibleResults.Clear();
        if (results != null)
        {
            for (int i = 0; i < results.Count; i++)
            {
                DamageDealerResult result = results[i];
                // Dropping zero damage keeps each share positive and the percentage denominator
                // above zero.
                if (result.Dealer != null && result.Damage > 0L)
                    visibleResults.Add(result);
            }
        }

        visibleResults.Sort(CompareResults);
        SetExistingItemsInactive();

        // With a single dealer the bar would be one full segment, so the chart stays hidden until
        // there are two.
        bool hasEnoughData = visibleResults.Count >= 2;
        gameObject.SetActive(hasEnoughData);
        if (!hasEnoughData)
            return;

        SetChartHeight(visibleResults.Count);
        bool canRender = ValidateReferences();
        if (barContainer != null)
            barContainer.gameObject.SetActive(canRender);
        if (legendContainer != null)
            legendContainer.gameObject.SetActive(canRender);
        if (!canRender)
            return;

        // Collapse the bar before binding so the first frame shows the animation's start state.
        SetBarTopInset(GetStartingTopInset());
        GameManager manager = GameManager.Instance;
        // The sum is taken as a double so the division below is fractional; for damages 300 and
        // 100 it is 400.
        double percentageDenominator = 0d;
        for (int i = 0; i < visibleResults.Count; i++)
            percentageDenominator += visibleResults[i].Damage;

        float rightEdge = 0f;
        for (int i = 0; i < visibleResults.Count; i++)
        {
            DamageDealerResult result = visibleResults[i];
            Color segmentColor = GetDealerColor(result.Dealer, segmentSaturation, segmentValue);
            // Fraction of the total; 300 of 400 gives 0.75 and 100 of 400 gives 0.25.
            float segmentWidth = (float)(result.Damage / percentageDenominator);

            // The last segment is pinned to 1 so float rounding cannot leave a gap at the end of
            // the bar.
            float nextRightEdge = i == visibleResults.Count - 1
                ? 1f
                : Mathf.Clamp01(rightEdge + segmentWidth);

            DamageBreakdownSegment segment = GetOrCreateSegment(i);
            segment.gameObject.SetActive(true);
            segment.transform.SetSiblingIndex(i);
            // Edges are passed mirrored as 1 minus each edge: a first segment spanning 0 to 0.75
            // is bound with 0.25 and 1, and the next with 0 and 0.25.
            segment.Bind(1f - nextRightEdge, 1f - rightEdge, segmentColor);

            DamageBreakdownRow row = GetOrCreateRow(i);
            row.gameObject.SetActive(true);
            row.transform.SetSiblingIndex(i);
            // Linking both ways lets a segment and its legend row find each other.
            segment.Link(row);
            row.Link(segment);
            row.Bind(GetDealerIcon(result.Dealer, manager), result.Dealer.GetDisplayName(manager?.armyComposer),
                segmentColor);

            rightEdge = nextRightEdge;
        }

        animationCoroutine = StartCoroutine(AnimateBreakdown());
    }

    private IEnumerator AnimateBreakdown()
    {
        float startingTopInset = GetStartingTopInset();
        float elapsed = 0f;
        while (elapsed < animationDuration)
        {
            // Unscaled time keeps the animation running while Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            float rawProgress = animationDuration <= 0f ? 1f : Mathf.Clamp01(elapsed / animationDuration);
            // SmoothStep eases the start and end; the same eased value drives both the bar inset
            // and the damage count-up.
            float easedProgress = Mathf.SmoothStep(0f, 1f, rawProgress);

            SetBarTopInset(Mathf.Lerp(startingTopInset, endingTopInset, easedProgress));
            RefreshSegmentPercentageVisibility();
            SetDisplayedDamage(easedProgress);
            yield return null;
        }

        // Final values are set explicitly so they are reached even when animationDuration is 0 and
        // the loop never runs.
        SetBarTopInset(endingTopInset);
        RefreshSegmentPercentageVisibility();
        SetDisplayedDamage(1f);
        elapsed = 0f;
        while (elapsed < percentageFadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float fadeProgress = percentageFadeDuration <= 0f
                ? 1f
                : Mathf.Clamp01(elapsed / percentageFadeDuration);
            SetPercentageFade(Mathf.SmoothStep(0f, 1f, fadeProgress));
            yield return null;
        }
        SetPercentageFade(1f);
        animationCoroutine = null;
    }

    private void SetDisplayedDamage(float progress)
    {
        // Bounded by both lists so a shorter rows list cannot be indexed out of range.
        int shownRowCount = Mathf.Min(visibleResults.Count, rows.Count);
        for (int i = 0; i < shownRowCount; i++)
        {
            // Rounded per frame; damage 1234 at progress 0.5 shows 617.
            long displayedDamage = (long)Math.Round((double)visibleResults[i].Damage * progress);
            rows[i].SetDamage(displayedDamage);
        }
    }

    private void SetBarTopInset(float topInset)
    {
        Vector2 offsetMax = barContainer.offsetMax;
        // offsetMax.y is measured from the top anchor, so a positive inset becomes a negative
        // offset that lowers the bar's top edge.
        offsetMax.y = -topInset;
        barContainer.offsetMax = offsetMax;
    }

    private void SetChartHeight(int dealerCount)
    {
        RectTransform chartRect = transform as RectTransform;
        if (chartRect == null)
            return;

        // Maps the dealer count onto 2 to 15; 8 dealers gives (8 - 2) / 13 ≈ 0.46, so about 707
        // with the default heights.
        float normalizedDealerCount = Mathf.InverseLerp(2f, 15f, dealerCount);
        float targetHeight = Mathf.Lerp(twoDealerHeight, fifteenDealerHeight, normalizedDealerCount);
        currentChartHeight = targetHeight;
        chartRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);
    }

    private float GetStartingTopInset()
    {
        // Starts the bar 20 units tall; clamped to 0 for charts shorter than that.
        return Mathf.Max(0f, currentChartHeight - 20f);
    }

    private void RefreshSegmentPercentageVisibility()
    {
        for (int i = 0; i < segments.Count; i++)
        {
            if (segments[i].gameObject.activeSelf)
                segments[i].RefreshPercentageVisibility();
        }
    }

    private void SetPercentageFade(float progress)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            if (segments[i].gameObject.activeSelf)
                segments[i].SetPercentageFade(progress);
        }
    }

    private Sprite GetDealerIcon(DamageDealer dealer, GameManager manager)
    {
        // Lookup order is tower layer, then spell, then beam. A tower or spell with no matching
        // entry falls through to the dealer's own icon.
        if (dealer.TryGetTowerLayerType(out TowerLayerType layerType))
        {
            for (int i = 0; towerIcons != null && i < towerIcons.Count; i++)
            {
                TowerDamageIcon entry = towerIcons[i];
                if (entry != null && entry.layerType == layerType && entry.icon != null)
                    return entry.icon;
            }
        }
        else if (dealer.TryGetSpellType(out SpellType spellType))
        {
            for (int i = 0; spellIcons != null && i < spellIcons.Count; i++)
            {
                SpellDamageIcon entry = spellIcons[i];
                if (entry != null && entry.spellType == spellType && entry.icon != null)
                    return entry.icon;
            }
        }
        else if (dealer.IsBeam && beamIcon != null)
        {
            return beamIcon;
        }

        return dealer.GetIcon(manager?.armyComposer, manager?.tower);
    }

    /// <summary>
    /// Derives a fixed hue from Kind and TypeId, so a dealer gets the same colour on every render
    /// and wherever this static method is called. Null dealers are gray.
    /// </summary>
    public static Color GetDealerColor(DamageDealer dealer, float saturation = 0.5f, float value = 0.92f)
    {
        if (dealer == null)
            return Color.gray;

        // The +1 keeps kind 0 and type id 0 from zeroing their term. Unchecked arithmetic lets the
        // products wrap instead of throwing.
        int saltedKind = ((int)dealer.Kind + 1) * 73856093;
        uint mixedTypeId = unchecked((uint)(dealer.TypeId + 1) * 19349663u);
        uint hash = unchecked((uint)(saltedKind ^ mixedTypeId));
        // Modulo 1009 gives 1009 possible hues spread across 0 to 1.
        float hue = (hash % 1009u) / 1009f;
        return Color.HSVToRGB(hue, Mathf.Clamp01(saturation), Mathf.Clamp01(value));
    }

    private bool ValidateReferences()
    {
        if (barContainer != null && legendContainer != null && segmentPrefab != null && rowPrefab != null)
            return true;

        // Logged on every Render that reaches this check, as long as a reference is missing.
        Debug.LogError("DamageBreakdownChart needs a bar container, legend container, segment prefab, and row prefab.", this);
        return false;
    }

    private DamageBreakdownSegment GetOrCreateSegment(int index)
    {
        if (index < segments.Count)
            return segments[index];

        DamageBreakdownSegment segment = Instantiate(segmentPrefab, barContainer);
        segment.name = $"DamageSegment{index}";
        // A pooled item keeps its index for its whole life, so the captured index stays correct
        // when the item is rebound.
        int capturedIndex = index;
        // Hovering a segment or a row reports the same index, so both highlight the same way.
        segment.PointerHoverChanged += (_, highlighted) => SetHighlightedSegment(capturedIndex, highlighted);
        segments.Add(segment);
        return segment;
    }

    private DamageBreakdownRow GetOrCreateRow(int index)
    {
        if (index < rows.Count)
            return rows[index];

        DamageBreakdownRow row = Instantiate(rowPrefab, legendContainer);
        row.name = $"DamageDealerRow{index}";
        int capturedIndex = index;
        row.PointerHoverChanged += (_, highlighted) => SetHighlightedSegment(capturedIndex, highlighted);
        rows.Add(row);
        return row;
    }

    private void SetHighlightedSegment(int highlightedIndex, bool highlighted)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            DamageBreakdownSegment segment = segments[i];
            if (!segment.gameObject.activeSelf)
                continue;

            // While highlighting, every other active segment is dimmed; clearing the highlight
            // undims all of them.
            segment.SetDimmed(highlighted && i != highlightedIndex);
        }
    }

    private void SetExistingItemsInactive()
    {
        for (int i = 0; i < segments.Count; i++)
            segments[i].gameObject.SetActive(false);

        for (int i = 0; i < rows.Count; i++)
            rows[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// Sorts by damage descending, then by Kind and TypeId ascending, so ties always order the same
    /// way and keep their colours and positions.
    /// </summary>
    private static int CompareResults(DamageDealerResult left, DamageDealerResult right)
    {
        int damageComparison = right.Damage.CompareTo(left.Damage);
        if (damageComparison != 0)
            return damageComparison;

        int kindComparison = left.Dealer.Kind.CompareTo(right.Dealer.Kind);
        return kindComparison == 0 ? left.Dealer.TypeId.CompareTo(right.Dealer.TypeId) : kindComparison;
    }
}
