/*
 * Serializable boss settings: prefabs with and without a crown, a level range, and final-level
 * health and extra-boss values.
 */
using System;
using UnityEngine;

[Serializable]
public class BossConfig
{
    public GameObject bossPrefab;
    public GameObject bossWithCrownPrefab;
    public int levelFrom;
    public int levelTo;
    public float finalLevelBossHealthMultiplier = 2f;
    public int finalLevelExtraBosses = 2;
}
