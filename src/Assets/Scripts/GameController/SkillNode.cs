/*
 * Holds one skill tree node's authored data (levels, links by id, currency costs and icon) plus
 * runtime state the tree fills in: resolved node links, connecting lines and the icon object.
 * Costs double with each purchased level, and endless nodes get another full level budget per
 * completed loop. BuildRelationships clears the line map, so lines must be registered again after
 * it runs. Visual updates do nothing until nodeObject is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[System.Serializable]
public class SkillNodeCurrency
{
    public CurrencyType type;
    /// <summary>
    /// Price of the first level; each later level doubles it.
    /// </summary>
    public int cost;
}

[System.Serializable]
public class SkillNode
{
    public string id;
    public string nodeName;
    public Sprite icon;
    
    /// <summary>
    /// Maximum number of levels
    /// </summary>
    [Min(1)]
    public int maxLevels = 1;

    /// <summary>
    /// Whether the node can be upgraded indefinitely. Each completed loop
    /// grants another full cycle of its normal <see cref="maxLevels"/> budget.
    /// </summary>
    public bool endless;
    
    public bool isUnlocked;
    public bool isActive;
    
    /// <summary>
    /// RefreshVisual keeps the icon object active when either this flag or isVisibleHidden is set.
    /// </summary>
    public bool isVisible;
    public bool isVisibleHidden;
    
    [NonSerialized] [HideInInspector]
    public SkillNodeIcon nodeObject;
    
    /// <summary>
    /// IDs of child nodes
    /// </summary>
    [HideInInspector]
    public List<string> connectedNodeIds = new List<string>();
    [HideInInspector]
    public List<string> secondaryConnectedNodeIds = new List<string>();
    
    /// <summary>
    /// IDs of nodes that must be unlocked before this node becomes visible as an upgrade node.
    /// </summary>
    [HideInInspector]
    public List<string> visibilityConnectedNodeIds = new List<string>();
    
    [HideInInspector]
    public List<SkillNodeCurrency> currencies = new List<SkillNodeCurrency>();

    /// <summary>
    /// Maximum number of upgrade levels currently available. Endless nodes gain
    /// one extra normal-budget cycle after each completed post-ending loop.
    /// </summary>
    public int MaxLevels => GetMaxLevels(GameManager.Instance?.progress?.LoopsCount ?? 0);

    /// <summary>
    /// Example: maxLevels 3 with loopCount 2 gives 9 for an endless node and 3 otherwise. Negative
    /// loop counts act as 0, and the product is computed as a long and capped at int.MaxValue.
    /// </summary>
    public int GetMaxLevels(int loopCount)
    {
        int stageBudget = Mathf.Max(1, maxLevels);
        long cycles = endless ? Mathf.Max(0, loopCount) + 1L : 1L;
        return (int)Math.Min(int.MaxValue, stageBudget * cycles);
    }

    /// <summary>
    /// A node with no currencies reports Locked.
    /// </summary>
    public CurrencyType PrimaryCurrencyType
        => currencies.Count > 0 ? currencies[0].type : CurrencyType.Locked;

    /// <summary>
    /// A node with no costs, or with any cost in Locked, cannot be bought.
    /// </summary>
    public bool HasPurchasableCurrencies()
    {
        return currencies.Count > 0
            && currencies.TrueForAll(currency => currency.type != CurrencyType.Locked);
    }

    /// <summary>
    /// Every currency is checked at the price for the node's current level.
    /// </summary>
    public bool CanAfford(ResearchData research)
    {
        return HasPurchasableCurrencies()
            && currencies.TrueForAll(currency =>
                research.HasCurrency(currency.type, GetCost(currency, research.GetSkillNodeLevel(id))));
    }

    /// <summary>
    /// Charges the price for the level below the current one, so it matches what CanAfford checked
    /// only after the node's level has been raised by one.
    /// </summary>
    public void SpendCurrencies(ResearchData research)
    {
        int purchasedLevel = research.GetSkillNodeLevel(id);
        foreach (SkillNodeCurrency currency in currencies)
        {
            research.SpendCurrency(currency.type, GetCost(currency, purchasedLevel - 1));
        }
    }

    /// <summary>
    /// refundedLevel is the 1-based level being removed; refunding level 3 of a currency with base
    /// cost 10 returns 40, the price charged for that level.
    /// </summary>
    public void RefundCurrencies(ResearchData research, int refundedLevel)
    {
        foreach (SkillNodeCurrency currency in currencies)
        {
            research.AddCurrency(currency.type, GetCost(currency, refundedLevel - 1));
        }
    }

    public int GetNextCost(SkillNodeCurrency currency, ResearchData research)
    {
        return GetCost(currency, research.GetSkillNodeLevel(id));
    }

    /// <summary>
    /// Example: base 10 with 0, 1 and 3 levels bought costs 10, 20 and 80; doubling stops at
    /// int.MaxValue, and zero or negative levels give the base cost.
    /// </summary>
    public int GetCost(SkillNodeCurrency currency, int levelsAlreadyPurchased)
    {
        long cost = currency.cost;
        for (int level = 0; level < levelsAlreadyPurchased && cost < int.MaxValue; level++)
            cost = Math.Min(int.MaxValue, cost * 2L);
        return (int)cost;
    }

    /// <summary>
    /// Matches the enum name case-sensitively; Enum.TryParse also accepts a numeric string.
    /// </summary>
    public static bool TryGetResearch(string nodeName, out Research research)
    {
        return Enum.TryParse(nodeName, false, out research);
    }

    /// <summary>
    /// Rebuilt from the id lists by BuildRelationships and not serialized, like the two lists
    /// below.
    /// </summary>
    [System.NonSerialized][HideInInspector]
    public List<SkillNode> connectedNodes = new List<SkillNode>();
    
    [System.NonSerialized][HideInInspector]
    public List<SkillNode> secondaryConnectedNodes = new List<SkillNode>();
    
    [NonSerialized][HideInInspector]
    public List<SkillNode> visibilityConnectedNodes = new List<SkillNode>();

    /// <summary>
    /// Lines that connects this node and another node.
    /// </summary>
    [NonSerialized][HideInInspector] public Dictionary<SkillNode, SkillTreeLine> lines = new Dictionary<SkillNode, SkillTreeLine>();
    [HideInInspector] public Vector2 position, velocity;

    public void BuildRelationships(Dictionary<string, SkillNode> nodeDict)
    {
        connectedNodes.Clear();
        secondaryConnectedNodes.Clear();
        visibilityConnectedNodes.Clear();
        lines.Clear();

        AddRelationships(connectedNodeIds, connectedNodes, nodeDict);
        AddRelationships(secondaryConnectedNodeIds, secondaryConnectedNodes, nodeDict);
        AddRelationships(visibilityConnectedNodeIds, visibilityConnectedNodes, nodeDict);
    }

    private static void AddRelationships(IEnumerable<string> ids, List<SkillNode> destination, Dictionary<string, SkillNode> nodeDict)
    {
        foreach (string id in ids)
        {
            // Ids with no node in the dictionary are skipped silently, and each node is added only
            // once.
            if (nodeDict.TryGetValue(id, out SkillNode node) && node != null && !destination.Contains(node))
                destination.Add(node);
        }
    }

    public void RegisterLine(SkillNode other, SkillTreeLine line)
    {
        if (other == null || line == null)
            return;

        // A second line to the same node replaces the first.
        lines[other] = line;
    }

    /// <summary>
    /// Unlock the node and refresh its visual.
    /// </summary>
    public void Unlock(bool forceUnlock = false)
    {
        isUnlocked = true;
        isVisible = true;
        isVisibleHidden = false;
        RefreshVisual();
    }

    /// <summary>
    /// Compatibility wrapper for older callers. Refreshes the unlock state of the whole tree.
    /// </summary>
    public void UnlockChildren(bool forceUnlock = false)
    {
        // Does nothing when no tree instance exists.
        DynamicSkillTree.Instance?.RefreshUnlockState();
    }

    public void RefreshVisual()
    {
        if (nodeObject == null)
            return;

        // The object stays active for hidden-visible nodes as well as visible ones.
        nodeObject.gameObject.SetActive(isVisible || isVisibleHidden);
        nodeObject.UpdateSprite();
    }

    /// <summary>
    /// When several nodes share one set, a line between two of them is colored only once, by the
    /// first node that reaches it.
    /// </summary>
    public void UpdateLineRendererColors(HashSet<SkillTreeLine> updatedLines = null)
    {
        if (nodeObject == null)
            return;

        foreach (var kvp in lines)
        {
            SkillNode other = kvp.Key;
            SkillTreeLine line = kvp.Value;

            if (other?.nodeObject == null || line == null)
                continue;
            if (updatedLines != null && !updatedLines.Add(line))
                continue;

            Color startColor = nodeObject.outlineSprite.color;
            Color endColor = other.nodeObject.outlineSprite.color;
            bool highlightedFilter = SkillNodeIcon.IsRowHighlightFilterActive;
            float startAlpha = highlightedFilter ? 1f : startColor.a;
            float endAlpha = highlightedFilter ? 1f : endColor.a;
            // The end nearer the line's StartPoint gets this node's color, so colors follow the
            // nodes' positions whichever node created the line.
            bool startAtThisNode = (nodeObject.transform.position - line.StartPoint).sqrMagnitude
                                   <= (other.nodeObject.transform.position - line.StartPoint).sqrMagnitude;

            line.ApplyEndpointColors(
                startAtThisNode ? startColor : endColor,
                startAtThisNode ? endColor : startColor,
                startAtThisNode ? startAlpha : endAlpha,
                startAtThisNode ? endAlpha : startAlpha
            );
            // With the row highlight filter on, endpoint alphas are forced to 1 and the whole line
            // is scaled by this node's FilteredOutAlpha instead.
            line.SetAlphaMultiplier(highlightedFilter ? nodeObject.FilteredOutAlpha : 1f);
        }
    }
}
