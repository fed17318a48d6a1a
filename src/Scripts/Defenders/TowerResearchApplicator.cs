/*
 * Turns research levels into tower stat changes, using one table that lists, for each tower layer
 * type, which research moves which stat and by how much per level. Apply looks up the layer's row,
 * reads each research level from the ResearchData and writes the scaled change straight into the
 * TowerLayer's fields. TryGetStatChange reads the same table without a tower, reporting the
 * per-level change of one research. The table is the only shared state, and it is never modified
 * after initialisation.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TowerResearchApplicator
{
	/// <summary>
	/// One table entry. A negative baseValue means "start from the layer's current value"; zero or
	/// more replaces that starting point for Damage, so the result does not depend on the layer's
	/// own damage.
	/// </summary>
	private readonly struct Modifier
	{
		public readonly Research research;
		public readonly DefenderStat stat;
		public readonly float amountPerLevel;
		public readonly AmountType amountType;
		public readonly int baseValue;

		public Modifier(Research research, DefenderStat stat, float amountPerLevel,
			AmountType amountType = AmountType.Flat, int baseValue = -1)
		{
			this.research = research;
			this.stat = stat;
			this.amountPerLevel = amountPerLevel;
			this.amountType = amountType;
			this.baseValue = baseValue;
		}
	}

	private enum AmountType { Flat, Percentage }

	// Single source of truth for how a tower's stats are modified by research.
	// Editing an upgrade's effect is a one-line change here.
	private static readonly Dictionary<TowerLayerType, Modifier[]> ModifiersByType = new()
	{
		[TowerLayerType.Arrow] = new Modifier[]
		{
			new(Research.TowerShotDamage,  DefenderStat.Damage,                300f),
			new(Research.TowerShotSpeed,   DefenderStat.AttackCooldown,        0.5f,  AmountType.Percentage),
			new(Research.TowerExtraShot,   DefenderStat.ProjectileCount,       1f),
		},
		[TowerLayerType.Canon] = new Modifier[]
		{
			new(Research.TowerShotDamage,  DefenderStat.Damage,                600f),
			new(Research.TowerShotSpeed,   DefenderStat.AttackCooldown,        0.5f,  AmountType.Percentage),
		},
		[TowerLayerType.Orb] = new Modifier[]
		{
			new(Research.TeslaTowerSpeed,  DefenderStat.AttackCooldown,        0.5f,  AmountType.Percentage),
			new(Research.ElectroTargets,   DefenderStat.Targets,               1f),
			new(Research.ElectroDamage,    DefenderStat.Damage,                0.2f,  AmountType.Percentage, 300),
		},
		[TowerLayerType.Spikes] = new Modifier[]
		{
			new(Research.TowerSpikeDamage, DefenderStat.Damage,                100f),
		},
	};

	/// <summary>
	/// Reports the per-level effect of a research by returning the first table entry with that
	/// research found while enumerating the dictionary. A research that appears under several tower
	/// types, such as TowerShotDamage at 300 and 600, reports only that first entry's amount.
	/// AttackCooldown amounts are negated so that a speed research reads as a cooldown reduction.
	/// Unknown research returns false with neutral out values.
	/// </summary>
	public static bool TryGetStatChange(Research research, out DefenderStat stat, out float amount, out bool percentage)
	{
		foreach (Modifier[] modifiers in ModifiersByType.Values)
		{
			foreach (Modifier modifier in modifiers)
			{
				if (modifier.research != research)
					continue;

				stat = modifier.stat;
				amount = modifier.stat == DefenderStat.AttackCooldown
					? -modifier.amountPerLevel
					: modifier.amountPerLevel;
				percentage = modifier.amountType == AmountType.Percentage;
				return true;
			}
		}

		stat = DefenderStat.Damage;
		amount = 0f;
		percentage = false;
		return false;
	}

	/// <summary>
	/// Does nothing for null input or a layer type with no row. It reads and overwrites the layer's
	/// current fields, so each call applies the increases again on top of the previous result.
	/// </summary>
	public static void Apply(TowerLayer towerLayer, ResearchData research)
	{
		if (towerLayer == null || research == null)
			return;

		if (!ModifiersByType.TryGetValue(towerLayer.layerType, out Modifier[] modifiers))
			return;

		foreach (Modifier modifier in modifiers)
		{
			int level = research.GetLevel(modifier.research);
			ApplyModifier(towerLayer, modifier, level);
		}
	}

	private static void ApplyModifier(TowerLayer towerLayer, Modifier modifier, int level)
	{
		// The amount scales linearly with level, and level 0 gives an amount of 0, which leaves
		// every stat unchanged.
		float amount = modifier.amountPerLevel * level;

		switch (modifier.stat)
		{
			case DefenderStat.Damage:
				// Example: Orb ElectroDamage at level 2 gives 0.4, so damage becomes round(300 ×
				// 1.4) = 420 whatever the layer had. An Arrow at level 3 of TowerShotDamage adds
				// 900 to its current damage.
				int baseDamage = modifier.baseValue >= 0 ? modifier.baseValue : towerLayer.damage;
				towerLayer.damage = ApplyIncrease(baseDamage, amount, modifier.amountType);
				break;
			case DefenderStat.AttackCooldown:
				// Dividing by 1 + amount raises the attack rate by amount × 100%. At level 2 with
				// 0.5 per level the divisor is 2, so the cooldown halves.
				towerLayer.attackCooldown /= 1f + amount;
				break;
			case DefenderStat.ProjectileCount:
				// ProjectileCount and Targets count from 1 rather than from the current value.
				// Level 2 of TowerExtraShot therefore yields 1 + 2 = 3.
				towerLayer.SetProjectileCount(ApplyIncrease(1, amount, modifier.amountType));
				break;
			case DefenderStat.Targets:
				towerLayer.targets = ApplyIncrease(1, amount, modifier.amountType);
				break;
		}
	}

	/// <summary>
	/// Percentage scales the value and rounds it, while Flat rounds only the added amount.
	/// Mathf.RoundToInt sends .5 to the even integer.
	/// </summary>
	private static int ApplyIncrease(int current, float amount, AmountType amountType)
	{
		return amountType == AmountType.Percentage
			? Mathf.RoundToInt(current * (1f + amount))
			: current + Mathf.RoundToInt(amount);
	}
}
