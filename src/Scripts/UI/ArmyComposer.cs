/*
 * Holds the player's army loadout of unit, spell, special-unit and aura slots, and gates every
 * choice on research progress. Initialize works out how many slots of each kind are open from
 * ResearchData. It then restores picks from a saved ArmyData, using either the per-slot records or
 * the flat lists, and trims or fills them to fit those counts. Every later change passes through
 * SyncArmyData, which rewrites the same ArmyData object that CreateArmyData hands out.
 * Acknowledged alert ids let the UI flag newly unlocked options and slots, and events report
 * selection, configuration and presentation changes. Initialize must run before TrySelect, because
 * only it sizes the selection lists to the slot counts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Settings;

public class ArmyComposer : MonoBehaviour
{
    /// <summary>
    /// Upper bounds for each slot kind. Unlocked counts are clamped to these, and
    /// SyncSlotConfiguration always writes exactly this many records per kind, 4 + 3 + 3 + 1 = 11
    /// in total.
    /// </summary>
    public const int MaxUnitSlots = 4;
    public const int MaxSpellSlots = 3;
    public const int MaxSpecialUnitSlots = 3;
    public const int MaxAuraSlots = 1;

    /// <summary>
    /// Serialized catalogs that options are built from. Saved enum values are mapped back to
    /// definitions by the first entry with a matching type.
    /// </summary>
    [SerializeField] private List<DefenderDefinition> defenderDefinitions = new List<DefenderDefinition>();
    [SerializeField] private List<SpellDefinition> spellDefinitions = new List<SpellDefinition>();
    [SerializeField] private List<AuraDefinition> auraDefinitions = new List<AuraDefinition>();

    /// <summary>
    /// One entry per unit slot, where null means the slot is empty. After ResizeSelections the
    /// length equals unlockedUnitSlots and no type appears twice.
    /// </summary>
    private readonly List<DefenderType?> selectedUnits = new List<DefenderType?>();
    /// <summary>
    /// A null entry marks an empty special-unit slot, or a saved type that has no definition in the
    /// catalog.
    /// </summary>
    private readonly List<DefenderDefinition> selectedSpecialUnits = new List<DefenderDefinition>();
    private readonly List<SpellDefinition> selectedSpells = new List<SpellDefinition>();
    private AuraDefinition selectedAura;
    /// <summary>
    /// Ids of options and slots the player has already seen. Ordinal comparison makes ids match
    /// exactly.
    /// </summary>
    private readonly HashSet<string> acknowledgedAlerts = new HashSet<string>(StringComparer.Ordinal);
    private ArmyData armyData;
    private ResearchData research;
    /// <summary>
    /// Starts at 1 because one unit slot is open before any research.
    /// </summary>
    private int unlockedUnitSlots = 1;
    private int unlockedSpellSlots;
    private int unlockedSpecialUnitSlots;
    private bool initialized;
    /// <summary>
    /// Stays false until InitializeAlertHistoryIfNeeded seeds the acknowledged set, or a restored
    /// save says it was seeded. While false, HasPendingAlerts reports nothing.
    /// </summary>
    private bool hasAlertHistory;

    public event Action<int, DefenderType> SelectionChanged;
    public event Action<int, SpellDefinition> SpellSelectionChanged;
    public event Action<int, DefenderDefinition> SpecialUnitSelectionChanged;
    public event Action<AuraDefinition> AuraSelectionChanged;
    public event Action ConfigurationChanged;
    public event Action PresentationChanged;

    public int UnlockedUnitSlots => unlockedUnitSlots;
    public int SlotCount => unlockedUnitSlots;
    public int SpellSlotCount => unlockedSpellSlots;
    public int SpecialUnitSlotCount => unlockedSpecialUnitSlots;
    /// <summary>
    /// One aura slot opens once any aura in the catalog is researched; until then there are none.
    /// </summary>
    public int AuraSlotCount => GetFirstUnlockedAura() != null ? MaxAuraSlots : 0;
    public bool IsInitialized => initialized;
    public bool HasAlertHistory => hasAlertHistory;
    public IReadOnlyList<DefenderDefinition> DefenderDefinitions => defenderDefinitions;
    public IReadOnlyList<SpellDefinition> SpellDefinitions => spellDefinitions;
    public IReadOnlyList<AuraDefinition> AuraDefinitions => auraDefinitions;

    /// <summary>
    /// Without a save, any armyData already held is kept rather than replaced.
    /// </summary>
    public void Initialize(ResearchData currentResearch)
    {
        Initialize(currentResearch, null);
    }

    public void Initialize(ResearchData currentResearch, ArmyData savedArmy)
    {
        research = currentResearch;
        // Example: UnitSlot level 2 gives 1 + 2 = 3 slots, level 5 is clamped to 4, and null
        // research gives 1.
        unlockedUnitSlots = Mathf.Clamp(1 + (research != null ? research.GetLevel(Research.UnitSlot) : 0), 1, MaxUnitSlots);
        // Spell slots unlock with spell research, not from the beginning. Each
        // additional spell-slot upgrade adds one slot, ending at three total.
        unlockedSpellSlots = GetUnlockedSpellSlotCount(research);
        // Special unit slots likewise unlock with the first special-unit research
        // and grow as more special-unit research arrives (up to three total).
        bool specialUnlocked = HasUnlockedSpecialUnit(research);
        // Example: a researched special unit with OneMoreSpecialUnit level 1 gives 2 slots. With
        // no special unit researched the count is 0, whatever that level is.
        unlockedSpecialUnitSlots = specialUnlocked
            ? Mathf.Clamp(1 + (research != null ? research.GetLevel(Research.OneMoreSpecialUnit) : 0), 1, MaxSpecialUnitSlots)
            : 0;

        // A save replaces both the data object and the selections. Otherwise the existing picks
        // survive, so calling Initialize again after research changes only re-fits them.
        if (savedArmy != null)
        {
            armyData = savedArmy;
            RestoreSelections(savedArmy);
            RestoreAlertHistory(savedArmy);
        }
        else if (armyData == null)
        {
            armyData = new ArmyData();
        }

        // Apply saved knight logic to the simulation.
        // This keeps the composer UI and simulation in sync.
        if (savedArmy != null || !initialized)
        {
            // With no manager instance, nothing is applied here, and SyncArmyData leaves the
            // stored knightLogic as it is.
            if (UnitLogicManager.Instance != null)
            {
                UnitLogicManager.Instance.SetKnightLogic(armyData.knightLogic);
            }
        }

        // Data with no per-slot records, meaning flat lists or a fresh ArmyData, gets default
        // picks in newly added slots. Saved slot records leave new slots empty.
        ResizeSelections(!armyData.hasSlotConfiguration);
        // Runs after resizing so that the slot alert ids it acknowledges match the current slot
        // counts.
        InitializeAlertHistoryIfNeeded();
        // Writes the normalized picks back, so saved picks that are no longer valid disappear from
        // the data as well.
        SyncArmyData();
        initialized = true;
        // Only the presentation event fires here; the per-selection events are not raised for
        // restored picks.
        PresentationChanged?.Invoke();
    }

    /// <summary>
    /// Returns the shared armyData instance itself, refreshed from the current picks. Callers all
    /// receive this same object.
    /// </summary>
    public ArmyData CreateArmyData()
    {
        if (armyData == null)
        {
            armyData = new ArmyData();
        }

        SyncArmyData();
        return armyData;
    }

    /// <summary>
    /// A null or empty id never counts as acknowledged.
    /// </summary>
    public bool IsAlertAcknowledged(string alertId)
    {
        return !string.IsNullOrEmpty(alertId) && acknowledgedAlerts.Contains(alertId);
    }

    public void AcknowledgeAlert(string alertId)
    {
        // HashSet.Add returns false for an id already present, so acknowledging it again skips the
        // sync.
        if (string.IsNullOrEmpty(alertId) || !acknowledgedAlerts.Add(alertId))
        {
            return;
        }

        SyncArmyData();
    }

    /// <summary>
    /// Reports true as soon as any unlocked option, or any currently open slot, of any option type
    /// is not acknowledged. An unlocked option whose AlertId is null or empty can never be
    /// acknowledged, so it keeps this true.
    /// </summary>
    public bool HasPendingAlerts()
    {
        // Before the history is seeded, every item would look new, so nothing is reported.
        if (!hasAlertHistory)
        {
            return false;
        }

        foreach (ArmyComposerOptionType optionType in Enum.GetValues(typeof(ArmyComposerOptionType)))
        {
            List<ArmyComposerOption> options = GetOptions(optionType);
            for (int i = 0; i < options.Count; i++)
            {
                ArmyComposerOption option = options[i];
                if (option.IsUnlocked && !IsAlertAcknowledged(option.AlertId))
                {
                    return true;
                }
            }

            int slotCount = GetSlotCount(optionType);
            for (int slotIndex = 0; slotIndex < slotCount; slotIndex++)
            {
                if (!IsAlertAcknowledged(GetSlotAlertId(optionType, slotIndex)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Example: Spell and 2 give "Slot:Spell:2", since the enum is formatted by its name.
    /// </summary>
    public static string GetSlotAlertId(ArmyComposerOptionType optionType, int slotIndex)
    {
        return string.Format("Slot:{0}:{1}", optionType, slotIndex);
    }

    /// <summary>
    /// Counts of slots open right now, as set by the last Initialize.
    /// </summary>
    public int GetSlotCount(ArmyComposerOptionType optionType)
    {
        switch (optionType)
        {
            case ArmyComposerOptionType.Unit:
                return SlotCount;
            case ArmyComposerOptionType.Spell:
                return SpellSlotCount;
            case ArmyComposerOptionType.SpecialUnit:
                return SpecialUnitSlotCount;
            case ArmyComposerOptionType.Aura:
                return AuraSlotCount;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Fixed ceilings that do not depend on research; these bound the slot indexes accepted from a
    /// save.
    /// </summary>
    public int GetMaxSlotCount(ArmyComposerOptionType optionType)
    {
        switch (optionType)
        {
            case ArmyComposerOptionType.Unit:
                return MaxUnitSlots;
            case ArmyComposerOptionType.Spell:
                return MaxSpellSlots;
            case ArmyComposerOptionType.SpecialUnit:
                return MaxSpecialUnitSlots;
            case ArmyComposerOptionType.Aura:
                return MaxAuraSlots;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Example: with the arrow spell researched and SpellSlot level 1, there are 2 slots. With no
    /// spell researched the count is 0, whatever the SpellSlot level.
    /// </summary>
    public static int GetUnlockedSpellSlotCount(ResearchData currentResearch)
    {
        if (!HasAnyUnlockedSpell(currentResearch))
        {
            return 0;
        }

        return Mathf.Clamp(1 + currentResearch.GetLevel(Research.SpellSlot), 1, MaxSpellSlots);
    }

    public static bool HasAnyUnlockedSpell(ResearchData currentResearch)
    {
        return currentResearch != null &&
               (currentResearch.GetBool(Research.ArrowSpell)
                || currentResearch.GetBool(Research.PoisonSpell)
                || currentResearch.GetBool(Research.FireSpell));
    }

    /// <summary>
    /// Returns Scout for an empty or out-of-range slot. Use TryGetSelectedType when an empty slot
    /// must be told apart from a Scout pick.
    /// </summary>
    public DefenderType GetSelectedType(int slotIndex)
    {
        return slotIndex >= 0 && slotIndex < selectedUnits.Count && selectedUnits[slotIndex].HasValue
            ? selectedUnits[slotIndex].Value
            : DefenderType.Scout;
    }

    public bool TryGetSelectedType(int slotIndex, out DefenderType selectedType)
    {
        if (slotIndex >= 0 && slotIndex < selectedUnits.Count && selectedUnits[slotIndex].HasValue)
        {
            selectedType = selectedUnits[slotIndex].Value;
            return true;
        }

        // Knight is only a placeholder value here, returned together with false.
        selectedType = DefenderType.Knight;
        return false;
    }

    /// <summary>
    /// Compares each nullable entry with the type, so empty slots never match.
    /// </summary>
    public bool IsUnitSelected(DefenderType unitType)
    {
        for (int i = 0; i < selectedUnits.Count; i++)
        {
            if (selectedUnits[i] == unitType)
            {
                return true;
            }
        }

        return false;
    }

    public SpellDefinition GetSelectedSpell(int slotIndex)
    {
        if (slotIndex >= 0 && slotIndex < selectedSpells.Count && selectedSpells[slotIndex] != null)
        {
            return selectedSpells[slotIndex];
        }
        return null;
    }

    /// <summary>
    /// Returns null both for out-of-range indexes and for empty slots.
    /// </summary>
    public DefenderDefinition GetSelectedSpecialUnit(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= selectedSpecialUnits.Count)
        {
            return null;
        }
        return selectedSpecialUnits[slotIndex];
    }

    public AuraDefinition GetSelectedAura()
    {
        return selectedAura;
    }

    /// <summary>
    /// Rejects null or locked options and slot indexes beyond the open count for the option's own
    /// type. The type-specific event fires first, then the data is synced, then
    /// ConfigurationChanged fires.
    /// </summary>
    public bool TrySelect(int slotIndex, ArmyComposerOption option)
    {
        if (option == null || !option.IsUnlocked || slotIndex < 0 || slotIndex >= GetSlotCount(option.Type))
        {
            return false;
        }

        switch (option.Type)
        {
            case ArmyComposerOptionType.Unit:
                // A unit type already present in any slot is refused, including the same slot, so
                // picking the current unit again returns false. Spells and special units have no
                // such check and may repeat across slots.
                if (option.DefenderDefinition == null || IsUnitSelected(option.DefenderDefinition.type))
                {
                    return false;
                }
                // Indexing is valid only because ResizeSelections keeps the list as long as the
                // slot count checked above.
                selectedUnits[slotIndex] = option.DefenderDefinition.type;
                SelectionChanged?.Invoke(slotIndex, selectedUnits[slotIndex].Value);
                break;
            case ArmyComposerOptionType.Spell:
                selectedSpells[slotIndex] = option.SpellDefinition;
                SpellSelectionChanged?.Invoke(slotIndex, selectedSpells[slotIndex]);
                break;
            case ArmyComposerOptionType.SpecialUnit:
                selectedSpecialUnits[slotIndex] = option.DefenderDefinition;
                SpecialUnitSelectionChanged?.Invoke(slotIndex, selectedSpecialUnits[slotIndex]);
                break;
            case ArmyComposerOptionType.Aura:
                // The aura has a single slot, so the index only had to pass the range check.
                selectedAura = option.AuraDefinition;
                AuraSelectionChanged?.Invoke(selectedAura);
                break;
            default:
                return false;
        }

        SyncArmyData();

        ConfigurationChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Builds a new list on each call. Units and special units both come from the defender catalog,
    /// split by IsOptionInCategory, and each option's lock state is read from the stored research.
    /// </summary>
    public List<ArmyComposerOption> GetOptions(ArmyComposerOptionType optionType)
    {
        List<ArmyComposerOption> options = new List<ArmyComposerOption>();

        switch (optionType)
        {
            case ArmyComposerOptionType.Unit:
            case ArmyComposerOptionType.SpecialUnit:
            {
                for (int i = 0; i < defenderDefinitions.Count; i++)
                {
                    DefenderDefinition definition = defenderDefinitions[i];
                    if (definition == null || !IsOptionInCategory(definition.type, optionType))
                    {
                        continue;
                    }

                    options.Add(new ArmyComposerOption(optionType, definition, IsUnlocked(definition.type, research)));
                }
                break;
            }
            case ArmyComposerOptionType.Spell:
                for (int i = 0; i < spellDefinitions.Count; i++)
                {
                    SpellDefinition definition = spellDefinitions[i];
                    if (definition != null)
                    {
                        // A spell shows as unlocked only if it is researched and at least one
                        // spell slot was open at the last Initialize.
                        options.Add(new ArmyComposerOption(definition, unlockedSpellSlots > 0 && IsSpellUnlocked(definition, research)));
                    }
                }
                break;
            case ArmyComposerOptionType.Aura:
                for (int i = 0; i < auraDefinitions.Count; i++)
                {
                    AuraDefinition definition = auraDefinitions[i];
                    if (definition != null)
                    {
                        options.Add(new ArmyComposerOption(definition, IsAuraUnlocked(definition, research)));
                    }
                }
                break;
        }

        return options;
    }

    /// <summary>
    /// Wraps the current pick in an option marked unlocked, or returns null for an empty slot. A
    /// unit pick also yields null if the catalog has no definition for its type.
    /// </summary>
    public ArmyComposerOption GetSelectedOption(ArmyComposerOptionType optionType, int slotIndex)
    {
        switch (optionType)
        {
            case ArmyComposerOptionType.Unit:
            {
                DefenderType? selectedType = slotIndex >= 0 && slotIndex < selectedUnits.Count
                    ? selectedUnits[slotIndex]
                    : null;
                return selectedType.HasValue
                    ? CreateSelectedDefenderOption(GetDefinition(selectedType.Value), optionType)
                    : null;
            }
            case ArmyComposerOptionType.SpecialUnit:
                return CreateSelectedDefenderOption(GetSelectedSpecialUnit(slotIndex), optionType);
            case ArmyComposerOptionType.Spell:
            {
                SpellDefinition selectedSpell = slotIndex >= 0 && slotIndex < selectedSpells.Count
                    ? selectedSpells[slotIndex]
                    : null;
                return selectedSpell != null ? new ArmyComposerOption(selectedSpell, true) : null;
            }
            case ArmyComposerOptionType.Aura:
                return selectedAura != null ? new ArmyComposerOption(selectedAura, true) : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Keeps GoldenKnight, Necrospawn and the special units out of the regular unit slots.
    /// </summary>
    public static bool IsSelectable(DefenderType type)
    {
        return type != DefenderType.GoldenKnight && type != DefenderType.Necrospawn && !IsSpecialUnit(type);
    }

    public static bool IsSpecialUnit(DefenderType type)
    {
        return type == DefenderType.Tank || type == DefenderType.Ballista || type == DefenderType.Banner;
    }

    private static bool HasUnlockedSpecialUnit(ResearchData currentResearch)
    {
        return IsUnlocked(DefenderType.Tank, currentResearch)
               || IsUnlocked(DefenderType.Ballista, currentResearch)
               || IsUnlocked(DefenderType.Banner, currentResearch);
    }

    /// <summary>
    /// Scout is always available and Tank is checked against its research directly. Every other
    /// type needs a mapping from TryGetUnlockResearch and that research set, so unmapped types such
    /// as GoldenKnight count as locked.
    /// </summary>
    public static bool IsUnlocked(DefenderType type, ResearchData currentResearch)
    {
        if (type == DefenderType.Scout)
        {
            return true;
        }
        if (type == DefenderType.Tank)
        {
            return currentResearch != null && currentResearch.GetBool(Research.UnlockTank);
        }
        Research unlockResearch;
        return currentResearch != null
               && TryGetUnlockResearch(type, out unlockResearch)
               && currentResearch.GetBool(unlockResearch);
    }

    /// <summary>
    /// Maps each unlockable defender to its research. Scout maps to DoubleScout here, but
    /// IsUnlocked returns true for Scout before ever asking.
    /// </summary>
    public static bool TryGetUnlockResearch(DefenderType type, out Research unlockResearch)
    {
        Research? result = null;
        switch (type)
        {
            case DefenderType.Scout:
                result = Research.DoubleScout;
                break;
            case DefenderType.Knight:
                result = Research.UnlockKnight;
                break;
            case DefenderType.Paladin:
                result = Research.Paladin;
                break;
            case DefenderType.ShadowKnight:
                result = Research.ShadowKnight;
                break;
            case DefenderType.Archer:
                result = Research.UnlockArcher;
                break;
            case DefenderType.Mage:
                result = Research.UnlockMage;
                break;
            case DefenderType.Tank:
                result = Research.UnlockTank;
                break;
            case DefenderType.Pikeman:
                result = Research.UnlockPike;
                break;
            case DefenderType.Ranger:
                result = Research.UnlockRanger;
                break;
            case DefenderType.FireArcher:
                result = Research.UnlockFireArcher;
                break;
            case DefenderType.Crossbow:
                result = Research.UnlockCrossbow;
                break;
            case DefenderType.Necromancer:
                result = Research.UnlockNecromancer;
                break;
            case DefenderType.Healer:
                result = Research.UnlockHealer;
                break;
            case DefenderType.ElectroMage:
                result = Research.UnlockElectroMage;
                break;
            case DefenderType.Pyromancer:
                result = Research.UnlockPyromancer;
                break;
            case DefenderType.Trapper:
                result = Research.UnlockTrapper;
                break;
            case DefenderType.Ballista:
                result = Research.Ballista;
                break;
            case DefenderType.Banner:
                result = Research.BannerUnit;
                break;
        }

        // For unmapped types this yields the enum's default value, which is only meaningful when
        // the method returns true.
        unlockResearch = result.GetValueOrDefault();
        return result.HasValue;
    }

    /// <summary>
    /// Scans the enum in declaration order and takes the first type whose mapping matches; for
    /// example DoubleScout maps back to Scout.
    /// </summary>
    public static bool TryGetDefenderTypeForUnlockResearch(Research unlockResearch, out DefenderType defenderType)
    {
        foreach (DefenderType candidate in Enum.GetValues(typeof(DefenderType)))
        {
            Research candidateResearch;
            if (TryGetUnlockResearch(candidate, out candidateResearch) && candidateResearch == unlockResearch)
            {
                defenderType = candidate;
                return true;
            }
        }
        defenderType = DefenderType.Knight;
        return false;
    }

    /// <summary>
    /// Uses the name from the catalog definition, or the fallback name when the catalog has no
    /// entry for the type.
    /// </summary>
    public string GetLocalizedDisplayName(DefenderType type)
    {
        DefenderDefinition definition = GetDefinition(type);
        return definition != null ? definition.GetLocalizedName() : DefenderDefinition.GetFallbackName(type);
    }

    public DefenderDefinition GetDefinition(DefenderType type)
    {
        for (int i = 0; i < defenderDefinitions.Count; i++)
        {
            DefenderDefinition definition = defenderDefinitions[i];
            if (definition != null && definition.type == type)
            {
                return definition;
            }
        }
        return null;
    }

    /// <summary>
    /// Trims or pads each list to its open slot count, padding with a default pick or null. Units
    /// that are locked, or that repeat an earlier slot, are cleared, and the first occurrence is
    /// kept. Example: [Archer, Archer, Knight] with Knight locked becomes [Archer, null, null].
    /// </summary>
    private void ResizeSelections(bool useDefaultsForLegacyData)
    {
        ResizeList(selectedUnits, unlockedUnitSlots, useDefaultsForLegacyData ? DefenderType.Scout : default(DefenderType?));
        HashSet<DefenderType> seen = new HashSet<DefenderType>();
        for (int i = 0; i < selectedUnits.Count; i++)
        {
            DefenderType? type = selectedUnits[i];
            if (type.HasValue && (!IsUnlocked(type.Value, research) || !seen.Add(type.Value)))
            {
                selectedUnits[i] = null;
            }
        }

        SpellDefinition firstSpell = GetFirstUnlockedSpell();
        // Spells whose research is gone are replaced by the first unlocked spell rather than
        // cleared. That spell may be null, which leaves the slot empty.
        ResizeList(selectedSpells, unlockedSpellSlots, useDefaultsForLegacyData ? firstSpell : null);
        for (int i = 0; i < selectedSpells.Count; i++)
        {
            if (selectedSpells[i] != null && !IsSpellUnlocked(selectedSpells[i], research))
            {
                selectedSpells[i] = firstSpell;
            }
        }

        DefenderDefinition firstSpecialUnit = GetFirstUnlockedSpecialUnit();
        ResizeList(selectedSpecialUnits, unlockedSpecialUnitSlots, useDefaultsForLegacyData ? firstSpecialUnit : null);
        for (int i = 0; i < selectedSpecialUnits.Count; i++)
        {
            DefenderDefinition selected = selectedSpecialUnits[i];
            // Unlike spells, special units that lose their unlock are cleared rather than
            // replaced.
            if (selected != null && !IsUnlocked(selected.type, research))
            {
                selectedSpecialUnits[i] = null;
            }
        }

        // A locked aura is swapped for the first unlocked one, which may be null. An empty aura
        // slot is filled only when defaults are allowed.
        if (selectedAura != null && !IsAuraUnlocked(selectedAura, research))
        {
            selectedAura = GetFirstUnlockedAura();
        }
        else if (selectedAura == null && useDefaultsForLegacyData)
        {
            selectedAura = GetFirstUnlockedAura();
        }
    }

    /// <summary>
    /// Clears every pick, then prefers the per-slot records. The flat lists hold only filled slots,
    /// so under that path the remaining picks shift forward into the lowest slot indexes.
    /// </summary>
    private void RestoreSelections(ArmyData data)
    {
        selectedUnits.Clear();
        selectedSpells.Clear();
        selectedSpecialUnits.Clear();
        selectedAura = null;

        if (data.hasSlotConfiguration && data.slots != null)
        {
            RestoreSlotConfiguration(data.slots);
            return;
        }

        if (data.units != null)
        {
            for (int i = 0; i < data.units.Count; i++)
            {
                selectedUnits.Add(data.units[i]);
            }
        }
        if (data.spells != null)
        {
            for (int i = 0; i < data.spells.Count; i++)
            {
                selectedSpells.Add(GetSpellDefinition(data.spells[i]));
            }
        }
        if (data.specialUnits != null)
        {
            for (int i = 0; i < data.specialUnits.Count; i++)
            {
                // Saved types with no catalog definition become null entries, which means empty
                // slots.
                selectedSpecialUnits.Add(GetDefinition(data.specialUnits[i]));
            }
        }
        if (data.hasAura)
        {
            selectedAura = GetAuraDefinition(data.aura);
        }
    }

    /// <summary>
    /// Records with a slot index outside the ceiling for their type are skipped. Each list grows to
    /// cover the highest index seen, so gaps stay null. Example: only Unit slot 2 saved gives
    /// [null, null, X]. ResizeSelections later trims this to the open count.
    /// </summary>
    private void RestoreSlotConfiguration(List<ArmySlotData> slots)
    {
        for (int i = 0; i < slots.Count; i++)
        {
            ArmySlotData slot = slots[i];
            if (slot == null || slot.slotIndex < 0 || slot.slotIndex >= GetMaxSlotCount(slot.optionType))
            {
                continue;
            }

            switch (slot.optionType)
            {
                case ArmyComposerOptionType.Unit:
                    ResizeList(selectedUnits, slot.slotIndex + 1, null);
                    if (slot.hasSelection)
                    {
                        selectedUnits[slot.slotIndex] = slot.defenderType;
                    }
                    break;
                case ArmyComposerOptionType.Spell:
                    ResizeList(selectedSpells, slot.slotIndex + 1, null);
                    if (slot.hasSelection)
                    {
                        selectedSpells[slot.slotIndex] = GetSpellDefinition(slot.spellType);
                    }
                    break;
                case ArmyComposerOptionType.SpecialUnit:
                    ResizeList(selectedSpecialUnits, slot.slotIndex + 1, null);
                    if (slot.hasSelection)
                    {
                        selectedSpecialUnits[slot.slotIndex] = GetDefinition(slot.defenderType);
                    }
                    break;
                case ArmyComposerOptionType.Aura:
                    // Only index 0 is used for the aura, and a record without a selection leaves
                    // the aura null.
                    if (slot.slotIndex == 0 && slot.hasSelection)
                    {
                        selectedAura = GetAuraDefinition(slot.auraType);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Copies the saved flag and ids, dropping empty ids.
    /// </summary>
    private void RestoreAlertHistory(ArmyData data)
    {
        hasAlertHistory = data.hasAlertHistory;
        acknowledgedAlerts.Clear();
        if (data.acknowledgedAlerts == null)
        {
            return;
        }

        for (int i = 0; i < data.acknowledgedAlerts.Count; i++)
        {
            string alertId = data.acknowledgedAlerts[i];
            if (!string.IsNullOrEmpty(alertId))
            {
                acknowledgedAlerts.Add(alertId);
            }
        }
    }

    /// <summary>
    /// On the first run, acknowledges every option that is already unlocked and every slot that is
    /// already open. After that, only later unlocks raise alerts.
    /// </summary>
    private void InitializeAlertHistoryIfNeeded()
    {
        if (hasAlertHistory)
        {
            return;
        }

        foreach (ArmyComposerOptionType optionType in Enum.GetValues(typeof(ArmyComposerOptionType)))
        {
            List<ArmyComposerOption> options = GetOptions(optionType);
            for (int i = 0; i < options.Count; i++)
            {
                ArmyComposerOption option = options[i];
                if (option.IsUnlocked && !string.IsNullOrEmpty(option.AlertId))
                {
                    acknowledgedAlerts.Add(option.AlertId);
                }
            }

            int slotCount = GetSlotCount(optionType);
            for (int slotIndex = 0; slotIndex < slotCount; slotIndex++)
            {
                acknowledgedAlerts.Add(GetSlotAlertId(optionType, slotIndex));
            }
        }

        hasAlertHistory = true;
    }

    /// <summary>
    /// Rewrites the flat lists, which skip empty slots, and the per-slot records from the current
    /// picks. Acknowledged ids are sorted ordinally so their saved order does not depend on the
    /// HashSet.
    /// </summary>
    private void SyncArmyData()
    {
        if (armyData == null)
        {
            return;
        }

        if (UnitLogicManager.Instance != null)
        {
            // Pulls knight logic from the simulation so the saved data matches what is running.
            armyData.knightLogic = UnitLogicManager.Instance.GetCurrentKnightLogic();
        }

        if (armyData.units == null) armyData.units = new List<DefenderType>();
        armyData.units.Clear();
        for (int i = 0; i < selectedUnits.Count; i++)
        {
            if (selectedUnits[i].HasValue)
            {
                armyData.units.Add(selectedUnits[i].Value);
            }
        }

        if (armyData.spells == null) armyData.spells = new List<SpellType>();
        armyData.spells.Clear();
        for (int i = 0; i < selectedSpells.Count; i++)
        {
            if (selectedSpells[i] != null)
            {
                armyData.spells.Add(selectedSpells[i].spellType);
            }
        }

        if (armyData.specialUnits == null) armyData.specialUnits = new List<DefenderType>();
        armyData.specialUnits.Clear();
        for (int i = 0; i < selectedSpecialUnits.Count; i++)
        {
            if (selectedSpecialUnits[i] != null)
            {
                armyData.specialUnits.Add(selectedSpecialUnits[i].type);
            }
        }

        armyData.hasAura = selectedAura != null;
        // With no aura picked, the old aura value stays in the data, and hasAura set to false
        // marks it unused.
        if (selectedAura != null)
        {
            armyData.aura = selectedAura.auraType;
        }

        SyncSlotConfiguration();

        armyData.hasAlertHistory = hasAlertHistory;
        if (armyData.acknowledgedAlerts == null) armyData.acknowledgedAlerts = new List<string>();
        armyData.acknowledgedAlerts.Clear();
        armyData.acknowledgedAlerts.AddRange(acknowledgedAlerts);
        armyData.acknowledgedAlerts.Sort(StringComparer.Ordinal);
    }

    /// <summary>
    /// Writes a record for every slot up to each ceiling, including locked ones. The list always
    /// holds 11 records, in the order units, spells, special units, aura.
    /// </summary>
    private void SyncSlotConfiguration()
    {
        armyData.hasSlotConfiguration = true;
        if (armyData.slots == null) armyData.slots = new List<ArmySlotData>();
        armyData.slots.Clear();

        for (int slotIndex = 0; slotIndex < MaxUnitSlots; slotIndex++)
        {
            DefenderType? selectedType = slotIndex < selectedUnits.Count ? selectedUnits[slotIndex] : null;
            armyData.slots.Add(new ArmySlotData
            {
                optionType = ArmyComposerOptionType.Unit,
                slotIndex = slotIndex,
                hasSelection = selectedType.HasValue,
                defenderType = selectedType.GetValueOrDefault()
            });
        }

        for (int slotIndex = 0; slotIndex < MaxSpellSlots; slotIndex++)
        {
            SpellDefinition selectedSpell = slotIndex < selectedSpells.Count ? selectedSpells[slotIndex] : null;
            armyData.slots.Add(new ArmySlotData
            {
                optionType = ArmyComposerOptionType.Spell,
                slotIndex = slotIndex,
                hasSelection = selectedSpell != null,
                spellType = selectedSpell != null ? selectedSpell.spellType : default(SpellType)
            });
        }

        for (int slotIndex = 0; slotIndex < MaxSpecialUnitSlots; slotIndex++)
        {
            DefenderDefinition selectedSpecialUnit = slotIndex < selectedSpecialUnits.Count ? selectedSpecialUnits[slotIndex] : null;
            armyData.slots.Add(new ArmySlotData
            {
                optionType = ArmyComposerOptionType.SpecialUnit,
                slotIndex = slotIndex,
                hasSelection = selectedSpecialUnit != null,
                defenderType = selectedSpecialUnit != null ? selectedSpecialUnit.type : default(DefenderType)
            });
        }

        armyData.slots.Add(new ArmySlotData
        {
            optionType = ArmyComposerOptionType.Aura,
            slotIndex = 0,
            hasSelection = selectedAura != null,
            auraType = selectedAura != null ? selectedAura.auraType : default(AuraType)
        });
    }

    /// <summary>
    /// Removes from the end, then pads with the same default value, so every added slot gets the
    /// identical entry.
    /// </summary>
    private static void ResizeList<T>(List<T> list, int count, T defaultValue)
    {
        while (list.Count > count)
        {
            list.RemoveAt(list.Count - 1);
        }
        while (list.Count < count)
        {
            list.Add(defaultValue);
        }
    }

    /// <summary>
    /// Returns the first catalog entry that is a special unit and unlocked. It is used as the
    /// default for new special-unit slots.
    /// </summary>
    private DefenderDefinition GetFirstUnlockedSpecialUnit()
    {
        for (int i = 0; i < defenderDefinitions.Count; i++)
        {
            DefenderDefinition definition = defenderDefinitions[i];
            if (definition != null && IsSpecialUnit(definition.type) && IsUnlocked(definition.type, research))
            {
                return definition;
            }
        }
        return null;
    }

    /// <summary>
    /// The arrow spell is preferred even if it is not first in the catalog; otherwise the first
    /// unlocked spell in catalog order is used.
    /// </summary>
    private SpellDefinition GetFirstUnlockedSpell()
    {
        SpellDefinition arrow = GetArrowSpellDefinition();
        if (IsSpellUnlocked(arrow, research))
        {
            return arrow;
        }

        for (int i = 0; i < spellDefinitions.Count; i++)
        {
            if (IsSpellUnlocked(spellDefinitions[i], research))
            {
                return spellDefinitions[i];
            }
        }
        return null;
    }

    private AuraDefinition GetFirstUnlockedAura()
    {
        for (int i = 0; i < auraDefinitions.Count; i++)
        {
            if (IsAuraUnlocked(auraDefinitions[i], research))
            {
                return auraDefinitions[i];
            }
        }
        return null;
    }

    private SpellDefinition GetArrowSpellDefinition()
    {
        for (int i = 0; i < spellDefinitions.Count; i++)
        {
            SpellDefinition spell = spellDefinitions[i];
            if (spell != null && spell.spellType == SpellType.ArrowSpell)
            {
                return spell;
            }
        }
        return null;
    }

    private SpellDefinition GetSpellDefinition(SpellType spellType)
    {
        for (int i = 0; i < spellDefinitions.Count; i++)
        {
            SpellDefinition definition = spellDefinitions[i];
            if (definition != null && definition.spellType == spellType)
            {
                return definition;
            }
        }
        return null;
    }

    private AuraDefinition GetAuraDefinition(AuraType auraType)
    {
        for (int i = 0; i < auraDefinitions.Count; i++)
        {
            AuraDefinition definition = auraDefinitions[i];
            if (definition != null && definition.auraType == auraType)
            {
                return definition;
            }
        }
        return null;
    }

    private static bool IsOptionInCategory(DefenderType type, ArmyComposerOptionType optionType)
    {
        return optionType == ArmyComposerOptionType.SpecialUnit ? IsSpecialUnit(type) : IsSelectable(type);
    }

    private static ArmyComposerOption CreateSelectedDefenderOption(DefenderDefinition definition, ArmyComposerOptionType optionType)
    {
        return definition != null ? new ArmyComposerOption(optionType, definition, true) : null;
    }

    /// <summary>
    /// Auras of unlisted types, or checked without research, count as locked.
    /// </summary>
    private static bool IsAuraUnlocked(AuraDefinition definition, ResearchData currentResearch)
    {
        if (definition == null || currentResearch == null)
        {
            return false;
        }

        switch (definition.auraType)
        {
            case AuraType.Strength:
                return currentResearch.GetBool(Research.StrengthAura);
            case AuraType.Heal:
                return currentResearch.GetBool(Research.HealAura);
            case AuraType.Full:
                return currentResearch.GetBool(Research.FullAura);
            default:
                return false;
        }
    }

    /// <summary>
    /// Spell types outside the three listed, or checks made without research, count as locked.
    /// </summary>
    private static bool IsSpellUnlocked(SpellDefinition definition, ResearchData currentResearch)
    {
        if (definition == null || currentResearch == null)
        {
            return false;
        }

        switch (definition.spellType)
        {
            case SpellType.ArrowSpell:
                return currentResearch.GetBool(Research.ArrowSpell);
            case SpellType.PoisonSpell:
                return currentResearch.GetBool(Research.PoisonSpell);
            case SpellType.FireSpell:
                return currentResearch.GetBool(Research.FireSpell);
            default:
                return false;
        }
    }

    /// <summary>
    /// The locale subscription lasts only while the component is enabled. A language switch raises
    /// PresentationChanged so the UI can reload localized names.
    /// </summary>
    private void OnEnable()
    {
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
    }

    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    private void OnSelectedLocaleChanged(UnityEngine.Localization.Locale locale)
    {
        PresentationChanged?.Invoke();
    }
}
