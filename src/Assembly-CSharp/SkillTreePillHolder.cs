/*
 * Shows a skill's progress as a row of pill sprites, or as "current / total" text when there are
 * more than MaxVisiblePills levels and a text object is set. Init rebuilds the child pills for a
 * level count, keeping the text object. LayoutSprites then caches every child SpriteRenderer and
 * spreads them across maxWidth. SetLevel and SetColor work only on that cache, so they affect
 * nothing until a layout has run. A level increase also pops the newly filled pill with a scale
 * animation.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class SkillTreePillHolder : MonoBehaviour
{
    private const int MaxVisiblePills = 6;

    [SerializeField] private GameObject pillPrefab;

    [SerializeField] private Sprite filledPillSprite;

    [SerializeField] private Sprite emptyPillSprite;

    [SerializeField] private float maxWidth = 500f;

    [SerializeField] private float spacing = 10f;

    [SerializeField] private float animationDuration = 0.3f;

    [SerializeField] private TMP_Text levelText;

    private SpriteRenderer[] spriteRenderers;
    private int currentLevel;
    /// <summary>
    /// Starts at -1, an impossible count after clamping, so the first Init always builds.
    /// </summary>
    private int initializedLevels = -1;

    private void OnEnable()
    {
        LayoutSprites();
    }

    public void Init(int numberOfLevels)
    {
        // Zero or negative counts become one level, which gets no pills.
        numberOfLevels = Mathf.Max(1, numberOfLevels);

        // The same count again keeps the existing pills and skips the rebuild.
        if (initializedLevels == numberOfLevels)
            return;

        initializedLevels = numberOfLevels;

        // Iterates backwards so removing children does not shift the indices still to visit; the
        // text object, or any child that contains it, is kept.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            if (levelText != null && (child == levelText.transform || levelText.transform.IsChildOf(child)))
                continue;

            // Destroy only takes effect at the end of the frame, so unparenting first keeps
            // LayoutSprites below from finding the old pills.
            child.SetParent(null);
            Destroy(child.gameObject);
        }

        // If levelText is null, more than six levels still get one pill each.
        bool showLevelText = numberOfLevels > MaxVisiblePills && levelText != null;

        if (levelText != null)
        {
            levelText.gameObject.SetActive(showLevelText);
            levelText.text = $"{currentLevel} / {numberOfLevels}";
        }

        if (showLevelText)
        {
            LayoutSprites();
            return;
        }

        if (numberOfLevels <= 1)
        {
            LayoutSprites();
            return;
        }

        for (int i = 0; i < numberOfLevels; i++)
        {
            Instantiate(pillPrefab, transform);
        }

        LayoutSprites();
    }

    public void SetLevel(int level)
    {
        bool increased = level > currentLevel;
        // The pill that became filled, e.g. level 3 fills indices 0 to 2 and animates index 2.
        int changedPillIndex = level - 1;

        currentLevel = level;

        if (levelText != null)
        {
            // Uses initializedLevels, so before any Init the total reads -1.
            levelText.text = $"{currentLevel} / {initializedLevels}";
        }

        if (spriteRenderers == null || spriteRenderers.Length == 0)
            return;

        for (int i = 0; i < spriteRenderers.Length; i++)
        {
            spriteRenderers[i].sprite = i < level ? filledPillSprite : emptyPillSprite;
        }

        // Only increases animate; a level beyond the pill count, or zero, changes sprites without
        // animation.
        if (increased && changedPillIndex >= 0 && changedPillIndex < spriteRenderers.Length)
        {
            StartCoroutine(AnimatePill(spriteRenderers[changedPillIndex].transform));
        }
    }

    /// <summary>
    /// Scales the pill to 1.5 times its size over half of animationDuration and back over the other
    /// half, e.g. 0.15 s each for 0.3.
    /// </summary>
    private IEnumerator AnimatePill(Transform pillTransform)
    {
        Vector3 originalScale = pillTransform.localScale;
        Vector3 peakScale = originalScale * 1.5f;

        float halfDuration = animationDuration / 2f;

        float t = 0f;
        while (t < halfDuration)
        {
            pillTransform.localScale = Vector3.Lerp(originalScale, peakScale, t / halfDuration);
            yield return null;
            t += Time.deltaTime;
        }
        // Frame steps rarely land exactly on the end, so the exact peak and original scales are
        // set after each loop.
        pillTransform.localScale = peakScale;

        t = 0f;
        while (t < halfDuration)
        {
            pillTransform.localScale = Vector3.Lerp(peakScale, originalScale, t / halfDuration);
            yield return null;
            t += Time.deltaTime;
        }
        pillTransform.localScale = originalScale;
    }

    public void SetColor(Color color)
    {
        if (levelText != null)
        {
            levelText.color = color;
        }

        if (spriteRenderers == null || spriteRenderers.Length == 0)
            return;

        foreach (var renderer in spriteRenderers)
        {
            renderer.color = color;
        }
    }

    /// <summary>
    /// Also rebuilds the cache that SetLevel and SetColor use.
    /// </summary>
    public void LayoutSprites()
    {
        List<SpriteRenderer> renderers = new List<SpriteRenderer>();

        foreach (Transform child in transform)
        {
            SpriteRenderer sr = child.GetComponent<SpriteRenderer>();
            if (sr != null)
                renderers.Add(sr);
        }

        spriteRenderers = renderers.ToArray();

        if (spriteRenderers.Length == 0)
            return;

        // With maxWidth 500, spacing 10 and 6 pills: 500 minus 50 leaves 450, so each pill is 75
        // wide.
        float totalSpacing = spacing * (spriteRenderers.Length - 1);
        float availableWidth = maxWidth - totalSpacing;
        float spriteWidth = availableWidth / spriteRenderers.Length;

        // The row is centred on the holder: with the example above, centres run from -212.5 to
        // 212.5 in steps of 85.
        float currentX = -maxWidth / 2f;

        foreach (var sr in spriteRenderers)
        {
            Transform srTransform = sr.transform;

            srTransform.localPosition = new Vector3(currentX + spriteWidth / 2f, 0f, 0f);

            sr.size = new Vector2(spriteWidth, sr.size.y);

            SpriteRenderer outline = null;
            // The first other SpriteRenderer under the pill, inactive ones included, is treated as
            // its outline and given the same width.
            foreach (SpriteRenderer candidate in srTransform.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (candidate != sr)
                {
                    outline = candidate;
                    break;
                }
            }
            if (outline != null)
            {
                outline.size = new Vector2(spriteWidth, outline.size.y);
            }

            currentX += spriteWidth + spacing;
        }
    }
}
