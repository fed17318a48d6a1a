/*
 * Sways an object back and forth about its z axis with a sine wave. A random phase offset keeps
 * copies out of step. When boss swing is on and a boss is near, the amplitude and speed are scaled
 * up by the boss's proximity.
 */
using UnityEngine;

public class TreeSwing : MonoBehaviour
{
    [Header("Swing")]
    public float angle = 5f;
    public float speed = 1.5f;

    [Header("Boss Swing")]
    public bool bossSwing;
    public float bossSwingRadius = 5f;
    public float bossSwingFalloffRadius = 1f;
    public float bossAngleMultiplier = 2f;
    public float bossSpeedMultiplier = 1.5f;

    private float timeOffset;
    private float swingPhase;

    private void Awake()
    {
        // An offset of up to 10 radians shifts each instance's phase.
        timeOffset = Random.value * 10f;
    }

    private void Update()
    {
        float angleMultiplier = 1f;
        float speedMultiplier = 1f;

        if (bossSwing)
        {
            BossSpawner bossSpawner = GameManager.Instance != null ? GameManager.Instance.bossSpawner : null;
            if (bossSpawner != null && bossSpawner.TryGetClosestBossDistance(transform.position, out float bossDistance))
            {
                // The floor keeps the full-effect radius positive, and the falloff radius cannot
                // go negative.
                float fullEffectRadius = Mathf.Max(0.01f, bossSwingRadius);
                float falloffRadius = Mathf.Max(0f, bossSwingFalloffRadius);
                float bossEffectRadius = fullEffectRadius + falloffRadius;

                if (bossDistance <= bossEffectRadius)
                {
                    float bossInfluence = 1f;
                    if (bossDistance > fullEffectRadius && falloffRadius > 0f)
                    {
                        // Influence drops linearly across the falloff band. With radius 5 and
                        // falloff 1, a boss at 5.5 gives 0.5, so an angle multiplier of 2 becomes
                        // 1.5.
                        bossInfluence = 1f - ((bossDistance - fullEffectRadius) / falloffRadius);
                    }

                    angleMultiplier = Mathf.Lerp(1f, bossAngleMultiplier, bossInfluence);
                    speedMultiplier = Mathf.Lerp(1f, bossSpeedMultiplier, bossInfluence);
                }
            }
        }

        // The phase is accumulated rather than computed from time × speed, so a change in speed
        // alters only the rate and the rotation does not jump.
        swingPhase += Time.deltaTime * speed * speedMultiplier;
        float rotation = Mathf.Sin(swingPhase + timeOffset) * angle * angleMultiplier;
        transform.localRotation = Quaternion.Euler(0f, 0f, rotation);
    }
}
