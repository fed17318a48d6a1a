/*
 * Lists one row for each defender the research data reports as discovered, stacks the rows
 * vertically, and sizes the panel to fit them. Start waits for GameManager and an ArmyComposer,
 * then hooks research changes and locale changes, both of which rebuild through Refresh. Rows are
 * created once per DefenderType and reused, and are hidden while not discovered. Hovering a row
 * binds and shows the info panel, and clicking one centres the skill-tree camera on the node for
 * that defender's unlock research. Hovering a skill node highlights rows it affects or takes skill
 * points from, and previews the change when the node can be upgraded.
 */
using TMPro;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class UnitSPPanel : MonoBehaviour
{
    [Header("Content")]
    [SerializeField] private UnitSPRow rowPrefab;
    [SerializeField] private RectTransform rowContainer;
    [SerializeField] private UnitInfoPanel unitInfoPanel;

    [Header("Layout")]
    [SerializeField] private RectTransform panelRect;
    [SerializeField] private float topPadding = 12f;
    [SerializeField] private float spacing = 12f;
    [SerializeField] private float bottomPadding = 48f;

    /// <summary>
    /// One row per DefenderType, kept for the panel's lifetime; Refresh only toggles these rows.
    /// </summary>
    private readonly Dictionary<DefenderType, UnitSPRow> instantiatedRows = new();
    private ResearchData research;
    private DefenderProgressData progression;
    private ArmyComposer armyComposer;
    private UnitSPRow hoveredRow;
    private SkillNode hoveredSkillNode;

    /// <summary>
    /// Without explicit references the panel sizes itself, and rows are parented directly under it.
    /// </summary>
    private void Awake()
    {
        if (panelRect == null)
            panelRect = transform as RectTransform;

        if (rowContainer == null)
            rowContainer = panelRect;
    }

    /// <summary>
    /// The skill-node hover events are static, so they are subscribed only while enabled and
    /// removed in OnDisable.
    /// </summary>
    private void OnEnable()
    {
        SkillNodeIcon.SkillNodeHoverEntered += OnSkillNodeHoverEntered;
        SkillNodeIcon.SkillNodeHoverExited += OnSkillNodeHoverExited;
    }

    private System.Collections.IEnumerator Start()
    {
        // Polls once per frame until GameManager exists.
        while (GameManager.Instance == null)
            yield return null;

        research = GameManager.Instance.research;
        progression = GameManager.Instance.defenderProgress;
        // Keeps trying GameManager, then a scene search that includes inactive objects. The
        // subscriptions and the first Refresh wait until an ArmyComposer is found.
        while (armyComposer == null) {
            armyComposer = GameManager.Instance.armyComposer;
            if (armyComposer == null)
                armyComposer = FindAnyObjectByType<ArmyComposer>(FindObjectsInactive.Include);

            if (armyComposer == null)
                yield return null;
        }

        if (research != null)
            research.Changed += Refresh;

        LocalizationSettings.SelectedLocaleChanged += LocaleChanged;
        Refresh();
    }

    private void OnDestroy()
    {
        if (research != null)
            research.Changed -= Refresh;

        LocalizationSettings.SelectedLocaleChanged -= LocaleChanged;

        foreach (UnitSPRow row in instantiatedRows.Values)
            UnsubscribeFromRow(row);
    }

    private void OnDisable()
    {
        SkillNodeIcon.SkillNodeHoverEntered -= OnSkillNodeHoverEntered;
        SkillNodeIcon.SkillNodeHoverExited -= OnSkillNodeHoverExited;
        // Clearing the hovered node and reapplying leaves no row highlighted while the panel is
        // off.
        hoveredSkillNode = null;
        ApplyResearchHighlights();

        hoveredRow = null;
        unitInfoPanel?.Hide();
    }

    private void LocaleChanged(UnityEngine.Localization.Locale locale)
    {
        Refresh();
    }

    public void Refresh()
    {
        // Every row is hidden first; the loop below re-enables only discovered defenders, in
        // definition order.
        foreach (UnitSPRow row in instantiatedRows.Values)
        {
            if (row != null)
                row.gameObject.SetActive(false);
        }

        // Without data the panel collapses to its padding alone.
        if (research == null || armyComposer == null)
        {
            hoveredRow = null;
            unitInfoPanel?.Hide();
            ResizePanel(topPadding + bottomPadding);
            return;
        }

        float currentY = topPadding;
        int visibleRowCount = 0;

        IReadOnlyList<DefenderDefinition> definitions = armyComposer.DefenderDefinitions;
        for (int i = 0; i < definitions.Count; i++)
        {
            DefenderDefinition definition = definitions[i];
            if (definition == null || !research.HasDiscoveredDefender(definition.type))
                continue;

            UnitSPRow row = GetOrCreateRow(definition);
            if (row == null)
                continue;

            row.gameObject.SetActive(true);
            row.Bind(definition, research);

            RectTransform rowRect = row.RectTransform;
            float rowHeight = rowRect.rect.height;

            Vector2 anchoredPosition = rowRect.anchoredPosition;
            // Anchored y is minus the distance from the top to the row's middle. With top padding
            // 12, 40-high rows and spacing 12, the first row gets -32 and the second -84.
            anchoredPosition.y = -(currentY + rowHeight * 0.5f);
            rowRect.anchoredPosition = anchoredPosition;

            currentY += rowHeight + spacing;
            visibleRowCount++;
        }

        // Drops the trailing gap. Two such rows end at 116 - 12 = 104, which gives a panel height
        // of 104 + 48 = 152.
        if (visibleRowCount > 0)
            currentY -= spacing;

        ResizePanel(currentY + bottomPadding);

        // A hovered row that is still shown is rebound with fresh data; one that was hidden by
        // this refresh closes the info panel.
        if (hoveredRow != null && hoveredRow.gameObject.activeInHierarchy)
            unitInfoPanel?.Bind(hoveredRow.Definition, research, progression);
        else if (hoveredRow != null) {
            hoveredRow = null;
            unitInfoPanel?.Hide();
        }

        ApplyResearchHighlights();
    }

    private UnitSPRow GetOrCreateRow(DefenderDefinition definition)
    {
        // Rows that Unity has destroyed compare equal to null and are replaced.
        if (instantiatedRows.TryGetValue(definition.type, out UnitSPRow existingRow) && existingRow != null)
            return existingRow;

        if (rowPrefab == null || rowContainer == null)
        {
            Debug.LogWarning("UnitSPPanel requires a row prefab and row container.", this);
            return null;
        }

        UnitSPRow row = Instantiate(rowPrefab, rowContainer);
        row.name = $"{definition.type}SPRow";
        // Handlers are attached once, when the row is created, and removed in OnDestroy.
        row.HoverEntered += RowHoverEntered;
        row.HoverExited += RowHoverExited;
        row.Clicked += RowClicked;
        instantiatedRows[definition.type] = row;
        return row;
    }

    /// <summary>
    /// Centres on the first node whose research equals the defender's unlock research. With no tree
    /// or no match it does nothing.
    /// </summary>
    private static void RowClicked(UnitSPRow row) {
        if (row == null || DynamicSkillTree.Instance == null || !ArmyComposer.TryGetUnlockResearch(row.DefenderType, out Research unlockResearch))
            return;

        IReadOnlyList<SkillNode> nodes = DynamicSkillTree.Instance.allNodes;
        for (int i = 0; i < nodes.Count; i++) {
            SkillNode node = nodes[i];
            if (node?.nodeObject == null || !SkillNode.TryGetResearch(node.nodeName, out Research research) || research != unlockResearch)
                continue;

            SkillTreeCamera.TryCenterOn(node.nodeObject.transform.position);
            return;
        }
    }

    private void RowHoverEntered(UnitSPRow row)
    {
        if (row == null || row.Definition == null || unitInfoPanel == null)
            return;

        hoveredRow = row;
        unitInfoPanel.Bind(row.Definition, research, progression);
        unitInfoPanel.Show();
    }

    private void RowHoverExited(UnitSPRow row)
    {
        // Ignores exits from other rows, for example an exit that arrives after a different row's
        // enter.
        if (row != hoveredRow)
            return;

        hoveredRow = null;
        unitInfoPanel?.Hide();
    }

    private void UnsubscribeFromRow(UnitSPRow row)
    {
        if (row == null)
            return;

        row.HoverEntered -= RowHoverEntered;
        row.HoverExited -= RowHoverExited;
        row.Clicked -= RowClicked;
    }

    private void OnSkillNodeHoverEntered(SkillNode skillNode)
    {
        hoveredSkillNode = skillNode;
        ApplyResearchHighlights();
    }

    private void OnSkillNodeHoverExited(SkillNode skillNode)
    {
        // A late exit from a previously hovered node does not clear the current one.
        if (hoveredSkillNode != skillNode)
            return;

        hoveredSkillNode = null;
        ApplyResearchHighlights();
    }

    private void ApplyResearchHighlights() {
        Research hoveredResearch = Research.Tower;
        bool hasHoveredResearch = hoveredSkillNode != null
            && SkillNode.TryGetResearch(hoveredSkillNode.nodeName, out hoveredResearch);
        // A change preview requires a node that is unlocked, visible, active in the hierarchy, and
        // upgradable.
        bool canApplyToRows = hasHoveredResearch
            && research != null
            && hoveredSkillNode.isUnlocked
            && hoveredSkillNode.isVisible
            && !hoveredSkillNode.isVisibleHidden
            && hoveredSkillNode.nodeObject != null
            && hoveredSkillNode.nodeObject.gameObject.activeInHierarchy
            && research.CanUpgrade(hoveredSkillNode);
        IReadOnlyList<DefenderType> affectedDefenderTypes = hasHoveredResearch
            ? DefenderResearchApplicator.GetAffectedDefenderTypes(hoveredResearch)
            : null;

        foreach (KeyValuePair<DefenderType, UnitSPRow> pair in instantiatedRows) {
            UnitSPRow row = pair.Value;
            if (row == null)
                continue;

            bool highlighted = false;
            if (affectedDefenderTypes != null) {
                for (int i = 0; i < affectedDefenderTypes.Count; i++) {
                    if (affectedDefenderTypes[i] == pair.Key) {
                        highlighted = true;
                        break;
                    }
                }
            }

            // Rows not affected by the research still light up if the node spends that defender's
            // skill points.
            if (!highlighted && hoveredSkillNode != null)
                highlighted = RequiresSkillPointsFrom(hoveredSkillNode, pair.Key);

            bool shouldHighlight = highlighted && row.gameObject.activeInHierarchy;
            row.SetResearchHighlighted(shouldHighlight);
            // Previews are shown only for rows the research affects; rows lit only by a
            // skill-point cost hide theirs.
            if (canApplyToRows && shouldHighlight && affectedDefenderTypes != null && ContainsDefenderType(affectedDefenderTypes, pair.Key))
                row.ShowResearchChange(hoveredResearch, research, progression);
            else
                row.HideResearchChange();
        }
    }

    private static bool ContainsDefenderType(IReadOnlyList<DefenderType> defenderTypes, DefenderType defenderType) {
        for (int i = 0; i < defenderTypes.Count; i++) {
            if (defenderTypes[i] == defenderType)
                return true;
        }

        return false;
    }

    /// <summary>
    /// True when any currency with a positive cost maps to a skill-point type that belongs to this
    /// defender.
    /// </summary>
    private static bool RequiresSkillPointsFrom(SkillNode skillNode, DefenderType defenderType) {
        if (skillNode?.currencies == null)
            return false;

        for (int i = 0; i < skillNode.currencies.Count; i++) {
            SkillNodeCurrency currency = skillNode.currencies[i];
            if (currency == null || currency.cost <= 0 || !SkillPointTypeHelper.TryFromCurrencyType(currency.type, out SkillPointType skillPointType))
                continue;

            if (SkillPointTypeHelper.ToDefenderType(skillPointType) == defenderType)
                return true;
        }

        return false;
    }

    private void ResizePanel(float height)
    {
        panelRect?.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        // A separate container is resized to the same height so the rows stay inside it.
        if (rowContainer != null && rowContainer != panelRect)
            rowContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
    }
}
