/*
 * Pulses a 2D light's intensity between minIntensity and maxIntensity every frame. Each instance
 * starts at a random phase, so several lights pulse out of step with one another.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class LightLerp : MonoBehaviour
{
    public Light2D light2D;
    public float minIntensity = 0.5f;
    public float maxIntensity = 1.5f;
    public float lerpSpeed = 2.0f;
    public float randomPhaseRange = 10f;

    float t;

    void Reset()
    {
        light2D = GetComponent<Light2D>();
    }

    void Awake()
    {
        t = Random.Range(0f, randomPhaseRange);
    }

    void Update()
    {
        if (light2D == null) return;

        t += Time.deltaTime * lerpSpeed;
        // PingPong takes t from 0 up to 1 and back down. With lerpSpeed 2, one sweep from minimum
        // to maximum takes half a second.
        light2D.intensity = Mathf.Lerp(minIntensity, maxIntensity, Mathf.PingPong(t, 1.0f));
    }
}
