/*
 * Turns research levels into trap stat changes from a table that maps each trap type to the
 * research, stat and per-level amount that affect it. Apply runs from Trap.Start and adjusts
 * range, damage, uses and fire chance through the trap's setters. Flame and Tesla traps get
 * special handling before the table is consulted. TryGetStatChange reports one research's
 * per-level effect, including the target-dummy research applied in TargetableTrap, and
 * DamageReflectionPerLevel is shared with that class.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TrapResearchApplicator
{
	private readonly struct Modifier
	{
		public readonly Research research;
		public readonly DefenderStat stat;
		public readonly float amountPerLevel;
		public readonly AmountType amountType;

		public Modifier(Research research, DefenderStat stat, float amountPerLevel, AmountType amountType = AmountType.Flat)
		{
			this.research = research;
			this.stat = stat;
			this.amountPerLevel = amountPerLevel;
			this.amountType = amountType;
		}
	}

	private enum AmountType { Flat, Percentage }

	public const float DamageReflectionPerLevel = 0.2f;

	// Single source of truth for how a trap's stats are modified by research.
	// Dummy stats are handled in TargetableTrap.
	private static readonly Dictionary<TrapType, Modifier[]> ModifiersByType = new()
	{
		[TrapType.Spike] = new Modifier[]
		{
			new(Research.SpikeTrapRange,    DefenderStat.AttackRange, 0.5f),
			new(Research.SpikeTrapDamage,   DefenderStat.Damage,      100f),
			new(Research.SpikeTrapExtraUse, DefenderStat.Uses,        1f),
		},
		[TrapType.Bomb] = new Modifier[]
		{
			new(Research.BombTrapRange,     DefenderStat.AttackRange, 0.5f),
			new(Research.BombTrapDamage,    DefenderStat.Damage,      100f),
			new(Research.BombTrapFireChance,DefenderStat.FireChance,  0.2f,  AmountType.Percentage),
		},
		[TrapType.Dummy] = System.Array.Empty<Modifier>(),
		[TrapType.Tesla] = new Modifier[]
		{
			new(Research.ElectroDamage,     DefenderStat.Damage,     100f),
			new(Research.TeslaTrapExtraUse, DefenderStat.Uses,       1f),
		},
	};

	/// <summary>
	/// Returns the first table match found while enumerating. ElectroDamage reports 100 flat here,
	/// unlike the tower table. Amounts are per level and unsigned.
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
				amount = modifier.amountPerLevel;
				percentage = modifier.amountType == AmountType.Percentage;
				return true;
			}
		}

		// Dummy research is missing from the table because the Dummy row is empty. It is reported
		// here in the form TargetableTrap applies it: +100% max health per level, plus the
		// reflection fraction per level.
		if (research == Research.TargetDummyHealth)
		{
			stat = DefenderStat.MaxHealth;
			amount = 1f;
			percentage = true;
			return true;
		}

		if (research == Research.TargetDummyReflectDamage)
		{
			stat = DefenderStat.DamageReflection;
			amount = DamageReflectionPerLevel;
			percentage = true;
			return true;
		}

		stat = DefenderStat.Damage;
		amount = 0f;
		percentage = false;
		return false;
	}

	public static void Apply(Trap trap, ResearchData research)
	{
		if (trap == null || research == null)
			return;

		// Flame traps always ignite.
		if (trap.trapType == TrapType.Flame)
		{
			trap.SetFireChance(1f);
			return;
		}

		// A consumed tesla trap may explode.
		if (trap.trapType == TrapType.Tesla)
		{
			// Tesla continues on to its table row after setting the flag.
			trap.SetExplodesWhenConsumed(research.GetBool(Research.TeslaTrapExplosion));
		}

		if (!ModifiersByType.TryGetValue(trap.trapType, out Modifier[] modifiers))
			return;

		foreach (Modifier modifier in modifiers)
		{
			int level = research.GetLevel(modifier.research);
			ApplyModifier(trap, modifier, level);
		}
	}

	private static void ApplyModifier(Trap trap, Modifier modifier, int level)
	{
		// Level 0 gives 0, so every stat keeps its current value.
		float amount = modifier.amountPerLevel * level;

		switch (modifier.stat)
		{
			case DefenderStat.AttackRange:
				// Range stays a float. Spike range at level 2 goes from 1.5 to 2.5.
				trap.SetRange(ApplyIncrease(trap.Range, amount, modifier.amountType));
				break;
			case DefenderStat.Damage:
				if (trap.AttackSource != null)
					trap.AttackSource.SetDamage(ApplyIncrease(trap.AttackSource.Damage, amount, modifier.amountType));
				break;
			case DefenderStat.Uses:
				// An extra use also adds a remaining use through SetMaxUses.
				trap.SetMaxUses(ApplyIncrease(trap.MaxUses, amount, modifier.amountType));
				break;
			case DefenderStat.FireChance:
				// Fire chance is set to the level's amount rather than added to a previous value,
				// and SetFireChance clamps it. Level 3 gives 0.6, and level 6 (1.2) is capped at
				// 1.
				trap.SetFireChance(amount);
				break;
		}
	}

	private static int ApplyIncrease(int current, float amount, AmountType amountType)
	{
		return amountType == AmountType.Percentage
			? Mathf.RoundToInt(current * (1f + amount))
			: current + Mathf.RoundToInt(amount);
	}

	/// <summary>
	/// Float overload for range, so fractional steps such as 0.5 are not rounded away.
	/// </summary>
	private static float ApplyIncrease(float current, float amount, AmountType amountType)
	{
		return amountType == AmountType.Percentage
			? current * (1f + amount)
			: current + amount;
	}
}
