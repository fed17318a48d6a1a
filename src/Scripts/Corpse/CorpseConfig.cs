/*
 * Serializable entry pairing a defender or enemy type with its corpse sprites.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class CorpseConfig
{
    public DefenderType defenderType;
    public EnemyType enemyType;

    public List<Sprite> corpseSprites = new List<Sprite>();
}
