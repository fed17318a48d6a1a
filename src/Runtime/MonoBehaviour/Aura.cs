/*
 * Keeps a live list of units of one faction inside a radius, registering itself with each unit as
 * it enters and unregistering as it leaves or when the component is disabled. Each frame, Update
 * refreshes that list through the DefenderManager or EnemyManager range query. For a Heal aura, it
 * then heals the queried units every half second through TakeDamage. For Defender-targeting auras
 * the radius comes from research, or for a Banner aura under a Defender from that defender's
 * attack distance. The object's scale and the size property of a per-instance material both follow
 * the radius.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public class Aura : MonoBehaviour
{
    [SerializeField] private float detectionRange = 10f;
    /// <summary>
    /// Range that research multiplies; at zero the scale ratio in UpdateResearch falls back to 1.
    /// </summary>
    [SerializeField] private float baseDetectionRange;
    [SerializeField] private float scaleOffset = 0.8f;
    [SerializeField] private float removeCooldown;
    [FormerlySerializedAs("spellType")]
    [SerializeField] private AuraType auraType = AuraType.Strength;
    [SerializeField] private UnitFaction targetFaction;
    [SerializeField] private Material material;

    [Header("Healing Aura")]
    [SerializeField, Min(0)] private int baseHealingPerTick = 500;

    /// <summary>
    /// Units that accepted this aura through AddAffectingAura; a unit that refused is left out and
    /// is tried again on the next frame's query.
    /// </summary>
    private readonly List<FactionUnit> unitsInRange = new();
    /// <summary>
    /// Raw result of the latest range query, refilled every frame; TryHealingTick heals from this
    /// list, not from unitsInRange.
    /// </summary>
    private readonly List<FactionUnit> nearbyUnits = new();
    /// <summary>
    /// Reused query buffers so the per-frame lookups don't allocate new lists.
    /// </summary>
    private readonly List<Defender> nearbyDefenders = new();
    private readonly List<Enemy> nearbyEnemies = new();
    private static readonly int SizeProperty = Shader.PropertyToID("_Size");

    private float nextHealingTime;
    private const float HealingTickInterval = 0.5f;
    public AuraType AuraType => auraType;
    public UnitFaction TargetFaction => targetFaction;
    public float RemoveCooldown => removeCooldown;

    private void Awake()
    {
        CreateMaterialInstance();
        // Runs after CreateMaterialInstance so the size written by UpdateMaterialSize lands on the
        // copy and not the shared asset.
        UpdateResearch(GameManager.Instance != null ? GameManager.Instance.research : null);
        UpdateMaterialSize();
    }

    private void OnDestroy()
    {
        if (material != null)
            Destroy(material);
    }

    private void OnEnable()
    {
        // The first heal comes one interval after enabling, not at once.
        nextHealingTime = Time.time + HealingTickInterval;
    }

    private void Update()
    {
        UpdateUnitsInRange();
        TryHealingTick();
    }

    private void OnDisable()
    {
        // Unregisters from every tracked unit so none keeps an aura that has stopped updating;
        // clearing lets a later enable register them again.
        for (int i = 0; i < unitsInRange.Count; i++)
        {
            FactionUnit unit = unitsInRange[i];
            if (unit != null)
                unit.RemoveAffectingAura(this);
        }

        unitsInRange.Clear();
    }

    public void UpdateResearch(ResearchData research)
    {
        // Enemy-targeting auras keep their serialized detectionRange.
        if (targetFaction != UnitFaction.Defender)
            return;

        Defender sourceDefender = auraType == AuraType.Banner ? GetComponentInParent<Defender>() : null;
        if (sourceDefender != null)
            detectionRange = Mathf.Max(0f, sourceDefender.maxAttackDistance);
        else
            detectionRange = AuraResearchApplicator.ResolveAuraRange(baseDetectionRange, research);
        // Example: base 10 with AuraRange level 2 gives 10 × (1 + 1.0) = 20, so the scale becomes
        // 2 × 0.8 = 1.6.
        float rangeScale = baseDetectionRange > 0f ? detectionRange / baseDetectionRange : 1f;
        transform.localScale = Vector3.one * rangeScale * scaleOffset;
        UpdateMaterialSize();
    }

    private void UpdateMaterialSize()
    {
        if (material != null)
            material.SetFloat(SizeProperty, detectionRange);
    }

    private void CreateMaterialInstance()
    {
        if (material == null)
            return;

        // Works on a copy so SetFloat doesn't change the shared asset; OnDestroy destroys this
        // copy.
        material = Instantiate(material);
        Renderer renderer = GetComponentInChildren<Renderer>();
        if (renderer != null)
            renderer.sharedMaterial = material;
    }

    private void UpdateUnitsInRange()
    {
        GetTargetUnitsInRange(nearbyUnits);

        // Walks backwards so RemoveAt doesn't skip the next entry.
        for (int i = unitsInRange.Count - 1; i >= 0; i--)
        {
            FactionUnit unit = unitsInRange[i];
            if (unit == null || !nearbyUnits.Contains(unit))
            {
                if (unit != null)
                    unit.RemoveAffectingAura(this);
                unitsInRange.RemoveAt(i);
            }
        }

        for (int i = 0; i < nearbyUnits.Count; i++)
        {
            FactionUnit unit = nearbyUnits[i];
            if (unit == null || unitsInRange.Contains(unit))
                continue;

            if (unit.AddAffectingAura(this))
                unitsInRange.Add(unit);
        }
    }

    private void GetTargetUnitsInRange(List<FactionUnit> result)
    {
        result.Clear();

        if (targetFaction == UnitFaction.Defender)
        {
            if (DefenderManager.Instance == null)
                return;

            DefenderManager.Instance.GetDefendersInRange(transform.position, detectionRange, nearbyDefenders);
            for (int i = 0; i < nearbyDefenders.Count; i++)
                result.Add(nearbyDefenders[i]);
        }
        else
        {
            if (EnemyManager.Instance == null)
                return;

            EnemyManager.Instance.GetEnemiesInRange(transform.position, detectionRange, nearbyEnemies);
            for (int i = 0; i < nearbyEnemies.Count; i++)
                result.Add(nearbyEnemies[i]);
        }
    }

    private void TryHealingTick()
    {
        // Only Heal auras tick, at most once per HealingTickInterval.
        if (auraType != AuraType.Heal || Time.time < nextHealingTime)
            return;

        nextHealingTime = Time.time + HealingTickInterval;

        // Healing research applies only to Defender-targeting auras; others heal the base amount.
        ResearchData research = targetFaction == UnitFaction.Defender && GameManager.Instance != null
            ? GameManager.Instance.research
            : null;
        int resolvedHealing = AuraResearchApplicator.ResolveHealing(baseHealingPerTick, research);
        AttackInformation attackInformation = new(
            gameObject,
            false,
            resolvedHealing,
            false,
            0,
            false,
            DamageType.Healing);

        for (int i = 0; i < nearbyUnits.Count; i++)
        {
            FactionUnit unit = nearbyUnits[i];
            // nearbyUnits can hold units that died or changed since the query, so each one is
            // checked again.
            if (unit == null || !unit.IsAlive() || unit.Faction != targetFaction || unit.GetTransform() == null)
                continue;

            Vector2 attackDirection = unit.GetTransform().position - transform.position;
            // Avoids normalizing a zero vector when a unit stands at the aura's centre.
            if (attackDirection.sqrMagnitude <= 0.0001f)
                attackDirection = Vector2.right;

            unit.TakeDamage(resolvedHealing, attackDirection.normalized, AttackType.Normal, 0f, attackInformation);
        }
    }
}
