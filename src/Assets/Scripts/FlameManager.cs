/*
 * Spawns flame traps in response to combat events: burning enemies, popcorn explosions, astral
 * beams and pyromancer attacks. Three of the four entry points require a research flag from
 * GameManager. All of them end in a static Spawn that instantiates a Trap prefab and, if it has an
 * AttackSource, sets the faction it fights for. Astral beam flames can use their own prefab, carry
 * a credited source and are recoloured. The instance registers itself in Awake, and the last one
 * to wake wins.
 */
using UnityEngine;

public sealed class FlameManager : MonoBehaviour
{
    public static FlameManager Instance { get; private set; }

    [Header("Flame Trap")]
    [SerializeField] private Trap flameTrapPrefab;

    [Header("Astral Beam Trail")]
    [Tooltip("Optional dedicated prefab. Falls back to the standard flame trap.")]
    [SerializeField] private Trap astralBeamFlameTrapPrefab;
    /// <summary>
    /// The chance per pyromancer attack that a ground fire appears, compared against Random.value
    /// in TrySpawnInPyromancerCone.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float pyroGroundFireChance = 0.2f;
    [SerializeField] private Color astralBeamFlameColor =
        new Color(0.65f, 0.25f, 1f, 1f);

    private void Awake()
    {
        Instance = this;
    }

    public void TrySpawnFromBurningEnemy(Vector3 position)
    {
        if (!HasResearch(Research.LingeringFire))
        {
            return;
        }

        Spawn(position);
    }

    /// <summary>
    /// Spawns three flames at random points within the explosion radius. A negative radius counts
    /// as zero, which stacks all three at the centre.
    /// </summary>
    public void SpawnFromPopcornExplosion(Vector3 position, float radius)
    {
        if (!HasResearch(Research.LingeringFire))
        {
            return;
        }

        for (int i = 0; i < 3; i++)
        {
            Vector2 offset = Random.insideUnitCircle * Mathf.Max(0f, radius);
            Spawn(position + (Vector3)offset);
        }
    }

    public void SpawnFromAstralBeam(
        Vector3 position,
        UnitFaction targetFaction,
        Object creditedSource = null)
    {
        Trap prefab = astralBeamFlameTrapPrefab != null
            ? astralBeamFlameTrapPrefab
            : flameTrapPrefab;
        // The flame fights for the side opposite the beam's target. An Enemy target gives Defender
        // flames, and any other target gives Enemy flames.
        UnitFaction sourceFaction = targetFaction == UnitFaction.Enemy
            ? UnitFaction.Defender
            : UnitFaction.Enemy;
        Trap flame = Spawn(prefab, position, sourceFaction);
        if (flame == null)
        {
            return;
        }

        if (flame.TryGetComponent(out
            AttackSource source))
        {
            source.SetCreditedSource(
                creditedSource);
        }

        flame.name = "Astral Beam Flame Trap";

        // Inactive children are included so that every particle system gets recoloured. Writing to
        // the MainModule copy updates its particle system.
        ParticleSystem[] particles = flame
            .GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem particle in particles)
        {
            ParticleSystem.MainModule main = particle.main;
            main.startColor = astralBeamFlameColor;
        }
    }

    public void TrySpawnInPyromancerCone(
        Unit attacker,
        Vector3 origin,
        Vector2 target,
        float length,
        float width)
    {
        // Only a Pyromancer defender with PyroGroundFire research gets a roll, and the roll passes
        // when Random.value is below pyroGroundFireChance.
        if (!(attacker is Defender pyromancer)
            || pyromancer.defenderType != DefenderType.Pyromancer
            || !HasResearch(Research.PyroGroundFire)
            || Random.value >= pyroGroundFireChance)
        {
            return;
        }

        Vector2 origin2 = origin;
        Vector2 direction = target - origin2;
        direction = direction.sqrMagnitude > 0.0001f
            ? direction.normalized
            : Vector2.right;
        Vector2 side = new Vector2(-direction.y, direction.x);
        float distance = Random.Range(0f, Mathf.Max(0f, length));
        // The cone widens linearly from the origin, allowing half the width scaled by how far
        // along the length the point lies. Length 4, width 2 and distance 2 allow offsets up to
        // ±0.5. Zero length allows no sideways offset.
        float maxOffset = Mathf.Max(0f, width) * 0.5f
                          * (length > 0f ? distance / length : 0f);
        Vector2 point = origin2 + direction * distance
                        + side * Random.Range(-maxOffset, maxOffset);
        Spawn(point);
    }

    /// <summary>
    /// Research-driven flames always use the standard prefab and fight for the Defender side.
    /// </summary>
    private void Spawn(Vector3 position)
    {
        Spawn(
            flameTrapPrefab,
            position,
            UnitFaction.Defender);
    }

    private static Trap Spawn(
        Trap prefab,
        Vector3 position,
        UnitFaction sourceFaction)
    {
        // A missing prefab returns null, which SpawnFromAstralBeam checks before customizing the
        // flame.
        if (prefab == null) { return null; }
        Trap flame = Object.Instantiate(
            prefab,
            position,
            Quaternion.identity);

        if (flame.TryGetComponent(out
            AttackSource source))
        {
            source.SetFaction(sourceFaction);
        }

        return flame;
    }

    /// <summary>
    /// Returns false when GameManager or its research is absent, so the gated spawns do nothing
    /// without research data.
    /// </summary>
    private static bool HasResearch(Research research)
    {
        return GameManager.Instance != null
               && GameManager.Instance.research != null
               &&
               GameManager.Instance.research
                   .GetBool(research);
    }
}
