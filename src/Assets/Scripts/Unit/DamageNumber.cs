/*
 * Floating number that Show sets up and Update animates every frame until it destroys itself after
 * duration seconds. Show fixes the text, colour, critical scale and start position. Update then
 * eases the number upward and fades it out on scaled time, so it freezes while the game is paused.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// A number that rises from where it was spawned, fades out and then removes itself.
/// </summary>
public class DamageNumber : MonoBehaviour
{
    [SerializeField] private TMP_Text text;
    [Tooltip("Renderer of the text, sorted above whatever the number is shown on.")]
    [SerializeField] private Renderer textRenderer;

    [Header("Motion")]
    [SerializeField, Min(0.01f)] private float duration = 0.8f;
    [SerializeField] private float riseDistance = 0.6f;
    [SerializeField, Min(0f)] private float criticalScale = 1.4f;

    private Vector3 startLocalPosition;
    private Color baseColor;
    private float elapsed;

    public void Show(int amount, Color color, bool isCritical)
    {
        // Critical hits get a trailing mark, e.g. 25 shows as "25!".
        text.text = isCritical ? amount + "!" : amount.ToString();
        text.color = color;
        baseColor = color;
        // Multiplies the current scale, so calling Show twice on one instance compounds the
        // critical scale.
        transform.localScale *= isCritical ? criticalScale : 1f;
        startLocalPosition = transform.localPosition;
        elapsed = 0f;
    }

    public void SetSorting(int sortingLayerId, int sortingOrder)
    {
        if (textRenderer == null)
        {
            return;
        }

        textRenderer.sortingLayerID = sortingLayerId;
        textRenderer.sortingOrder = sortingOrder;
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        float progress = Mathf.Clamp01(elapsed / duration);
        // Ease-out rise: at progress 0.5 the number has covered 0.75 of riseDistance.
        float eased = 1f - (1f - progress) * (1f - progress);
        transform.localPosition = startLocalPosition + Vector3.up * (riseDistance * eased);

        Color color = baseColor;
        // Alpha falls quadratically, keeping 75% of its base value at progress 0.5 and reaching 0
        // at the end.
        color.a = baseColor.a * (1f - progress * progress);
        text.color = color;

        if (progress >= 1f)
        {
            Destroy(gameObject);
        }
    }
}
