/*
 * Runs a placed trap that watches for units of the opposing faction and damages them when they
 * come within range. Update polls at detectionInterval while the trap is armed, collects targets
 * from the enemy or defender manager and sorts them nearest first. Trigger then either starts a
 * beam attack or hits up to maxTargets of them. Each successful activation spends one use; the
 * trap then rearms after a delay or, when uses run out, is consumed, possibly explodes, and
 * retires. Research is applied once in Start, through setters that keep the use count consistent,
 * and Lifetime expiry also retires the trap.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

[DisallowMultipleComponent]
[RequireComponent(typeof(AttackSource), typeof(Lifetime))]
public sealed class Trap : MonoBehaviour
{
	[Header("Type")]
	public TrapType trapType;

	[Header("Trigger")]
	[Min(0f)][SerializeField] private float range = 1.5f;
	[Min(1)][SerializeField] private int maxTargets = 1;
	[Min(1)][SerializeField] private int maxUses = 1;
	[Min(0f)][SerializeField] private float rearmDelay = 0.5f;
	[Min(0.01f)][SerializeField] private float detectionInterval = 0.1f;

	[Header("Feedback")]
	[Tooltip("Instantiated at the trap position whenever the trap activates.")]
	[SerializeField] private GameObject useEffectPrefab;
	[Min(0f)][SerializeField] private float useEffectLifetime = 3f;
	[SerializeField] private AudioResource useSound;
	[Min(0f)][SerializeField] private float destroyDelayAfterRetiring = 2f;

	/// <summary>
	/// Reused buffers, so detection allocates no new lists each poll.
	/// </summary>
	private readonly List<Enemy> enemiesInRange = new List<Enemy>(16);
	private readonly List<Defender> defendersInRange = new List<Defender>(16);
	private readonly List<Damagable> targets = new List<Damagable>(16);
	private readonly List<Damagable> beamTargets = new List<Damagable>(16);
	private AttackSource attackSource;
	private BeamAttack beamAttack;
	private Lifetime lifetime;
	private int remainingUses;
	private float nextDetectionTime;
	private float nextReadyTime;
	private float fireChance;
	private bool explodesWhenConsumed;
	private bool consumed;
	private bool activating;

	public int RemainingUses => remainingUses;
	/// <summary>
	/// Armed means not retired, no beam in progress and the rearm delay has elapsed.
	/// </summary>
	public bool IsArmed => !consumed && !activating && Time.time >= nextReadyTime;
	public float Range => range;
	public int MaxUses => maxUses;
	public AttackSource AttackSource => attackSource;

	private void Awake()
	{
		attackSource = GetComponent<AttackSource>();
		beamAttack = GetComponent<BeamAttack>();
		lifetime = GetComponent<Lifetime>();
	}

	private void OnEnable()
	{
		// Each enable starts with full uses and is ready immediately.
		remainingUses = maxUses;
		nextDetectionTime = Time.time;
		nextReadyTime = Time.time;
		consumed = false;
		activating = false;
		if (lifetime == null)
			lifetime = GetComponent<Lifetime>();
		// Subscribed here and removed in OnDisable, so a retired or disabled trap no longer reacts
		// to expiry.
		lifetime.Expired += HandleLifetimeExpired;
	}

	private void Start()
	{
		if (GameManager.Instance != null)
			TrapResearchApplicator.Apply(this, GameManager.Instance.research);
	}

	private void OnDisable()
	{
		if (lifetime != null)
			lifetime.Expired -= HandleLifetimeExpired;
	}

	public void SetRange(float value)
	{
		range = Mathf.Max(0f, value);
	}

	public void SetMaxUses(int value)
	{
		int previousMax = maxUses;
		maxUses = Mathf.Max(1, value);
		// Keeps the number of uses already spent. Max 2 with 1 left, raised to 4, leaves 3; the
		// count never goes below 0.
		remainingUses = Mathf.Max(0, remainingUses + maxUses - previousMax);
	}

	public void SetFireChance(float value)
	{
		fireChance = Mathf.Clamp01(value);
	}

	public void SetExplodesWhenConsumed(bool value)
	{
		explodesWhenConsumed = value;
	}

	private void Update()
	{
		// Polling only at detectionInterval limits spatial queries. A disarmed trap does not
		// advance the timer, so it checks again on the first frame it is armed.
		if (!IsArmed || Time.time < nextDetectionTime)
			return;

		nextDetectionTime = Time.time + detectionInterval;
		CollectTargets();

		if (targets.Count == 0)
			return;

		Trigger();
	}

	private void CollectTargets()
	{
		CollectTargets(range, targets);
	}

	/// <summary>
	/// Clears the result and fills it from the manager of the opposing faction; a missing manager
	/// leaves it empty.
	/// </summary>
	private void CollectTargets(float searchRange, List<Damagable> result)
	{
		result.Clear();
		if (attackSource.OpposingFaction == UnitFaction.Enemy)
		{
			if (EnemyManager.Instance == null)
				return;

			EnemyManager.Instance.GetEnemiesInRange(transform.position, searchRange, enemiesInRange);
			for (int i = 0; i < enemiesInRange.Count; i++)
				result.Add(enemiesInRange[i]);
		}
		else
		{
			if (DefenderManager.Instance == null)
				return;

			DefenderManager.Instance.GetDefendersInRange(transform.position, searchRange, defendersInRange);
			for (int i = 0; i < defendersInRange.Count; i++)
				result.Add(defendersInRange[i]);
		}

		result.Sort(CompareTargetDistance);
	}

	private int CompareTargetDistance(Damagable left, Damagable right)
	{
		float leftDistance = GetSqrDistance(left);
		float rightDistance = GetSqrDistance(right);
		return leftDistance.CompareTo(rightDistance);
	}

	private float GetSqrDistance(Damagable target)
	{
		// Targets without a transform sort last.
		if (!target.TryGetTransform(out Transform targetTransform))
			return float.PositiveInfinity;

		return (targetTransform.position - transform.position).sqrMagnitude;
	}

	private void Trigger()
	{
		if (beamAttack != null && beamAttack.CanExecuteFromTrap(attackSource, targets[0]))
		{
			// The search widens to cover every possible chain hop. With range 1.5, chainRange 2
			// and maxTargets 3 it reaches 1.5 + 2 × 2 = 5.5.
			float searchRange = range + Mathf.Max(0f, beamAttack.chainRange) * (Mathf.Max(1, beamAttack.maxTargets) - 1);
			CollectTargets(searchRange, beamTargets);
			StartCoroutine(TriggerBeam(targets[0]));
			return;
		}

		int hitTargets = 0;
		// Targets are tried nearest first until maxTargets succeed, and each one rolls
		// independently for fire.
		for (int i = 0; i < targets.Count && hitTargets < maxTargets; i++)
		{
			bool applyFire = fireChance > 0f && Random.value < fireChance;
			if (attackSource.TryDamage(targets[i], applyFire))
				hitTargets++;
		}

		// A use is spent only if at least one target was actually damaged.
		if (hitTargets == 0)
			return;

		PlayUseFeedback();
		remainingUses--;
		if (remainingUses <= 0)
			ConsumeTrap();
		else
			nextReadyTime = Time.time + rearmDelay;
	}

	private IEnumerator TriggerBeam(Damagable primaryTarget)
	{
		// Setting activating makes IsArmed false, so Update cannot trigger again while the beam
		// runs. The use is spent at the start of the beam, before its result is known.
		activating = true;
		PlayUseFeedback();
		remainingUses--;
		yield return beamAttack.ExecuteFromTrap(attackSource, primaryTarget, beamTargets);

		activating = false;
		if (remainingUses <= 0)
			ConsumeTrap();
		else
			nextReadyTime = Time.time + rearmDelay;
	}

	private void ConsumeTrap()
	{
		// Only Tesla traps with the explosion research flag explode; every other consumed trap
		// just retires.
		if (explodesWhenConsumed && trapType == TrapType.Tesla)
			ExplosionManager.Instance?.TriggerTeslaTrapExplosion(this);

		Retire();
	}

	public void Retire()
	{
		// The consumed flag makes repeated calls, from use, damage or lifetime, harmless.
		if (consumed)
			return;

		consumed = true;
		activating = false;
		Destroy(gameObject, destroyDelayAfterRetiring);
		// Deactivating hides the trap and stops its coroutines at once, while the delayed Destroy
		// removes the object later.
		gameObject.SetActive(false);
	}

	private void PlayUseFeedback()
	{
		if (useEffectPrefab != null)
		{
			GameObject effect = Instantiate(useEffectPrefab, transform.position, transform.rotation);
			if (useEffectLifetime > 0f)
				Destroy(effect, useEffectLifetime);
		}

		AudioManager.Instance?.PlayGameSound(useSound, false);
	}

	private void HandleLifetimeExpired()
	{
		Retire();
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		Gizmos.DrawWireSphere(transform.position, range);
	}

	private void OnValidate()
	{
		destroyDelayAfterRetiring = Mathf.Max(0f, destroyDelayAfterRetiring);
	}
}
