/*
 * Spawns DamageNumber instances at hit positions, coloured by hit type, and caps how many exist at
 * once. Instance is set in Awake for global access. Each spawn checks the DamageNumbers setting,
 * then prunes destroyed numbers before comparing against the cap, so the count tracks only live
 * numbers. SpawnDamageNumber is the form of TrySpawnDamageNumber that discards the result.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows floating numbers for damage, healing and pickups when the DamageNumbers setting is on.
/// </summary>
public class DamageNumberSpawner : MonoBehaviour
{
    public static DamageNumberSpawner Instance;

    [SerializeField] private DamageNumber damageNumberPrefab;
    [Tooltip("Numbers beyond this many on screen at once are not shown.")]
    [SerializeField, Min(1)] private int maxActiveNumbers = 40;
    [SerializeField] private Vector3 spawnOffset = new Vector3(0f, 0.4f, 0f);
    [SerializeField, Min(0f)] private float randomSpread = 0.15f;

    [Header("Colors")]
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color damageColor = new Color(1f, 0.3f, 0.3f);
    [SerializeField] private Color healingColor = new Color(0.4f, 1f, 0.4f);
    [SerializeField] private Color strengthColor = new Color(1f, 0.6f, 0.2f);
    [SerializeField] private Color rubyPickupColor = new Color(1f, 0.25f, 0.45f);
    [SerializeField] private Color diamondPickupColor = new Color(0.5f, 0.9f, 1f);
    [SerializeField] private Color magicalColor = new Color(0.75f, 0.45f, 1f);

    private readonly List<DamageNumber> activeNumbers = new List<DamageNumber>();

    private void Awake()
    {
        Instance = this;
    }

    public void SpawnDamageNumber(Vector3 position, int amount, Transform parent, DamageNumberHitType hitType, bool isCritical = false)
    {
        TrySpawnDamageNumber(position, amount, parent, hitType, out _, isCritical);
    }

    public bool TrySpawnDamageNumber(Vector3 position, int amount, Transform parent, DamageNumberHitType hitType, out DamageNumber damageNumber, bool isCritical)
    {
        damageNumber = null;
        // Read on every spawn, so turning the setting off stops new numbers at once;
        // AllSettingsManager.Instance must exist.
        if (!AllSettingsManager.Instance.Get<bool>(SettingType.DamageNumbers))
        {
            return false;
        }

        // Destroyed Unity objects compare equal to null, so numbers that finished and destroyed
        // themselves are dropped here.
        activeNumbers.RemoveAll(number => number == null);
        if (activeNumbers.Count >= maxActiveNumbers)
        {
            // At the cap the number is skipped, not queued.
            return false;
        }

        // The random offset lies in a disc of radius randomSpread in X and Y; the cast leaves Z
        // unchanged.
        Vector3 spawnPosition = position + spawnOffset + (Vector3)(Random.insideUnitCircle * randomSpread);
        // The position is in world space, and the number is parented so it follows the target.
        damageNumber = Instantiate(damageNumberPrefab, spawnPosition, Quaternion.identity, parent);
        damageNumber.Show(amount, GetColor(hitType), isCritical);
        activeNumbers.Add(damageNumber);
        return true;
    }

    private Color GetColor(DamageNumberHitType hitType)
    {
        // Any hit type not listed below uses normalColor.
        return hitType switch
        {
            DamageNumberHitType.Damage => damageColor,
            DamageNumberHitType.Healing => healingColor,
            DamageNumberHitType.Strength => strengthColor,
            DamageNumberHitType.RubyPickup => rubyPickupColor,
            DamageNumberHitType.DiamondPickup => diamondPickupColor,
            DamageNumberHitType.Magical => magicalColor,
            _ => normalColor
        };
    }
}
