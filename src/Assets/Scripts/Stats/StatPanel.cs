/*
 * Lays out a vertical list of stat rows for one defender type and sizes the panel to fit. Rows are
 * created once per stat from a prefab and cached. Each Refresh hides them all, then re-activates,
 * orders and positions the ones the type displays from top to bottom using a running offset. The
 * resulting height is stored in RequiredHeight and applied to both the panel and the row
 * container.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class StatPanel : MonoBehaviour
{
    [Header("Content")]
    [SerializeField] private StatRow statRowPrefab;
    [SerializeField] private RectTransform rowContainer;

    [Header("Layout")]
    [SerializeField] private RectTransform panelRect;
    [SerializeField] private float topPadding = 12f;
    [SerializeField] private float spacing = 8f;
    [SerializeField] private float bottomPadding = 12f;

    private readonly Dictionary<DefenderStat, StatRow> rows = new Dictionary<DefenderStat, StatRow>();
    private readonly List<StatRow> visibleRows = new List<StatRow>();

    public IReadOnlyList<StatRow> VisibleRows => visibleRows;
    public RectTransform RectTransform
    {
        get
        {
            EnsureLayoutReferences();
            return panelRect;
        }
    }
    public float RequiredHeight { get; private set; }

    private void Awake()
    {
        EnsureLayoutReferences();
    }

    public void Refresh(DefenderType defenderType, DefenderStatSnapshot stats, DefenderDefinition definition = null)
    {
        HideRows();

        if (stats == null)
        {
            // Without stats the panel collapses to just its top and bottom padding.
            ResizePanel(topPadding + bottomPadding);
            return;
        }

        IReadOnlyList<DefenderStat> displayedStats = DefenderStatDisplayHelper.GetDisplayedStats(defenderType);
        float y = topPadding;

        for (int i = 0; i < displayedStats.Count; i++)
        {
            DefenderStat stat = displayedStats[i];
            AddRow(stat, stats.GetValue(stat), ref y);
        }

        // A base cost row is added only when a definition is given and the type is one the
        // ArmyComposer lets players select.
        if (definition != null && ArmyComposer.IsSelectable(defenderType))
            AddRow(DefenderStat.BaseCost, definition.GetStartingTroopCost(), ref y);

        // Each row adds trailing spacing, so the last one is removed. With 12 top and bottom
        // padding, 8 spacing and two 30-high rows: 12+30+8+30+8 = 88, minus 8 is 80, plus 12 gives
        // 92.
        if (visibleRows.Count > 0)
            y -= spacing;

        ResizePanel(y + bottomPadding);
    }

    public void Clear()
    {
        HideRows();
        ResizePanel(topPadding + bottomPadding);
    }

    private void HideRows()
    {
        visibleRows.Clear();

        foreach (StatRow row in rows.Values)
        {
            if (row != null)
                row.gameObject.SetActive(false);
        }
    }

    private StatRow GetOrCreateRow(DefenderStat stat)
    {
        if (rows.TryGetValue(stat, out StatRow row) && row != null)
            return row;

        if (statRowPrefab == null)
        {
            Debug.LogError("StatPanel needs a stat row prefab.", this);
            return null;
        }

        Transform parent = rowContainer != null ? rowContainer : transform;
        row = Instantiate(statRowPrefab, parent);
        row.name = $"{stat}StatRow";
        rows[stat] = row;

        return row;
    }

    private void AddRow(DefenderStat stat, float value, ref float y)
    {
        StatRow row = GetOrCreateRow(stat);

        if (row == null)
            return;

        row.gameObject.SetActive(true);
        // Setting the sibling index to the visible count keeps the hierarchy order of reused rows
        // matching their display order.
        row.transform.SetSiblingIndex(visibleRows.Count);
        row.Bind(stat, value);

        RectTransform rowRect = row.RectTransform;
        float rowHeight = rowRect.rect.height;
        Vector2 rowPosition = rowRect.anchoredPosition;
        // The row's vertical midpoint is placed half its height below the running offset, measured
        // downward from the top, so a 30-high row at y = 12 lands at -27.
        rowPosition.y = -(y + rowHeight * 0.5f);
        rowRect.anchoredPosition = rowPosition;

        y += rowHeight + spacing;
        visibleRows.Add(row);
    }

    private void ResizePanel(float height)
    {
        EnsureLayoutReferences();
        RequiredHeight = Mathf.Max(0f, height);
        panelRect?.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, RequiredHeight);

        if (rowContainer != null && rowContainer != panelRect)
            rowContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, RequiredHeight);
    }

    private void EnsureLayoutReferences()
    {
        if (panelRect == null)
            panelRect = transform as RectTransform;

        if (rowContainer == null)
            rowContainer = panelRect;
    }
}
