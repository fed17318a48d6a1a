/*
 * Pooled decal that, once StartLifetime is called, stays fully visible for visibleDuration. It
 * then fades its sprite alpha to zero over fadeDuration on scaled time and hands itself back to
 * BloodDecalPool. StartLifetime stops any earlier run first, so reusing a decal restarts its
 * timer.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class BloodDecal : MonoBehaviour {

    [Header("Lifetime")]
    [Tooltip("Seconds the decal stays at full alpha before fading.")]
    [Min(0f)] public float visibleDuration = 8f;
    [Tooltip("Seconds the decal takes to fade out before returning to the pool.")]
    [Min(0f)] public float fadeDuration = 2f;

    private SpriteRenderer spriteRenderer;

    void Awake() {
        spriteRenderer = GetComponent<SpriteRenderer>();
    }

    public void StartLifetime() {
        StopAllCoroutines();
        StartCoroutine(FadeAndReturn());
    }

    IEnumerator FadeAndReturn() {
        yield return new WaitForSeconds(visibleDuration);

        // The fade starts from the sprite's current alpha and keeps its colour.
        Color color = spriteRenderer.color;
        float startAlpha = color.a;
        float elapsed = 0f;
        while(elapsed < fadeDuration) {
            elapsed += Time.deltaTime;
            color.a = Mathf.Lerp(startAlpha, 0f, elapsed / fadeDuration);
            spriteRenderer.color = color;
            yield return null;
        }

        BloodDecalPool.Instance.ReturnDecal(this);
    }
}
