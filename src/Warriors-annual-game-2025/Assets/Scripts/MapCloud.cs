/*
 * Moves a map cloud around its starting point, choosing a random sprite, shadow length, start
 * phase and speed factor once in Awake so clouds with the same settings drift out of step. Nothing
 * moves until UpdateAnimation is called.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MapCloud : MonoBehaviour
{
    public List<Sprite> cloudImages = new();
    [Header("References")]
    public Image uiImage;
    public Shadow shadow;

    [Header("Movement")]
    [Tooltip("Maximum horizontal and vertical movement from the cloud's spawn position.")]
    public Vector2 movePixels = new(12, 6);
    [Min(0)] public float moveSpeed = 0.2f;

    [Header("Shadow")]
    public Vector2 shadowOffset = new(150, -300);
    public Vector2 shadowOffsetMultiplierRange = new(0.8f, 1.2f);

    private RectTransform imageRect;
    private Vector2 spawnPosition;
    private float movementPhase;
    private float movementSpeedMultiplier;

    private void Awake()
    {
        if (uiImage == null)
        {
            uiImage = GetComponent<Image>();
        }

        if (uiImage != null)
        {
            imageRect = uiImage.rectTransform;
            SetRandomCloudImage();
            spawnPosition = imageRect.anchoredPosition;
            if (shadow == null)
            {
                shadow = uiImage.GetComponent<Shadow>();
            }
        }

        movementPhase = Random.Range(0f, Mathf.PI * 2f);
        movementSpeedMultiplier = Random.Range(0.8f, 1.2f);

        if (shadow != null)
        {
            float minShadowMultiplier = Mathf.Min(shadowOffsetMultiplierRange.x, shadowOffsetMultiplierRange.y);
            float maxShadowMultiplier = Mathf.Max(shadowOffsetMultiplierRange.x, shadowOffsetMultiplierRange.y);
            // Min and Max let the range be entered in either order. With the default offset (150,
            // -300) and a factor of 0.8, the shadow lands at (120, -240).
            shadow.effectDistance = shadowOffset * Random.Range(minShadowMultiplier, maxShadowMultiplier);
        }

    }

    public void UpdateAnimation()
    {
        if (imageRect == null)
        {
            return;
        }

        float phase = movementPhase + Time.time * moveSpeed * movementSpeedMultiplier;
        // The y sine runs at 0.73 times the x rate with a 1.2 radian shift, so the cloud wanders
        // in a loop instead of sliding along a diagonal. With movePixels (12, 6) it stays within
        // 12 px sideways and 6 px vertically of its spawn point.
        Vector2 offset = new(
            Mathf.Sin(phase) * movePixels.x,
            Mathf.Sin(phase * 0.73f + 1.2f) * movePixels.y);

        imageRect.anchoredPosition = spawnPosition + offset;
    }

    private void SetRandomCloudImage()
    {
        if (cloudImages == null || cloudImages.Count == 0)
        {
            return;
        }

        // Starts at a random index and walks the list cyclically, so a null slot falls through to
        // the next one. With three entries and a start of 2, the order tried is 2, 0, 1. If every
        // entry is null, the image keeps its current sprite.
        int startIndex = Random.Range(0, cloudImages.Count);
        for (int offset = 0; offset < cloudImages.Count; offset++)
        {
            Sprite sprite = cloudImages[(startIndex + offset) % cloudImages.Count];
            if (sprite == null)
            {
                continue;
            }

            uiImage.sprite = sprite;
            uiImage.SetNativeSize();
            return;
        }
    }
}
