/*
 * Asset for one enemy kind: the prefab that EnemyManager.SpawnEnemy instantiates, identity data
 * read through an optional description, and a spawn cost and pack bounds.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "EnemyType", menuName = "Game/Enemy Type", order = 10)]
public class EnemyType : ScriptableObject
{
    [Header("Identity")]
    public EnemyDescription description;

    [Header("Prefab")]
    public GameObject prefab;

    public EnemyId Id
    {
        get
        {
            return description != null ? description.enemyId : EnemyId.None;
        }
    }

    public Sprite Icon
    {
        get
        {
            return description != null ? description.icon : null;
        }
    }

    public string GetLocalizedName()
    {
        return description != null ? description.GetLocalizedName() : name;
    }

    [Header("Spawn Cost")]
    public int cost = 5;

    [Header("Pack Scaling")]
    public int minPack = 1;
    public int maxPack = 6;
}
