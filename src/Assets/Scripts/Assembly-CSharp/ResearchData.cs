/*
 * Holds saved research progress, skill node levels, currencies, discovered currencies and played
 * defender presentations. Each list is serialized, and EnsureMaps builds lookup dictionaries from
 * the lists on first access. Research and node entries are shared between list and dictionary, so
 * edits reach the save. Currency amounts live only in the dictionary until SyncCurrenciesToFields
 * copies them back to the list. A registered skill node whose name resolves to a Research stores
 * its level as that research's level; every other node id keeps its own entry. Level and currency
 * writes raise Changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ResearchData
{
    /// <summary>
    /// Serialized, so once MarkAsUsed clears it and the data is saved, loaded data reports false.
    /// </summary>
    [SerializeField] private bool isNewData = true;
    [SerializeField] private List<ResearchLevelEntry> researchLevels = new List<ResearchLevelEntry>();
    // Levels of skill nodes whose name is not a Research; the others are their research's level.
    [SerializeField] private List<SkillNodeLevelEntry> skillNodeLevels = new List<SkillNodeLevelEntry>();
    // Written from the live amounts by SyncCurrenciesToFields only.
    [SerializeField] private List<CurrencyEntry> currencies = new List<CurrencyEntry>();
    [SerializeField] private List<CurrencyType> discoveredCurrencies = new List<CurrencyType>();
    [SerializeField] private List<DefenderType> playedDefenderUnlockPresentations = new List<DefenderType>();

    [NonSerialized] private Dictionary<Research, ResearchLevelEntry> researchMap;
    [NonSerialized] private Dictionary<string, SkillNodeLevelEntry> skillNodeLevelMap;
    [NonSerialized] private Dictionary<CurrencyType, int> currencyAmounts;
    /// <summary>
    /// Maps node id to node and is filled only by RegisterSkillNodes; while it is null, every id is
    /// looked up as a plain node.
    /// </summary>
    [NonSerialized] private Dictionary<string, SkillNode> skillNodes;

    public event Action Changed;

    public bool IsNewData => isNewData;

    public void MarkAsUsed()
    {
        isNewData = false;
    }

    public int GetLevel(Research research)
    {
        EnsureMaps();
        return researchMap.TryGetValue(research, out ResearchLevelEntry entry) ? entry.level : 0;
    }

    public bool GetBool(Research research)
    {
        return GetLevel(research) > 0;
    }

    public void SetLevel(Research research, int level)
    {
        EnsureMaps();
        if (!researchMap.TryGetValue(research, out ResearchLevelEntry entry))
        {
            entry = new ResearchLevelEntry { research = research };
            researchLevels.Add(entry);
            researchMap[research] = entry;
        }

        // Negative levels are stored as 0; Changed is raised even when the level is unchanged.
        entry.level = Math.Max(0, level);
        Changed?.Invoke();
    }

    public int GetCurrency(CurrencyType type)
    {
        EnsureMaps();
        return currencyAmounts.TryGetValue(type, out int amount) ? amount : 0;
    }

    public void SetCurrency(CurrencyType type, int amount)
    {
        StoreCurrency(type, amount);
        Changed?.Invoke();
    }

    public void AddCurrency(CurrencyType type, int amount)
    {
        // The sum is taken in long and capped: 2147483000 plus 1000 stores int.MaxValue instead of
        // wrapping, and a negative amount that goes below zero is stored as 0 by StoreCurrency.
        SetCurrency(type, (int)Math.Min(int.MaxValue, (long)GetCurrency(type) + amount));
    }

    public void SpendCurrency(CurrencyType type, int amount)
    {
        // Does not check the balance: spending 50 from 30 stores 0, since StoreCurrency clamps at
        // zero.
        SetCurrency(type, GetCurrency(type) - amount);
    }

    public bool HasCurrency(CurrencyType type, int amount)
    {
        return GetCurrency(type) >= amount;
    }

    public void AddCurrencies(Dictionary<CurrencyType, int> amounts)
    {
        foreach (KeyValuePair<CurrencyType, int> amount in amounts)
        {
            // Stores each amount without an event and raises Changed once after the whole batch.
            StoreCurrency(amount.Key, (int)Math.Min(int.MaxValue, (long)GetCurrency(amount.Key) + amount.Value));
        }

        Changed?.Invoke();
    }

    public bool HasDiscoveredCurrency(CurrencyType type)
    {
        return discoveredCurrencies.Contains(type);
    }

    public void SyncCurrenciesToFields()
    {
        EnsureMaps();
        // Rebuilds the serialized list from the live dictionary; amounts changed since the last
        // call are not in the list until this runs.
        currencies.Clear();
        foreach (KeyValuePair<CurrencyType, int> amount in currencyAmounts)
        {
            currencies.Add(new CurrencyEntry { type = amount.Key, amount = amount.Value });
        }
    }

    public void RegisterSkillNodes(List<SkillNode> nodes)
    {
        // Replaces any earlier registration; if an id repeats, the last node is kept.
        skillNodes = new Dictionary<string, SkillNode>();
        foreach (SkillNode node in nodes)
        {
            skillNodes[node.id] = node;
        }
    }

    public int GetSkillNodeLevel(string id)
    {
        if (TryGetNodeResearch(id, out Research research))
        {
            return GetLevel(research);
        }

        EnsureMaps();
        return skillNodeLevelMap.TryGetValue(id, out SkillNodeLevelEntry entry) ? entry.level : 0;
    }

    public bool IsSkillNodeActive(string id)
    {
        return GetSkillNodeLevel(id) > 0;
    }

    public bool CanUpgrade(SkillNode node)
    {
        return GetSkillNodeLevel(node.id) < node.MaxLevels;
    }

    // Raises a bought node by one level; the buyer charges the currencies afterwards (SkillNode.SpendCurrencies).
    public void UpgradeSkillNode(SkillNode node)
    {
        // For a research-backed node this raises the research level through SetLevel, so GetLevel
        // and the node read one shared value.
        SetSkillNodeLevel(node.id, GetSkillNodeLevel(node.id) + 1);
    }

    public bool Refund(SkillNode node)
    {
        int level = GetSkillNodeLevel(node.id);
        // Refunding at level 0 changes nothing and returns false.
        if (level <= 0)
        {
            return false;
        }

        SetSkillNodeLevel(node.id, level - 1);
        return true;
    }

    public bool HasDiscoveredDefender(DefenderType type)
    {
        // A defender counts as discovered once the currency of its skill point type has been held
        // above zero.
        return HasDiscoveredCurrency(SkillPointTypeHelper.ToCurrencyType(SkillPointTypeHelper.FromDefenderType(type)));
    }

    public bool HasPlayedDefenderUnlockPresentation(DefenderType type)
    {
        return playedDefenderUnlockPresentations.Contains(type);
    }

    /// <summary>
    /// Returns true only on the first call for a type; this list change does not raise Changed.
    /// </summary>
    public bool MarkDefenderUnlockPresentationPlayed(DefenderType type)
    {
        if (playedDefenderUnlockPresentations.Contains(type))
        {
            return false;
        }

        playedDefenderUnlockPresentations.Add(type);
        return true;
    }

    private void StoreCurrency(CurrencyType type, int amount)
    {
        EnsureMaps();
        currencyAmounts[type] = Math.Max(0, amount);
        // Discovery is permanent: dropping back to 0 leaves the currency in the discovered list.
        if (amount > 0 && !discoveredCurrencies.Contains(type))
        {
            discoveredCurrencies.Add(type);
        }
    }

    private void SetSkillNodeLevel(string id, int level)
    {
        if (TryGetNodeResearch(id, out Research research))
        {
            SetLevel(research, level);
            return;
        }

        EnsureMaps();
        if (!skillNodeLevelMap.TryGetValue(id, out SkillNodeLevelEntry entry))
        {
            entry = new SkillNodeLevelEntry { id = id };
            skillNodeLevels.Add(entry);
            skillNodeLevelMap[id] = entry;
        }

        entry.level = Math.Max(0, level);
        Changed?.Invoke();
    }

    private bool TryGetNodeResearch(string id, out Research research)
    {
        research = default;
        // Returns false when no nodes are registered, the id is unknown, or the node's name maps
        // to no Research; research stays default in those cases.
        return skillNodes != null
               && skillNodes.TryGetValue(id, out SkillNode node)
               && SkillNode.TryGetResearch(node.nodeName, out research);
    }

    private void EnsureMaps()
    {
        // One check guards all three dictionaries because they are always built together.
        if (researchMap != null)
        {
            return;
        }

        researchMap = new Dictionary<Research, ResearchLevelEntry>();
        foreach (ResearchLevelEntry entry in researchLevels)
        {
            researchMap[entry.research] = entry;
        }

        skillNodeLevelMap = new Dictionary<string, SkillNodeLevelEntry>();
        foreach (SkillNodeLevelEntry entry in skillNodeLevels)
        {
            skillNodeLevelMap[entry.id] = entry;
        }

        currencyAmounts = new Dictionary<CurrencyType, int>();
        foreach (CurrencyEntry entry in currencies)
        {
            currencyAmounts[entry.type] = entry.amount;
        }
    }

    [Serializable]
    private class ResearchLevelEntry
    {
        public Research research;
        public int level;
    }

    [Serializable]
    private class SkillNodeLevelEntry
    {
        public string id;
        public int level;
    }

    [Serializable]
    private class CurrencyEntry
    {
        public CurrencyType type;
        public int amount;
    }
}
