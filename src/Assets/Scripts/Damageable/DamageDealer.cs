/*
 * Identifies what dealt damage by its kind and a type number taken from the source's defender,
 * tower layer or spell type; the beam uses 0. TryFromSource builds a dealer from a damage source,
 * and the icon and name lookups turn it back into display data through an ArmyComposer or Tower.
 * Equality and hashing use only kind and type number, so dealers from different sources of the
 * same type share one dictionary key.
 */
using System;
using UnityEngine;

// Who dealt damage, for the damage breakdown: dealers of the same kind and type are equal.
public sealed class DamageDealer : IEquatable<DamageDealer>
{
    public enum DealerKind
    {
        Defender,
        TowerLayer,
        Spell,
        Beam
    }

    private DamageDealer(DealerKind kind, int typeId)
    {
        Kind = kind;
        // Private, so every dealer comes from TryFromSource, whose checks fix which type enum
        // TypeId belongs to.
        TypeId = typeId;
    }

    public DealerKind Kind { get; }
    public int TypeId { get; }
    public bool IsBeam => Kind == DealerKind.Beam;

    public static bool TryFromSource(UnityEngine.Object source, out DamageDealer dealer)
    {
        dealer = null;
        // A component source is reduced to its GameObject; anything else that is not a GameObject
        // gives false.
        GameObject sourceObject = source is Component component ? component.gameObject : source as GameObject;
        if (sourceObject == null)
        {
            return false;
        }

        // The checks run in this order, so an object with both a Defender and a TowerLayer counts
        // as a defender. A spell without a definition produces no dealer.
        if (sourceObject.TryGetComponent(out Defender defender))
        {
            dealer = new DamageDealer(DealerKind.Defender, (int)defender.defenderType);
        }
        else if (sourceObject.TryGetComponent(out TowerLayer towerLayer))
        {
            dealer = new DamageDealer(DealerKind.TowerLayer, (int)towerLayer.layerType);
        }
        else if (sourceObject.TryGetComponent(out OrbitalLaser _))
        {
            dealer = new DamageDealer(DealerKind.Beam, 0);
        }
        else if (sourceObject.TryGetComponent(out CursorPlacedSpell spell) && spell.Definition != null)
        {
            dealer = new DamageDealer(DealerKind.Spell, (int)spell.Definition.spellType);
        }

        return dealer != null;
    }

    public bool TryGetDefenderType(out DefenderType defenderType)
    {
        // The cast is made whatever the kind; the output means something only when the method
        // returns true.
        defenderType = (DefenderType)TypeId;
        return Kind == DealerKind.Defender;
    }

    public bool TryGetTowerLayerType(out TowerLayerType layerType)
    {
        layerType = (TowerLayerType)TypeId;
        return Kind == DealerKind.TowerLayer;
    }

    public bool TryGetSpellType(out SpellType spellType)
    {
        spellType = (SpellType)TypeId;
        return Kind == DealerKind.Spell;
    }

    public Sprite GetIcon(ArmyComposer armyComposer, Tower tower)
    {
        switch (Kind)
        {
            case DealerKind.Defender:
                DefenderDefinition definition = armyComposer != null ? armyComposer.GetDefinition((DefenderType)TypeId) : null;
                return definition != null ? definition.icon : null;
            case DealerKind.Spell:
                SpellDefinition spell = FindSpellDefinition(armyComposer);
                return spell != null ? spell.icon : null;
            case DealerKind.TowerLayer:
                // The icon is the sprite of the first tower layer of this type; Beam and unknown
                // kinds have no icon.
                TowerLayer layer = tower != null ? tower.layers.Find(candidate => candidate != null && (int)candidate.layerType == TypeId) : null;
                SpriteRenderer spriteRenderer = layer != null ? layer.GetComponent<SpriteRenderer>() : null;
                return spriteRenderer != null ? spriteRenderer.sprite : null;
            default:
                return null;
        }
    }

    public string GetDisplayName(ArmyComposer armyComposer)
    {
        switch (Kind)
        {
            case DealerKind.Defender:
                return armyComposer != null
                    ? armyComposer.GetLocalizedDisplayName((DefenderType)TypeId)
                    : DefenderDefinition.GetFallbackName((DefenderType)TypeId);
            case DealerKind.Spell:
                SpellDefinition spell = FindSpellDefinition(armyComposer);
                // Without a matching definition, the spell type name is shown.
                return spell != null ? spell.GetLocalizedName() : ((SpellType)TypeId).ToString();
            case DealerKind.Beam:
                return LocalizationHelper.GetLocalizedString("spell.astralbeam");
            default:
                // Tower layers have no localized name here and fall back to ToString, which gives
                // the layer type name followed by "Tower".
                return ToString();
        }
    }

    private SpellDefinition FindSpellDefinition(ArmyComposer armyComposer)
    {
        if (armyComposer == null)
        {
            return null;
        }

        // The first definition whose spell type matches is used.
        foreach (SpellDefinition spell in armyComposer.SpellDefinitions)
        {
            if (spell != null && (int)spell.spellType == TypeId)
            {
                return spell;
            }
        }

        return null;
    }

    public bool Equals(DamageDealer other)
    {
        return other != null && Kind == other.Kind && TypeId == other.TypeId;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as DamageDealer);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Kind, TypeId);
    }

    public override string ToString()
    {
        // Gives an unlocalized name; the fallback arm covers Beam.
        return Kind switch
        {
            DealerKind.Defender => ((DefenderType)TypeId).ToString(),
            DealerKind.TowerLayer => (TowerLayerType)TypeId + " Tower",
            DealerKind.Spell => ((SpellType)TypeId).ToString(),
            _ => "Astral Beam"
        };
    }
}
