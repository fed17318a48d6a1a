/*
 * Each Spawn instantiates a fresh copy of the effect, starts its particles and schedules the
 * copy's destruction after EffectLifetime. A null source returns null.
 */
using UnityEngine;

// One-shot effects: a copy of the effect plays where it is asked for and is removed once it has played.
public static class EffectPool
{
    /// <summary>
    /// Applies to every spawned copy, whatever its particle duration.
    /// </summary>
    private const float EffectLifetime = 2f;

    public static ParticleSystem Spawn(ParticleSystem effect, Vector3 position, Quaternion rotation, string tag)
    {
        if (effect == null) return null;

        ParticleSystem instance = Object.Instantiate(effect, position, rotation);
        instance.name = tag;
        // Activated explicitly so a disabled template still plays.
        instance.gameObject.SetActive(true);
        instance.Play();
        Object.Destroy(instance.gameObject, EffectLifetime);
        return instance;
    }

    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, float scale)
    {
        if (prefab == null) return null;

        GameObject instance = Object.Instantiate(prefab, position, rotation);
        // Scale multiplies the prefab's own scale, e.g. 2 doubles it.
        instance.transform.localScale = prefab.transform.localScale * scale;
        foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>())
            particles.Play();
        Object.Destroy(instance, EffectLifetime);
        return instance;
    }
}
