/*
 * Reuses blood-impact particle systems from a single pooled instance, prewarmed in Awake and grown
 * when the queue is empty. Each spawn plays the effect and starts a coroutine, tracked in
 * activeEffects, that returns the system once its particles have had time to die. Returning a
 * system early stops that coroutine, so it cannot enqueue the same system a second time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BloodImpactPool : MonoBehaviour
{
    public static BloodImpactPool Instance;

    [Header("Pool Settings")]
    public ParticleSystem bloodImpactPrefab;
    public int initialPoolSize = 30;

    private Queue<ParticleSystem> pool = new Queue<ParticleSystem>();
    /// <summary>
    /// Maps each playing effect to its return coroutine, and ClearActiveImpacts uses these keys to
    /// find every effect still out.
    /// </summary>
    private Dictionary<ParticleSystem, Coroutine> activeEffects = new Dictionary<ParticleSystem, Coroutine>();

    void Awake() {
        if(Instance == null) { Instance = this; } 
        else {
            Destroy(gameObject);
            return;
        }
        InitializePool();
    }

    void InitializePool() {
        for(int i = 0; i < initialPoolSize; i++) {
            ParticleSystem ps = CreatePooledImpact();
            ps.gameObject.SetActive(false);
            pool.Enqueue(ps);
        }
    }

    ParticleSystem CreatePooledImpact() { return Instantiate(bloodImpactPrefab, transform); }

    public ParticleSystem SpawnImpact(Vector2 position, Quaternion rotation) {
        ParticleSystem ps = GetImpactFromPool();
        ps.gameObject.SetActive(true);
        ps.transform.position = position;
        ps.transform.rotation = rotation;
        ps.Play();
        activeEffects[ps] = StartCoroutine(ReturnAfterLifetime(ps));
        return ps;
    }

    public void ReturnImpact(ParticleSystem ps) {
        if(ps == null) return;

        ps.Stop();
        if(activeEffects.ContainsKey(ps)) {
            if(activeEffects[ps] != null) StopCoroutine(activeEffects[ps]);
            activeEffects.Remove(ps);
        }

        ps.gameObject.SetActive(false);
        pool.Enqueue(ps);
    }

    ParticleSystem GetImpactFromPool() {
        if(pool.Count > 0) { return pool.Dequeue(); }

        ParticleSystem newImpact = CreatePooledImpact();
        newImpact.gameObject.SetActive(false);
        return newImpact;
    }

    IEnumerator ReturnAfterLifetime(ParticleSystem ps) {
        // Waits for the prefab's maximum start lifetime plus 0.1 s, so a lifetime of 1.0 s returns
        // the system after 1.1 s.
        float lifetime = ps.main.startLifetime.constantMax;
        yield return new WaitForSeconds(lifetime + 0.1f);
        if(ps != null) { ReturnImpact(ps); }
    }

    public void ClearActiveImpacts() {
        // The keys are copied first because ReturnImpact removes entries from the dictionary
        // during the loop.
        List<ParticleSystem> toReturn = new List<ParticleSystem>(activeEffects.Keys);
        foreach(ParticleSystem ps in toReturn) { ReturnImpact(ps); }
    }

    public int GetPoolCount() { return pool.Count; }
}
