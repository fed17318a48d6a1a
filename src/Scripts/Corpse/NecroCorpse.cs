/*
 * Runs a fallen unit's corpse down one of two paths, chosen by which Initialize overload set it
 * up. A defender corpse counts down its respawn time and then spawns the same defender type where
 * it lies. An enemy corpse gathers time while any Necromancer defender stands within raiseRange
 * and becomes a Necrospawn once that time reaches raiseDuration; if its decay time runs out first,
 * it is destroyed. Each corpse registers with the GameManager on Initialize and unregisters on
 * destroy, and nothing advances while the game is over.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// What a fallen unit leaves behind. A defender's corpse rises again as its own type once its respawn time
/// has passed; an enemy's corpse is raised as a necrospawn by a living necromancer standing near it, or decays.
/// </summary>
public class NecroCorpse : MonoBehaviour
{
    [Header("Visuals")]
    [Tooltip("Corpse sprites per defender or enemy type; one of the matching entry's sprites is shown.")]
    [SerializeField] private List<CorpseConfig> corpseConfigs = new List<CorpseConfig>();

    [Header("Enemy Corpses")]
    [Tooltip("How close a living necromancer must stand to raise an enemy corpse.")]
    [SerializeField, Min(0f)] private float raiseRange = 3f;
    [Tooltip("Seconds a necromancer must stand near an enemy corpse to raise it.")]
    [SerializeField, Min(0f)] private float raiseDuration = 1f;
    [Tooltip("Seconds an enemy corpse lies before it decays unraised.")]
    [SerializeField, Min(0f)] private float decayDuration = 20f;

    /// <summary>
    /// One static buffer, shared by every corpse, is reused for the range query, so each check
    /// doesn't create a new list.
    /// </summary>
    private static readonly List<Defender> nearbyDefenders = new List<Defender>(16);

    /// <summary>
    /// Holds a value only for defender corpses. Null marks an enemy corpse and sends Update down
    /// the raise-or-decay path.
    /// </summary>
    private DefenderType? respawnType;
    private float respawnTimer;
    private float raiseProgress;
    private float decayTimer;

    public void Initialize(DefenderType type, float respawnSpeed)
    {
        respawnType = type;
        respawnTimer = respawnSpeed;
        // Matches only entries whose enemyType is null, so an entry set up for an enemy is never
        // shown for a defender.
        ShowCorpseSprite(config => config.enemyType == null && config.defenderType == type);
        GameManager.Instance.RegisterNecroCorpse(this);
    }

    public void Initialize(EnemyType type)
    {
        respawnType = null;
        raiseProgress = 0f;
        decayTimer = decayDuration;
        ShowCorpseSprite(config => config.enemyType == type);
        GameManager.Instance.RegisterNecroCorpse(this);
    }

    private void Update()
    {
        if (GameManager.Instance.isGameOver)
        {
            return;
        }

        if (respawnType.HasValue)
        {
            respawnTimer -= Time.deltaTime;
            if (respawnTimer <= 0f)
            {
                Rise(respawnType.Value);
            }

            return;
        }

        // Progress is not reset when the necromancer leaves, so time near necromancers adds up.
        // For example, 0.6 s and later another 0.4 s raise the corpse at the default 1 s.
        if (IsNecromancerNearby())
        {
            raiseProgress += Time.deltaTime;
            if (raiseProgress >= raiseDuration)
            {
                Rise(DefenderType.Necrospawn);
                return;
            }
        }

        // Decay keeps running during raising, so if the decay timer ends first the corpse is
        // destroyed unraised.
        decayTimer -= Time.deltaTime;
        if (decayTimer <= 0f)
        {
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        if (GameManager.Instance != null)
        {
            GameManager.Instance.UnregisterNecroCorpse(this);
        }
    }

    private bool IsNecromancerNearby()
    {
        DefenderManager.Instance.GetDefendersInRange(transform.position, raiseRange, nearbyDefenders);
        for (int i = 0; i < nearbyDefenders.Count; i++)
        {
            if (nearbyDefenders[i].defenderType == DefenderType.Necromancer)
            {
                return true;
            }
        }

        return false;
    }

    private void Rise(DefenderType type)
    {
        // Spawns at the corpse's position, then destroys the corpse so Update can't make it rise a
        // second time.
        DefenderManager.Instance.SpawnDefender(type, transform.position, false);
        Destroy(gameObject);
    }

    private void ShowCorpseSprite(System.Predicate<CorpseConfig> matches)
    {
        SpriteRenderer spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        CorpseConfig config = corpseConfigs.Find(matches);
        if (spriteRenderer != null && config != null && config.corpseSprites.Count > 0)
        {
            // The int overload of Random.Range excludes its maximum, so any index from 0 to Count
            // - 1 can be picked. Without a match the existing sprite stays.
            spriteRenderer.sprite = config.corpseSprites[Random.Range(0, config.corpseSprites.Count)];
        }
    }
}
