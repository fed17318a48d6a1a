/*
 * A base is a damageable target for one faction. It stays registered with the entity mapper while
 * enabled and passes visual calls on to an optional tower. Its health lives in GameManager, which
 * TakeDamage updates and IsAlive reads back for the base's faction.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class Base : MonoBehaviour, Damagable {
    public Tower tower;
    public UnitFaction faction;
    void OnEnable() {
        EntityGameObjectMapper.RegisterGameObject(gameObject);
    }
    void OnDisable() {
        EntityGameObjectMapper.UnregisterGameObject(gameObject);
    }
    public Vector3 GetLastDesiredDirection() {
        return Vector3.zero;
    }
    public Transform GetTransform() {
        return transform;
    }
    public UnitTargetType GetUnitTargetType() {
        return UnitTargetType.Base;
    }
    public void Init() {
        tower?.Init();
    }
    public void StartWiggleOnSpawn() {
        tower?.StartWiggleOnSpawn();
    }
    /// <summary>
    /// Every accepted hit costs exactly one point whatever the amount, so 25 becomes 1, while zero
    /// or negative amounts pass through unchanged. The hit flash plays even when the crown pickup
    /// or the cinematic bars then block the damage. Every path returns false.
    /// </summary>
    public bool TakeDamage(int amount, Vector2 hitDirection, AttackType attackType = AttackType.Normal, float knockbackMultiplier = 1, AttackInformation attackInformation = null) {
        if(!IsAlive()) return false;
        if(tower != null) tower.StartHitFlash();
        if(faction == UnitFaction.Defender && GameManager.Instance.HasActiveCrownPickup()) return false;
        if(CinematicBars.Instance != null && CinematicBars.Instance.IsShowing()) return false;
        if(amount > 0) {
            amount = 1;
        }
        GameManager.Instance.TakeBaseDamage(faction, amount);
        if(!IsAlive()) {
            tower?.StartDestructionAnimation();
        }
        if(faction == UnitFaction.Defender && GameManager.Instance.research.GetBool(Research.ReduceTroopCostWhenDamaged)) {
            GameManager.Instance.DiscountTroops(0.01f);
        }
        return false;
    }
    public bool IsAlive() {
        return GameManager.Instance != null && GameManager.Instance.IsBaseAlive(faction);
    }
}
