/*
 * Makes a map path piece hop up by movePixels, with its shadow shifted to match, for part of each
 * sine cycle whenever UpdateAnimation is called. The phase is offset by the element's world x
 * position, so neighbouring pieces rise one after another and a bump appears to run along the
 * path.
 */
using UnityEngine;
using UnityEngine.UI;

public class MapLineElement : MonoBehaviour
{
    public Image uiImage;
    public Shadow shadow;
    public float movePixels = 4;
    public float shadowMovePixels = -4;
    public float waveFrequency = 1;
    public float xPositionPhaseScale = 0.1f;
    public float activationValue = 0.6f;

    private RectTransform imageRect;
    private Vector2 originalImagePosition;
    private Vector2 originalShadowDistance = new Vector2(0, -4);

    private void Awake()
    {
        if (uiImage == null)
        {
            uiImage = GetComponent<Image>();
        }

        if (uiImage != null)
        {
            imageRect = uiImage.rectTransform;
            originalImagePosition = imageRect.anchoredPosition;

            if (shadow == null)
            {
                shadow = uiImage.GetComponent<Shadow>();
            }
        }

        if (shadow != null)
        {
            originalShadowDistance = shadow.effectDistance;
        }
    }

    public void UpdateAnimation()
    {
        float wave = Mathf.Sin(Time.time * waveFrequency + transform.position.x * xPositionPhaseScale);
        // With the default threshold of 0.6, the piece is raised for about 30% of each cycle. A
        // cycle lasts 2π / waveFrequency seconds, about 6.3 s at 1. The change is a jump, not a
        // smooth rise.
        bool active = wave > activationValue;
        float verticalOffset = active ? movePixels : 0;
        float shadowOffset = active ? shadowMovePixels : 0;

        if (imageRect != null)
        {
            imageRect.anchoredPosition = originalImagePosition + new Vector2(0, verticalOffset);
        }

        if (shadow != null)
        {
            shadow.effectDistance = originalShadowDistance + new Vector2(0, shadowOffset);
        }
    }
}
