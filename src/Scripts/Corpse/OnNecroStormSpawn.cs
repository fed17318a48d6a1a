/*
 * When its Necromancer defender is killed and NecroStorm research is unlocked, spawns a prefab at
 * the defender's position. The spawned object is destroyed after lifeTimeAfterSpawn when that
 * value is positive. The kill listener is added in Start and removed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(Defender))]
public class OnNecroStormSpawn : MonoBehaviour
{
    public GameObject prefabToSpawn;
    public float lifeTimeAfterSpawn;

    private Defender defender;

    private void Start()
    {
        defender = GetComponent<Defender>();

        defender.OnKilled.AddListener(OnKilled);
    }

    private void OnDestroy()
    {
        defender?.OnKilled.RemoveListener(OnKilled);
    }

    private void OnKilled()
    {
        if (defender.defenderType != DefenderType.Necromancer)
            return;

        if (prefabToSpawn == null || GameManager.Instance == null || !GameManager.Instance.research.GetBool(Research.NecroStorm))
            return;

        GameObject spawned = Instantiate(
            prefabToSpawn,
            defender.GetTransform().position,
            Quaternion.identity
        );

        if (lifeTimeAfterSpawn > 0)
            Destroy(spawned, lifeTimeAfterSpawn);
    }
}
