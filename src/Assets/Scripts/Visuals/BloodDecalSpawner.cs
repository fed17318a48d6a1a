/*
 * Spawns a blood decal through the pool when the blood setting is on. It offsets the position by
 * up to 0.05 units and chooses a random sprite and a scale between 0.7 and 1.2.
 */
using UnityEngine;

public class BloodDecalSpawner : MonoBehaviour {
    
    public static BloodDecalSpawner Instance;
    public BloodDecal decalPrefab;
    public Sprite[] bloodSprites;
    
    void Awake() {
        Instance = this;
    }

    public void Spawn(Vector2 position) {
        if(!AllSettingsManager.Instance.Get<bool>(SettingType.Blood)) return;
        Vector2 pos = position + Random.insideUnitCircle * 0.05f;
        Sprite bloodSprite = bloodSprites[Random.Range(0, bloodSprites.Length)];
        float scale = Random.Range(0.7f, 1.2f);
        BloodDecalPool.Instance.SpawnDecal(pos, bloodSprite, scale);
    }
}
