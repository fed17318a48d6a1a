/*
 * Fires one or more chained beams: each beam starts on a primary target and hops greedily to the
 * nearest live target within chainRange, up to a per-chain cap, with damage shrinking by
 * damageMultiplierPerJump on each hop. Execute (attacking unit) and ExecuteFromTrap (trap source)
 * both fill the shared chain lists through ClearChainData and AppendTargetChain. They then run
 * CreateBeamLinks, UpdateBeamLinks and DamageChain in that order, keep redrawing for duration
 * seconds, and destroy the segments. chainTargets, chainTransforms and chainPositions are parallel
 * lists indexed alike, and chainStartIndices marks where each beam's chain begins so that drawing
 * and damage restart from the origin there.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BeamAttack : UnitAttackBehaviour
{
    [Header("Damage")]
    [Min(0f)] public float damageMultiplier = 1f;
    [Range(0f, 1f)] public float damageMultiplierPerJump = 1f;
    [Min(0f)] public float knockbackMultiplier;
    public AttackType damageType;

    [Header("Chain")]
    [Min(1)] public int maxTargets = 3;
    [Min(0f)] public float chainRange = 2.5f;

    [Header("Beam")]
    [Min(1)] public int beamCount = 1;
    [Min(0f)] public float duration = 0.25f;
    [Tooltip("Optional beam origin. Defaults to the attacking unit's position.")]
    public Transform beamOrigin;
    [Tooltip("Keep every beam link attached to moving targets for its full duration.")]
    public bool trackTargets = true;
    [Tooltip("A prefab containing RetroBeamStatic, such as a Retro Arsenal static beam prefab.")]
    public RetroArsenal.RetroBeamStatic beamPrefab;

    /// <summary>
    /// Units gathered by CollectUnitCandidates on the unit path; cleared and refilled on each
    /// Execute and used both for extra primaries and for chain hops.
    /// </summary>
    private readonly List<Damagable> candidates = new List<Damagable>(16);
    /// <summary>
    /// Every target of every chain in this attack, in chain order; chainTransforms and
    /// chainPositions hold the matching transform and last known position at the same index.
    /// </summary>
    private readonly List<Damagable> chainTargets = new List<Damagable>(8);
    private readonly List<Transform> chainTransforms = new List<Transform>(8);
    private readonly List<Vector3> chainPositions = new List<Vector3>(8);
    /// <summary>
    /// Segments made by CreateBeamLinks; UpdateBeamLinks pairs activeBeams[i] with chain entry i.
    /// </summary>
    private readonly List<RetroBeamChainSegment> activeBeams = new List<RetroBeamChainSegment>(8);
    /// <summary>
    /// The first target of each beam; also passed to AppendTargetChain as the reserved list so one
    /// beam's chain does not hop onto another beam's primary.
    /// </summary>
    private readonly List<Damagable> beamPrimaryTargets = new List<Damagable>(4);
    /// <summary>
    /// Index in chainTargets where each beam's chain starts, in ascending order.
    /// </summary>
    private readonly List<int> chainStartIndices = new List<int>(4);

    public override int GetProjectileCount(int fallback)
    {
        // Ignores fallback and reports the configured beam count, never less than 1.
        return Mathf.Max(1, beamCount);
    }

    public override void SetProjectileCount(int count)
    {
        beamCount = Mathf.Max(1, count);
    }

    private void OnDisable()
    {
        // Removes beam segments still on screen if the component is disabled while an attack is
        // showing them.
        DestroyActiveBeams();
    }

    public override bool CanExecute(Unit attacker, Vector3 targetPoint, bool hasTarget, float maxRangeBonus = 0f)
    {
        // A prefab with a line renderer is required before the base range checks are even
        // consulted.
        return beamPrefab != null &&
               beamPrefab.beamLineRendererPrefab != null &&
               base.CanExecute(attacker, targetPoint, hasTarget, maxRangeBonus);
    }

    public override IEnumerator Execute(UnitAttackContext context)
    {
        if (!TryGetLiveTarget(context.targetDamagable, out Transform _))
            yield break;

        Vector3 origin = GetOrigin(context);
        // Per-chain cap including the attacker's extra targets, e.g. maxTargets 3 and
        // attacker.targets 2 give 4 links per chain.
        int resolvedMaxTargets = GetResolvedMaxTargets(context.attacker);

        // Candidates must be collected first, because BuildBeamPrimaryTargets picks extra
        // primaries from them.
        CollectUnitCandidates(context, origin);
        BuildBeamPrimaryTargets(context.targetDamagable, context.projectileCount, origin);
        ClearChainData();

        // chainTargets is shared across beams and checked in AppendTargetChain, so a target
        // appears in at most one chain.
        for (int i = 0; i < beamPrimaryTargets.Count; i++)
            AppendTargetChain(beamPrimaryTargets[i], candidates, resolvedMaxTargets, beamPrimaryTargets);

        if (chainTargets.Count == 0)
            yield break;

        // Damage is dealt once, right after the segments are placed; the loop below only redraws
        // them.
        CreateBeamLinks();
        UpdateBeamLinks(origin);
        DamageChain(origin, context.damage, context.attacker.knockbackStrength, context.attackInformation);

        float elapsed = 0f;
        // Stops early if the attacker dies; the segments are then destroyed below.
        while (elapsed < duration && IsAttackerAlive(context))
        {
            elapsed += Time.deltaTime;
            // With trackTargets off, the segments stay where the first UpdateBeamLinks placed
            // them.
            if (trackTargets)
                UpdateBeamLinks(GetOrigin(context));

            yield return null;
        }

        DestroyActiveBeams();
    }

    public bool CanExecuteFromTrap(AttackSource source, Damagable target)
    {
        // Unlike CanExecute, no range check is made; the component must be active and enabled and
        // the target alive.
        return isActiveAndEnabled &&
               source != null &&
               beamPrefab != null &&
               beamPrefab.beamLineRendererPrefab != null &&
               TryGetLiveTarget(target, out Transform _);
    }

    /// <summary>
    /// Trap path: builds a single chain with no reserved list and no attacker bonus, taking hop
    /// candidates from the caller's availableTargets.
    /// </summary>
    public IEnumerator ExecuteFromTrap(AttackSource source, Damagable target, IReadOnlyList<Damagable> availableTargets)
    {
        if (!CanExecuteFromTrap(source, target))
            yield break;

        Vector3 origin = beamOrigin != null ? beamOrigin.position : source.transform.position;
        ClearChainData();
        AppendTargetChain(target, availableTargets, Mathf.Max(1, maxTargets));

        if (chainTargets.Count == 0)
            yield break;

        CreateBeamLinks();
        UpdateBeamLinks(origin);
        DamageChain(origin, source.Damage, source.KnockbackStrength, source.CreateAttackInformation(false));

        float elapsed = 0f;
        // Ends early when the source is destroyed or disabled.
        while (elapsed < duration && source != null && source.isActiveAndEnabled)
        {
            elapsed += Time.deltaTime;
            if (trackTargets)
            {
                Vector3 liveOrigin = beamOrigin != null ? beamOrigin.position : source.transform.position;
                UpdateBeamLinks(liveOrigin);
            }

            yield return null;
        }

        DestroyActiveBeams();
    }

    /// <summary>
    /// Fills candidates with the units the attacker can reach within the whole possible chain
    /// length.
    /// </summary>
    private void CollectUnitCandidates(UnitAttackContext context, Vector3 origin)
    {
        candidates.Clear();

        if (context.attacker == null || !TryGetLiveTarget(context.targetDamagable, out Transform targetTransform))
            return;

        // Distance to the primary plus every hop at full range, e.g. target 4 units away,
        // chainRange 2.5 and 4 links: 4 + 2.5 * 3 = 11.5. Vector2.Distance ignores z.
        float collectionRange = Vector2.Distance(origin, targetTransform.position) +
                                chainRange * (GetResolvedMaxTargets(context.attacker) - 1);
        context.attacker.CollectAttackTargets(collectionRange, candidates);
    }

    private int GetResolvedMaxTargets(Unit attacker)
    {
        // Only targets beyond the first add to the cap; attacker.targets of 1 or less adds
        // nothing.
        int sharedTargetBonus = attacker != null ? Mathf.Max(0, attacker.targets - 1) : 0;
        return Mathf.Max(1, maxTargets + sharedTargetBonus);
    }

    /// <summary>
    /// Starts with the given target if alive, then repeatedly adds the live unused candidate
    /// nearest the origin (squared XY distance) until requestedBeamCount primaries exist or no
    /// candidate is left. If the given target is dead, all primaries come from the candidates.
    /// </summary>
    private void BuildBeamPrimaryTargets(Damagable primaryTarget, int requestedBeamCount, Vector3 origin)
    {
        beamPrimaryTargets.Clear();

        if (TryGetLiveTarget(primaryTarget, out Transform _))
            beamPrimaryTargets.Add(primaryTarget);

        int desiredBeamCount = Mathf.Max(1, requestedBeamCount);
        while (beamPrimaryTargets.Count < desiredBeamCount)
        {
            Damagable nextTarget = null;
            float nextDistance = float.MaxValue;

            for (int i = 0; i < candidates.Count; i++)
            {
                Damagable candidate = candidates[i];
                if (beamPrimaryTargets.Contains(candidate) ||
                    !TryGetLiveTarget(candidate, out Transform candidateTransform))
                    continue;

                float distance = ((Vector2)candidateTransform.position - (Vector2)origin).sqrMagnitude;
                // The strict comparison keeps the earlier candidate on equal distances.
                if (distance >= nextDistance)
                    continue;

                nextDistance = distance;
                nextTarget = candidate;
            }

            if (nextTarget.IsNull())
                break;

            beamPrimaryTargets.Add(nextTarget);
        }
    }

    /// <summary>
    /// Adds one chain: records its start index, adds the primary, then hops to the live, unused,
    /// unreserved candidate nearest the previous link within chainRange until the chain reaches
    /// resolvedMaxTargets. Nothing is added if the primary is dead.
    /// </summary>
    private void AppendTargetChain(Damagable primaryTarget, IReadOnlyList<Damagable> availableTargets,
        int resolvedMaxTargets, IReadOnlyList<Damagable> reservedPrimaryTargets = null)
    {
        if (!TryGetLiveTarget(primaryTarget, out Transform primaryTransform))
            return;

        int chainStartIndex = chainTargets.Count;
        chainStartIndices.Add(chainStartIndex);
        chainTargets.Add(primaryTarget);
        chainTransforms.Add(primaryTransform);
        chainPositions.Add(primaryTransform.position);

        resolvedMaxTargets = Mathf.Max(1, resolvedMaxTargets);
        // A cap of 1 or a non-positive range leaves the chain as just the primary.
        if (resolvedMaxTargets == 1 || chainRange <= 0f)
            return;

        float sqrRange = chainRange * chainRange;
        Vector2 chainOrigin = primaryTransform.position;

        // Count minus the start index is this chain's length, so the cap applies per chain, not to
        // the whole attack.
        while (chainTargets.Count - chainStartIndex < resolvedMaxTargets)
        {
            Damagable nextTarget = null;
            Transform nextTransform = null;
            // Starting at the squared range means a candidate exactly at chainRange still
            // qualifies; the check below uses >, so on equal distances the later candidate wins.
            float bestDistance = sqrRange;

            for (int i = 0; i < availableTargets.Count; i++)
            {
                Damagable candidate = availableTargets[i];
                // Other beams' primaries are skipped; the primary of this chain is excluded from
                // this check and is filtered by the Contains test instead.
                if (reservedPrimaryTargets != null &&
                    !ReferenceEquals(candidate, primaryTarget) &&
                    ContainsTarget(reservedPrimaryTargets, candidate))
                    continue;

                if (chainTargets.Contains(candidate) ||
                    !TryGetLiveTarget(candidate, out Transform candidateTransform))
                    continue;

                float distance = ((Vector2)candidateTransform.position - chainOrigin).sqrMagnitude;
                if (distance > bestDistance)
                    continue;

                nextTarget = candidate;
                nextTransform = candidateTransform;
                bestDistance = distance;
            }

            if (nextTarget.IsNull())
                break;

            chainTargets.Add(nextTarget);
            chainTransforms.Add(nextTransform);
            chainPositions.Add(nextTransform.position);
            // The next hop is measured from the newest link, not the primary.
            chainOrigin = nextTransform.position;
        }
    }

    private static bool ContainsTarget(IReadOnlyList<Damagable> targets, Damagable candidate)
    {
        for (int i = 0; i < targets.Count; i++)
        {
            // Compares by reference only.
            if (ReferenceEquals(targets[i], candidate))
                return true;
        }

        return false;
    }

    private void CreateBeamLinks()
    {
        // Clears segments left from an earlier run before creating new ones.
        DestroyActiveBeams();

        for (int i = 0; i < chainTargets.Count; i++)
        {
            GameObject beamObject = new GameObject("Chain Beam Segment");
            RetroBeamChainSegment segment = beamObject.AddComponent<RetroBeamChainSegment>();
            // A segment that fails to initialise is destroyed and not added.
            if (!segment.Initialize(beamPrefab))
            {
                Destroy(beamObject);
                continue;
            }

            activeBeams.Add(segment);
        }
    }

    /// <summary>
    /// Walks the segments, resetting the start point to origin at each chain start; otherwise a
    /// segment runs from the previous link to this one. For starts [0, 3]: origin→t0, t0→t1, t1→t2,
    /// then origin→t3.
    /// </summary>
    private void UpdateBeamLinks(Vector3 origin)
    {
        Vector3 segmentOrigin = origin;
        int activeChainStartIndex = 0;
        for (int i = 0; i < activeBeams.Count; i++)
        {
            if (activeChainStartIndex < chainStartIndices.Count &&
                i == chainStartIndices[activeChainStartIndex])
            {
                segmentOrigin = origin;
                activeChainStartIndex++;
            }

            Transform targetTransform = chainTransforms[i];
            // A destroyed target keeps its last cached position, so its segment stays in place.
            if (targetTransform != null)
                chainPositions[i] = targetTransform.position;

            Vector3 segmentTarget = chainPositions[i];

            if (activeBeams[i] != null)
                activeBeams[i].SetEndpoints(segmentOrigin, segmentTarget);

            segmentOrigin = segmentTarget;
        }
    }

    /// <summary>
    /// Damages each link with a multiplier that restarts at 1 per chain, e.g. base 20,
    /// damageMultiplier 1 and damageMultiplierPerJump 0.5 give 20, 10, 5. Each hit pushes away from
    /// the previous link, or from origin for a chain's first target.
    /// </summary>
    private void DamageChain(Vector3 origin, int baseDamage, float baseKnockback, AttackInformation attackInformation)
    {
        Vector3 damageOrigin = origin;
        float chainMultiplier = 1f;
        int activeChainStartIndex = 0;

        for (int i = 0; i < chainTargets.Count; i++)
        {
            if (activeChainStartIndex < chainStartIndices.Count &&
                i == chainStartIndices[activeChainStartIndex])
            {
                damageOrigin = origin;
                chainMultiplier = 1f;
                activeChainStartIndex++;
            }

            Damagable target = chainTargets[i];
            Vector3 position = chainPositions[i];
            Vector2 direction = (Vector2)position - (Vector2)damageOrigin;
            if (direction.sqrMagnitude <= 0.0001f)
                direction = Vector2.right;

            int damage = Mathf.RoundToInt(baseDamage * damageMultiplier * chainMultiplier);
            float knockback = baseKnockback * knockbackMultiplier;
            // A target that died after chaining is skipped but still advances the origin and the
            // multiplier.
            if (target.TryGetAliveTransform(out Transform _))
                target.TakeDamage(damage, direction.normalized, damageType, knockback, attackInformation);

            damageOrigin = position;
            chainMultiplier *= damageMultiplierPerJump;
        }
    }

    private static bool TryGetLiveTarget(Damagable target, out Transform targetTransform)
    {
        return target.TryGetAliveTransform(out targetTransform);
    }

    private static bool IsAttackerAlive(UnitAttackContext context)
    {
        return context.attacker != null &&
               context.attacker.IsAlive() &&
               context.attacker.GetTransform() != null;
    }

    /// <summary>
    /// Falls back from beamOrigin to the attacker's transform and then to this component's own
    /// transform.
    /// </summary>
    private Vector3 GetOrigin(UnitAttackContext context)
    {
        if (beamOrigin != null)
            return beamOrigin.position;

        Transform attackerTransform = context.attacker?.GetTransform();
        return attackerTransform != null ? attackerTransform.position : transform.position;
    }

    private void DestroyActiveBeams()
    {
        for (int i = 0; i < activeBeams.Count; i++)
        {
            if (activeBeams[i] != null)
                Destroy(activeBeams[i].gameObject);
        }

        // Segments already destroyed elsewhere are skipped above; the list is emptied either way.
        activeBeams.Clear();
    }

    private void ClearChainData()
    {
        // Leaves activeBeams alone; CreateBeamLinks and DestroyActiveBeams handle those.
        chainTargets.Clear();
        chainTransforms.Clear();
        chainPositions.Clear();
        chainStartIndices.Clear();
    }
}
