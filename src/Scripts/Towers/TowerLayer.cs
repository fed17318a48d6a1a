/*
 * TowerLayer is one stacked piece of a tower and also a Unit whose movement, steering and
 * separation hooks do nothing, so it stays where its tower puts it. The tower places it through
 * Apply and switches it on and off through SetVisible. Init restores the damage and cooldown
 * captured at Start and then applies research modifiers. Non-Standard layers that are visible
 * attack each frame, either keeping one target near the tower or retargeting toward the cursor.
 */
using System.Collections.Generic;
using UnityEngine;

public class TowerLayer : Unit
{
    public string id;              // Lookup key for the layer
    public float height;           // How much this layer adds
    public Vector2 spriteOffset; 
    public int sortingOrder;       // Rendering order
    public bool activeLayer;       // A value for activating a layer
    public TowerLayerType layerType; // Type of defense

    public bool useCursorTargeting;
    public float cursorTargetSnapRadius = 1.5f;
    private Enemy targetEnemy;
    public GameObject activeEffectRoot;

    /// <summary>
    /// Base stats kept so that each Init starts from them instead of from values that research
    /// modifiers already changed.
    /// </summary>
    private int initDamage;
    private float initAttackCooldown;

    public override void Start()
    {
        initDamage = damage;
        initAttackCooldown = attackCooldown;
        base.Start();
    }

    /// <summary>
    /// Example: accumulatedHeight 2 and spriteOffset (0.1, 0.3) give local position (0.1, 2.3, 0),
    /// while the shadow receives 2, the height without the sprite lift.
    /// </summary>
    public void Apply(float accumulatedHeight)
    {
        // accumulatedHeight is the stack height below this layer
        // spriteOffset.y lifts into the visible sprite
        float localY = accumulatedHeight + spriteOffset.y;

        // Place the sprite and sorting order from the same layout data.
        transform.localPosition = new Vector3(spriteOffset.x, localY, 0f);
        GetComponent<SpriteRenderer>().sortingOrder = sortingOrder;

        ShearedSpriteShadow shadow = this.GetComponent<ShearedSpriteShadow>();
        if (shadow != null)
        {
            shadow.SetHeightAboveGround(accumulatedHeight);
        }
    }

    /// <summary>
    /// Sets the runtime visibility of this layer and any attached special-effect root.
    /// </summary>
    public void SetVisible(bool visible)
    {
        // activeLayer is the flag Tower reads as current visibility and UpdateUnitAttack checks,
        // so a hidden layer also stops attacking.
        activeLayer = visible;

        GetComponent<SpriteRenderer>().enabled = visible;
        

        if (activeEffectRoot != null)
        {
            activeEffectRoot.SetActive(visible);
        }
    }

    public void Init()
    {
        // A zero here means Start has not captured the stats yet, so the current values are taken
        // as the base.
        if (initDamage == 0)
        {
            initDamage = damage;
            initAttackCooldown = attackCooldown;
        }
        damage = initDamage;
        attackCooldown = initAttackCooldown;

        // Apply research modifiers
        TowerResearchApplicator.Apply(this, GameManager.Instance.research);
    }

    public override void UpdateUnitMove(Vector3 desired)
    {
    }
    public override void UpdateRiderFlip(Vector3 desired)
    {
    }
    public override void ApplyMovementVisuals(Vector3 desired)
    {

    }
    public override void UpdateUnitAttack()
    {
        if (layerType == TowerLayerType.Standard) return;
        if (!activeLayer) return;
        if (!useCursorTargeting)
        {
            // Keep one locked target
            if (targetEnemy == null || !targetEnemy.IsAlive() || targetEnemy.transform == null)
            {
                // A new target is chosen only when the old one is gone or dead, so the layer stays
                // locked on while it lives.
                targetEnemy = GetClosestTargetToBase();
            }

            // A target that left attackRange is dropped and replaced on a later frame.
            if (targetEnemy != null && Vector3.Distance(transform.position, targetEnemy.transform.position) > attackRange)
            {
                targetEnemy = null;
            }

            if (targetEnemy != null)
            {
                // In this mode the attack timer only counts down while a target exists.
                attackTimer -= Time.deltaTime;
                TryAttack(targetEnemy.transform, targetEnemy.GetComponent<Damagable>());
            }
            return;
        }

        // Target the enemy closest to the cursor for this frame
        if (!TryGetCursorWorldPosition(out Vector3 cursorWorldPosition))
        {
            // Fall back to the enemy closest to the tower
            targetEnemy = GetClosestTargetToBase();
            if (targetEnemy != null)
            {
                attackTimer -= Time.deltaTime;
                TryAttack(targetEnemy.transform, targetEnemy.GetComponent<Damagable>());
            }
            return;
        }

        targetEnemy = GetClosestTargetNearPosition(cursorWorldPosition);

        // In cursor mode the timer counts down every frame, with or without a target.
        attackTimer -= Time.deltaTime;

        if (targetEnemy != null)
        {
            TryAttack(targetEnemy.transform, targetEnemy.GetComponent<Damagable>());
            return;
        }

        // With no enemy inside the snap radius, the shot goes to the cursor point itself.
        TryAttack(cursorWorldPosition);
    }

    private bool TryGetCursorWorldPosition(out Vector3 cursorWorldPosition)
    {
        cursorWorldPosition = Vector3.zero;

        if (Camera.main == null) return false;

        cursorWorldPosition = Camera.main.ScreenToWorldPoint(CursorPositionManager.Instance.GetCursorPosition());
        // Flattened to the 2D plane so distances to enemies ignore depth.
        cursorWorldPosition.z = 0f;
        return true;
    }

    private Enemy GetClosestTargetNearPosition(Vector2 cursorWorldPosition)
    {
        List<Enemy> enemiesInRange = EnemyManager.Instance.enemiesInPerimeter;

        Enemy closestEnemy = null;
        // The limit shrinks to the best squared distance found so far. Example: radius 1.5 gives
        // 2.25; enemies at 1.0 and 0.5 give the second. Candidates come from the perimeter list
        // and are measured from the cursor, not from the tower.
        float snapRangeSqr = cursorTargetSnapRadius * cursorTargetSnapRadius;

        foreach (Enemy enemy in enemiesInRange)
        {
            if (enemy == null || !enemy.IsAlive() || enemy.transform == null) continue;

            float distSqr = ((Vector2)enemy.transform.position - cursorWorldPosition).sqrMagnitude;
            if (distSqr < snapRangeSqr)
            {
                snapRangeSqr = distSqr;
                closestEnemy = enemy;
            }
        }

        return closestEnemy;
    }

    private Enemy GetClosestTargetToBase()
    {
        return EnemyManager.Instance.GetClosestEnemyOptimized(
            transform.position,
            attackRange,
            false,
            false,
            null,
            true
        );
    }
    /// <summary>
    /// Zero direction and an empty neighbour list leave the layer with no steering or separation.
    /// </summary>
    protected override Vector3 ComputeDesiredDirection()
    {
        return Vector3.zero;
    }
    protected override void GetNeighbors(List<Unit> neighbors)
    {
        neighbors.Clear();
    }

    protected override float GetSeparationRadius()
    {
        return 0f;
    }

    protected override float GetSeparationStrength()
    {
        return 0f;
    }

    /// <summary>
    /// Every enemy is scanned and compared by squared 2D distance. A distance equal to the range
    /// still counts.
    /// </summary>
    protected override void GetUnitsInRange(float range, List<Damagable> unitsInRange)
    {
        unitsInRange.Clear();
        if (EnemyManager.Instance == null) return;

        Vector2 origin = GetTransform().position;
        float radiusSqr = range * range;

        List<Enemy> enemiesInRange = EnemyManager.Instance.allEnemies;

        for (int i = 0; i < enemiesInRange.Count; i++)
        {
            Enemy enemy = enemiesInRange[i];
            if (enemy == null || !enemy.IsAlive() || enemy.GetTransform() == null)
                continue;

            Vector2 enemyPos = enemy.GetTransform().position;
            float distSqr = (enemyPos - origin).sqrMagnitude;

            if (distSqr <= radiusSqr)
            {
                unitsInRange.Add(enemy);
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        // The range sphere is drawn only for layers that attack in locked-target mode.
        if (useCursorTargeting) return;
        if (layerType == TowerLayerType.Standard) return;

        Gizmos.color = new Color(0.984f, 0.749f, 0.141f, 0.7f);
        Gizmos.DrawWireSphere(transform.position, attackRange);
    }
}
