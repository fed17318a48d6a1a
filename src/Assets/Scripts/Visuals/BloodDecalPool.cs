/*
 * Keeps a queue of inactive blood decals under a single instance. The queue is prewarmed in Awake
 * and grows on demand when empty, so decals are reused rather than instantiated per hit. Spawned
 * decals are positioned, stretched, faded and started. They come back through ReturnDecal, which
 * stops their coroutines and deactivates them.
 */
using UnityEngine;
using System.Collections.Generic;

public class BloodDecalPool : MonoBehaviour {
    public static BloodDecalPool Instance;

    [Header("Pool Settings")]
    public BloodDecal decalPrefab;
    public int initialPoolSize = 50;

    private Queue<BloodDecal> pool = new Queue<BloodDecal>();

    void Awake() {
        if(Instance == null) {
            Instance = this;
        } else {
            // A second pool destroys its own object and skips prewarming, leaving the first
            // instance in place.
            Destroy(gameObject);
            return;
        }

        InitializePool();
    }

    void InitializePool() {
        for(int i = 0; i < initialPoolSize; i++) {
            BloodDecal decal = CreatePooledDecal();
            decal.gameObject.SetActive(false);
            pool.Enqueue(decal);
        }
    }

    BloodDecal CreatePooledDecal() {
        return Instantiate(decalPrefab, transform);
    }

    public BloodDecal SpawnDecal(Vector2 position, Sprite sprite, float scale) {
        BloodDecal bloodDecal = GetDecalFromPool();
        
        bloodDecal.gameObject.SetActive(true);
        bloodDecal.transform.position = position;
        // The base size is stretched to 2 by 1.5, so a scale of 0.8 gives 1.6 by 1.2.
        bloodDecal.transform.localScale = new Vector3(2f, 1.5f, 1f) * scale;
        SpriteRenderer spriteRenderer = bloodDecal.GetComponent<SpriteRenderer>();
        spriteRenderer.sprite = sprite;
        spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, 0.3f);
        bloodDecal.StartLifetime();

        return bloodDecal;
    }

    public void ReturnDecal(BloodDecal decal) {
        if(decal == null) return;

        decal.StopAllCoroutines();
        decal.gameObject.SetActive(false);
        pool.Enqueue(decal);
    }

    BloodDecal GetDecalFromPool() {
        if(pool.Count > 0) { return pool.Dequeue(); }

        BloodDecal newDecal = CreatePooledDecal();
        newDecal.gameObject.SetActive(false);
        return newDecal;
    }

    public void ClearActiveDecals() {
        // Only decals that are still active are returned, so inactive ones already in the queue
        // are not added again.
        BloodDecal[] activeDecals = FindObjectsOfType<BloodDecal>();
        foreach(BloodDecal decal in activeDecals) {
            if(decal.gameObject.activeInHierarchy) { ReturnDecal(decal); }
        }
    }

    public int GetPoolCount() {
        return pool.Count;
    }
}
