/*
 * Builds one spell instance per composer slot under this object, wires each to its spell bar
 * indicator and casts slots on input. Init first calls EndRound to clear the previous round. It
 * then reads each slot's selected definition and initialises the matching indicator even when the
 * slot is empty. A spell is instantiated only when the definition has a prefab. StartCooldowns and
 * Update work on whatever Init stored and skip empty slots, and EndRound destroys the instances
 * and nulls every slot.
 */
using UnityEngine;

/// <summary>
/// Creates the spells picked in the army composer for a run, binds them to the spell bar
/// and casts spell slot N at the cursor when its input action is pressed.
/// </summary>
public class SpellManager : MonoBehaviour
{
    /// <summary>
    /// Update reads entry i for each filled slot i, so this needs an entry for every index of
    /// spells.
    /// </summary>
    private static readonly InputManager.UIInputAction[] SlotActions =
    {
        InputManager.UIInputAction.SpellSlot1,
        InputManager.UIInputAction.SpellSlot2,
        InputManager.UIInputAction.SpellSlot3
    };

    private readonly CursorPlacedSpell[] spells = new CursorPlacedSpell[ArmyComposer.MaxSpellSlots];
    private SpellBarUI spellBar;

    public void Init(ResearchData research, ArmyComposer armyComposer)
    {
        EndRound();
        if (spellBar == null)
        {
            // Looked up once and cached; including inactive objects lets a hidden bar still be
            // found.
            spellBar = FindAnyObjectByType<SpellBarUI>(FindObjectsInactive.Include);
        }

        for (int i = 0; i < spells.Length; i++)
        {
            // Slots at or past SpellSlotCount, or all slots when there is no composer, get a null
            // definition. The indicator is still initialised with that null.
            SpellDefinition definition = armyComposer != null && i < armyComposer.SpellSlotCount
                ? armyComposer.GetSelectedSpell(i)
                : null;
            SpellIndicatorUI indicator = spellBar != null ? spellBar.GetSpellIndicator(i) : null;
            indicator?.Initialize(definition);
            // An empty slot or a definition without a prefab leaves spells[i] null, which every
            // other method skips.
            if (definition == null || definition.prefab == null)
            {
                continue;
            }

            CursorPlacedSpell spell = Instantiate(definition.prefab, transform);
            spell.ApplyDefinition(definition);
            spell.SetCooldownUI(indicator != null ? indicator.SpellCooldown : null);
            spell.Init(research);
            spells[i] = spell;
        }
    }

    public void StartCooldowns()
    {
        foreach (CursorPlacedSpell spell in spells)
        {
            spell?.StartCooldown();
        }
    }

    public void EndRound()
    {
        for (int i = 0; i < spells.Length; i++)
        {
            if (spells[i] != null)
            {
                Destroy(spells[i].gameObject);
            }

            spells[i] = null;
        }
    }

    private void Update()
    {
        if (InputManager.Instance == null)
        {
            return;
        }

        for (int i = 0; i < spells.Length; i++)
        {
            if (spells[i] != null && InputManager.Instance.WasActionPressedThisFrame(SlotActions[i]))
            {
                spells[i].Activate();
            }
        }
    }
}
