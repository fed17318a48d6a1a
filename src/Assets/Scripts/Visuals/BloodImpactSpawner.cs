/*
 * Spawns a pooled blood impact facing the hit direction when the blood setting is on. The
 * direction's angle in degrees plus 45 becomes the X rotation, with Y fixed at 90 and Z fixed at
 * -90.
 */
using UnityEngine;

public class BloodImpactSpawner : MonoBehaviour
{
    public static BloodImpactSpawner Instance;
    public ParticleSystem bloodImpactPrefab;

    void Awake() {
        Instance = this;
    }

    public void Spawn(Vector2 position, Vector2 direction) {
        if(!AllSettingsManager.Instance.Get<bool>(SettingType.Blood)) return;
        Quaternion impactRotation = Quaternion.Euler(Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 45f, 90, -90);
        BloodImpactPool.Instance.SpawnImpact(
            position,
            impactRotation
        );
    }
}
