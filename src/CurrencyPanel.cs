/*
 * Lays out a vertical stack of currency rows and resizes the panel to fit. A row is shown if it is
 * initially visible or if the research data has discovered its currency. The layout is rebuilt
 * whenever research or the locale changes. Rows whose currency a hovered skill node costs are
 * highlighted. The research and locale subscriptions last from Start to OnDestroy, while the hover
 * subscriptions last only while the panel is enabled.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class CurrencyPanel : MonoBehaviour
{
    [SerializeField]
    private float topPadding = 12f;
    [SerializeField]
    private float spacing = 12f;
    [SerializeField]
    private float bottomPadding = 48f;
    [SerializeField]
    private CurrencyRow[] rows;

    private RectTransform panelRect;
    private ResearchData research;
    private SkillNode hoveredSkillNode;

    private void OnEnable()
    {
        SkillNodeIcon.SkillNodeHoverEntered += OnSkillNodeHoverEntered;
        SkillNodeIcon.SkillNodeHoverExited += OnSkillNodeHoverExited;
    }

    private void OnDisable()
    {
        SkillNodeIcon.SkillNodeHoverEntered -= OnSkillNodeHoverEntered;
        SkillNodeIcon.SkillNodeHoverExited -= OnSkillNodeHoverExited;
        // Clearing the hover removes every row highlight, since a null node requires no currency.
        hoveredSkillNode = null;
        ApplySkillHighlights();
    }

    private void Start()
    {
        panelRect = (RectTransform)transform;
        // Falls back to every CurrencyRow under the panel, inactive ones included, when none are
        // assigned.
        if (rows == null || rows.Length == 0)
        {
            rows = GetComponentsInChildren<CurrencyRow>(true);
        }

        research = GameManager.Instance.research;
        research.Changed += Refresh;
        LocalizationSettings.SelectedLocaleChanged += LocaleChanged;
        Refresh();
    }

    private void OnDestroy()
    {
        if (research != null)
        {
            research.Changed -= Refresh;
        }

        LocalizationSettings.SelectedLocaleChanged -= LocaleChanged;
    }

    private void LocaleChanged(Locale locale)
    {
        Refresh();
    }

    public void Refresh()
    {
        if (research == null)
        {
            return;
        }

        float currentOffset = topPadding;
        int visibleRows = 0;

        foreach (CurrencyRow row in rows)
        {
            bool visible = row.InitiallyVisible || research.HasDiscoveredCurrency(row.CurrencyType);
            row.gameObject.SetActive(visible);
            if (!visible)
            {
                continue;
            }

            row.Refresh(research);
            RectTransform rowRect = row.RectTransform;
            float rowHeight = rowRect.rect.height;
            Vector2 rowPosition = rowRect.anchoredPosition;
            // Rows stack from the top down. With topPadding 12, spacing 12 and two 40-unit rows,
            // the first row gets y −32 and the second −84, and the offset ends at 116.
            rowPosition.y = -(currentOffset + rowHeight * 0.5f);
            rowRect.anchoredPosition = rowPosition;
            currentOffset += rowHeight + spacing;
            visibleRows++;
        }

        // Removes the spacing after the last row: 116 − 12 = 104, so the panel height is 104 + 48
        // = 152. With no visible rows, the height is 12 + 48 = 60.
        if (visibleRows > 0)
        {
            currentOffset -= spacing;
        }

        panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, currentOffset + bottomPadding);
        ApplySkillHighlights();
    }

    private void OnSkillNodeHoverEntered(SkillNode skillNode)
    {
        hoveredSkillNode = skillNode;
        ApplySkillHighlights();
    }

    private void OnSkillNodeHoverExited(SkillNode skillNode)
    {
        // An exit for a node other than the current one is ignored, so a late exit does not clear
        // a newer hover.
        if (hoveredSkillNode != skillNode)
        {
            return;
        }

        hoveredSkillNode = null;
        ApplySkillHighlights();
    }

    private void ApplySkillHighlights()
    {
        if (rows == null)
        {
            return;
        }

        foreach (CurrencyRow row in rows)
        {
            if (row == null)
            {
                continue;
            }

            // Hidden rows are never highlighted.
            bool shouldHighlight = row.gameObject.activeInHierarchy && IsCurrencyRequired(hoveredSkillNode, row.CurrencyType);
            row.SetSkillHighlighted(shouldHighlight);
        }
    }

    private static bool IsCurrencyRequired(SkillNode skillNode, CurrencyType currencyType)
    {
        if (skillNode?.currencies == null)
        {
            return false;
        }

        for (int i = 0; i < skillNode.currencies.Count; i++)
        {
            SkillNodeCurrency nodeCurrency = skillNode.currencies[i];
            // Entries that cost nothing do not count as required.
            if (nodeCurrency == null || nodeCurrency.cost <= 0)
            {
                continue;
            }

            if (nodeCurrency.type == currencyType)
            {
                return true;
            }
        }

        return false;
    }
}
