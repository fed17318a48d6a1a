/*
 * Listens from Start to the sibling Unit's OnSelfDestruct event and instantiates prefabToSpawn at
 * this object's position with no rotation.
 */
using UnityEngine;

// Spawns a prefab where this entity self-destructed.
public class OnSelfDestructSpawn : MonoBehaviour
{
    public GameObject prefabToSpawn;

    public float lifeTimeAfterSpawn;

    public void Start()
    {
        GetComponent<Unit>().OnSelfDestruct.AddListener(OnSelfDestruct);
    }

    public void OnSelfDestruct()
    {
        GameObject spawnedPrefab = prefabToSpawn;
        if (spawnedPrefab == null)
        {
            return;
        }

        GameObject spawnedInstance = Instantiate(spawnedPrefab, transform.position, Quaternion.identity);
        // A zero or negative lifetime leaves the spawned instance in the scene.
        if (lifeTimeAfterSpawn > 0f)
        {
            Destroy(spawnedInstance, lifeTimeAfterSpawn);
        }
    }
}
