/*
 * Pulses a sprite's alpha every frame between minIntensity and maxIntensity scaled down by 100.
 * Each instance starts at a random phase, like LightLerp, and the RGB values are kept unchanged.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class LightLerpDither : MonoBehaviour
{
    public SpriteRenderer lightSprite;
    public float minIntensity = 0.5f;
    public float maxIntensity = 1.5f;
    public float lerpSpeed = 2.0f;
    public float randomPhaseRange = 10f;

    float t;

    void Reset()
    {
        lightSprite = GetComponent<SpriteRenderer>();
    }

    void Awake()
    {
        t = Random.Range(0f, randomPhaseRange);
    }

    void Update()
    {
        if (lightSprite == null) return;

        t += Time.deltaTime * lerpSpeed;
        // Both bounds are divided by 100, so the defaults 0.5 and 1.5 give an alpha range of only
        // 0.005 to 0.015.
        lightSprite.color = new Color(lightSprite.color.r, lightSprite.color.g, lightSprite.color.b, Mathf.Lerp(minIntensity/100, maxIntensity/100, Mathf.PingPong(t, 1.0f)));
    }
}
