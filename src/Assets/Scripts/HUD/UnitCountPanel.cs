/*
 * Lists how many defenders of each selected loadout type are alive, with one row per distinct
 * type. Every refreshInterval seconds it reads the selected types from the ArmyComposer. When
 * there are more types than rows, it grows the row list by cloning the first configured row. It
 * then shows exactly as many rows as types and fills each one with an icon and a count from
 * DefenderManager. Knight rows also count golden knights, and if either manager is missing, all
 * rows are hidden.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UnitCountPanel : MonoBehaviour
{
    [System.Serializable]
    private class UnitCountRow
    {
        public Image icon;
        public TextMeshProUGUI countText;

        /// <summary>
        /// A row's root is the parent of its icon, or the parent of its count text when no icon is
        /// set; this is the object that gets shown, hidden and cloned.
        /// </summary>
        public GameObject Root
        {
            get
            {
                if (icon != null)
                    return icon.transform.parent.gameObject;

                if (countText != null)
                    return countText.transform.parent.gameObject;

                return null;
            }
        }

        public void SetActive(bool active)
        {
            GameObject root = Root;

            if (root != null)
                root.SetActive(active);
        }
    }

    [SerializeField] private UnitCountRow knightRow = new UnitCountRow();
    [SerializeField] private UnitCountRow archerRow = new UnitCountRow();
    [SerializeField] private UnitCountRow mageRow = new UnitCountRow();
    [SerializeField] private Sprite goldenKnightSprite;
    [SerializeField] private Color unlockedIconColor = Color.white;
    [SerializeField] private float refreshInterval = 0.1f;
    private float refreshTimer;
    private readonly List<UnitCountRow> rows = new List<UnitCountRow>();
    private readonly List<DefenderType> displayedTypes = new List<DefenderType>();
    private readonly HashSet<DefenderType> displayedTypeSet = new HashSet<DefenderType>();

    private void Awake()
    {
        AddRow(knightRow);
        AddRow(archerRow);
        AddRow(mageRow);
        Refresh();
    }

    private void Update()
    {
        // Time.deltaTime is scaled, so while the time scale is zero the timer stops and the counts
        // are not refreshed.
        refreshTimer -= Time.deltaTime;

        if (refreshTimer > 0f)
            return;

        refreshTimer = refreshInterval;
        Refresh();
    }

    private void AddRow(UnitCountRow row)
    {
        // Rows without a resolvable root are left out, so they are never shown or used as a clone
        // template.
        if (row == null || row.Root == null)
            return;

        rows.Add(row);
    }

    private void Refresh()
    {
        DefenderManager manager = DefenderManager.Instance;
        GameManager gameManager = GameManager.Instance;
        ArmyComposer composer = gameManager != null ? gameManager.armyComposer : null;

        if (manager == null || composer == null)
        {
            SetVisibleRowCount(0);
            return;
        }

        BuildDisplayedTypes(composer);
        EnsureRowCapacity(displayedTypes.Count);
        SetVisibleRowCount(displayedTypes.Count);

        for (int rowIndex = 0; rowIndex < displayedTypes.Count && rowIndex < rows.Count; rowIndex++)
            RefreshRow(rows[rowIndex], displayedTypes[rowIndex], manager, composer);
    }

    private void BuildDisplayedTypes(ArmyComposer composer)
    {
        displayedTypes.Clear();
        displayedTypeSet.Clear();

        for (int loadoutSlot = 0; loadoutSlot < composer.SlotCount; loadoutSlot++)
        {
            // The set filters repeats, so two loadout slots holding the same type produce one row,
            // placed in the order of the first slot that holds it.
            if (composer.TryGetSelectedType(loadoutSlot, out DefenderType type) &&
                displayedTypeSet.Add(type))
            {
                displayedTypes.Add(type);
            }
        }
    }

    private void EnsureRowCapacity(int requiredCount)
    {
        // With no usable row there is nothing to clone, and Refresh then fills only as many rows
        // as already exist.
        if (rows.Count == 0)
            return;

        UnitCountRow templateRow = rows[0];

        while (rows.Count < requiredCount)
        {
            UnitCountRow clonedRow = CloneRow(templateRow);

            if (clonedRow == null)
                break;

            rows.Add(clonedRow);
        }
    }

    private static UnitCountRow CloneRow(UnitCountRow template)
    {
        GameObject templateRoot = template.Root;

        if (templateRoot == null)
            return null;

        // The clone goes under the same parent as the template and stays hidden until
        // SetVisibleRowCount shows it.
        GameObject cloneRoot = Instantiate(templateRoot, templateRoot.transform.parent);
        cloneRoot.name = "UnitCountRow";

        UnitCountRow clone = new UnitCountRow
        {
            icon = FindClonedComponent(templateRoot.transform, template.icon, cloneRoot.transform),
            countText = FindClonedComponent(templateRoot.transform, template.countText, cloneRoot.transform)
        };

        clone.SetActive(false);
        return clone;
    }

    private static T FindClonedComponent<T>(
        Transform sourceRoot,
        T source,
        Transform cloneRoot)
        where T : Component
    {
        if (source == null)
            return null;

        // Because the clone has the same hierarchy as the template, the component is found by its
        // name path from the template root; an empty path returns the clone root itself.
        string relativePath = GetRelativePath(sourceRoot, source.transform);
        Transform clonedTransform = string.IsNullOrEmpty(relativePath)
            ? cloneRoot
            : cloneRoot.Find(relativePath);

        return clonedTransform != null ? clonedTransform.GetComponent<T>() : null;
    }

    private static string GetRelativePath(Transform root, Transform child)
    {
        List<string> nameParts = new List<string>();
        Transform currentTransform = child;

        while (currentTransform != null && currentTransform != root)
        {
            nameParts.Add(currentTransform.name);
            currentTransform = currentTransform.parent;
        }

        // If the walk ended at null, child is not under root and no path is returned.
        if (currentTransform != root)
            return string.Empty;

        nameParts.Reverse();
        return string.Join("/", nameParts);
    }

    private void SetVisibleRowCount(int visibleCount)
    {
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            rows[rowIndex].SetActive(rowIndex < visibleCount);
    }

    private void RefreshRow(
        UnitCountRow row,
        DefenderType type,
        DefenderManager manager,
        ArmyComposer composer)
    {
        int count = manager.GetAliveCount(type);
        Sprite icon = composer.GetDefinition(type)?.icon;

        // Golden knights are folded into the knight row. With 2 knights and 3 golden knights the
        // row shows 5, and since 3 > 2 it uses the golden icon if one is set.
        if (type == DefenderType.Knight)
        {
            int goldenKnightCount = manager.GetAliveCount(DefenderType.GoldenKnight);

            if (goldenKnightCount > count && goldenKnightSprite != null)
                icon = goldenKnightSprite;

            count += goldenKnightCount;
        }

        if (row.icon != null)
        {
            row.icon.color = unlockedIconColor;
            row.icon.sprite = icon;
        }

        if (row.countText != null)
            row.countText.text = count.ToString();
    }
}
