/*
 * Shows the currency costs of a skill node as stacked rows, at most three, placed downward from
 * topPadding. Rows are created from the prefab only when needed, then kept and reused. ShowCosts
 * refreshes and places the rows, hides any extra ones and returns a popup height. Hide turns off
 * every row and the panel.
 */
using System.Collections.Generic;
using UnityEngine;

public class SkillTreeCurrencyPanel : MonoBehaviour
{
    private const int MaxVisibleRows = 3;

    [SerializeField] private SkillTreeCurrencyRow rowPrefab;
    [SerializeField] private float spacing = 8f;
    [SerializeField] private float topPadding;
    [SerializeField] private float popupHeightPerRow = 50f;

    private readonly List<SkillTreeCurrencyRow> rows = new List<SkillTreeCurrencyRow>();

    public float ShowCosts(SkillNode node, ResearchData research, bool freeSkills, Color unaffordableColor)
    {
        gameObject.SetActive(true);

        float y = topPadding;
        int costCount = Mathf.Min(node.currencies.Count, MaxVisibleRows);
        for (int i = 0; i < costCount; i++)
        {
            SkillTreeCurrencyRow row = GetOrCreateRow(i);
            // Without a prefab the count is cut to the rows built so far, so the rest are hidden
            // and the returned height matches.
            if (row == null)
            {
                costCount = i;
                break;
            }

            SkillNodeCurrency cost = node.currencies[i];
            row.gameObject.SetActive(true);
            row.Refresh(cost.type, research, node.GetNextCost(cost, research), freeSkills, unaffordableColor);

            RectTransform rowRect = row.RectTransform;
            float height = rowRect.rect.height;
            Vector2 anchoredPosition = rowRect.anchoredPosition;
            // This places each row's centre half its height below the running offset. With
            // topPadding 0, height 40 and spacing 8, the centres land at -20, -68 and -116.
            anchoredPosition.y = -(y + height * 0.5f);
            rowRect.anchoredPosition = anchoredPosition;

            y += height + spacing;
        }

        for (int i = costCount; i < rows.Count; i++)
        {
            rows[i].gameObject.SetActive(false);
        }

        if (costCount > 0)
        {
            y -= spacing;
        }

        gameObject.SetActive(costCount > 0);
        // The returned height counts rows times popupHeightPerRow and ignores measured heights:
        // two costs give 100 at the default.
        return costCount * popupHeightPerRow;
    }

    public void Hide()
    {
        foreach (SkillTreeCurrencyRow row in rows)
        {
            row.gameObject.SetActive(false);
        }

        gameObject.SetActive(false);
    }

    private SkillTreeCurrencyRow GetOrCreateRow(int index)
    {
        // The list grows until the index exists; rows are never destroyed, only deactivated.
        while (rows.Count <= index)
        {
            if (rowPrefab == null)
            {
                Debug.LogError("SkillTreeCurrencyPanel needs a row prefab.", this);
                return null;
            }

            SkillTreeCurrencyRow row = Instantiate(rowPrefab, transform);
            row.name = string.Format("CurrencyRow{0}", rows.Count + 1);
            rows.Add(row);
        }

        return rows[index];
    }
    
}
