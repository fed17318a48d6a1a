/*
 * Runs the end-of-game cutscene. PlayOutro turns on the child objects, the outro camera,
 * post-processing and the first music track, then fades in the background and after it the crown
 * and queen. Each crown click moves the outro elements and drives the cursed shader values and the
 * vignette. The first click count of two or more starts two coroutines that run in parallel: one
 * waits for the rings to finish cursing and falling, then plays the map reveal. The other fades
 * out the crown and texts, waits on the shared ringFallSequenceFinished flag, and then shows the
 * outro UI, whose buttons lead to ConfirmMainMenu or ConfirmEndless.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

public class OutroManager : MonoBehaviour
{
    /// <summary>
    /// Size and margin, in GUI pixels, of the debug window that OnGUI pins to the top-right corner
    /// of the screen.
    /// </summary>
    private const float DebugWindowWidth = 140f;
    private const float DebugWindowHeight = 65f;
    private const float DebugWindowPadding = 10f;
    private const string CursedKingAchievementId = "ACH_CURSED_KING";
    /// <summary>
    /// Used only as the divisor for the vignette on each click, so intensity reaches its lowest
    /// value of 0.2 at the third click.
    /// </summary>
    private const int CursedClickCount = 3;

    public CrownPickup crownPickup;
    public List<OutroElement> outroElements;
    public List<TextMeshProUGUI> textElements;
    public OutroElement queen;
    public Animator queenSpriteAnimator;

    [SerializeField]
    private OutroRing outroRing;
    [SerializeField]
    private OutroRing secondOutroRing;
    [SerializeField]
    private OutroUI outroUI;

    public Volume postProcessingVolume;
    public Volume cameraVolume;

    public Camera outroCamera;

    /// <summary>
    /// Set true in Start, false by PlayOutro and true again when FinishOutro ends; ReturnToMap only
    /// acts while it is true, and ConfirmOutro does nothing while it is true.
    /// </summary>
    public bool finished = false;
    /// <summary>
    /// Starts true so the final wait in PlayAnimations cannot block unless a ring sequence is
    /// running; HandleCrownClicked sets it false before starting either coroutine.
    /// </summary>
    private bool ringFallSequenceFinished = true;
    /// <summary>
    /// Set by ConfirmOutro so a second button press cannot start another FinishOutro while one is
    /// running.
    /// </summary>
    private bool isFinishing = false;

    /// <summary>
    /// Assigned in Awake, so if several instances exist, the one whose Awake runs last is the one
    /// kept.
    /// </summary>
    public static OutroManager Instance
    {
        get; private set;
    }

    [Header("Cursed Sprite Materials")]
    [SerializeField]
    private List<CursedSpriteTarget> cursedSpriteTargets = new List<CursedSpriteTarget>();
    [SerializeField, Min(0f)]
    private float cursedLerpDuration = 0.2f;

    [Header("Opening Fade")]
    [SerializeField, Min(0f)]
    private float backgroundFadeDuration = 0.75f;
    [SerializeField, Min(0f)]
    private float characterFadeDuration = 0.5f;
    [SerializeField]
    private SpriteRenderer backgroundSprite;
    [SerializeField]
    private SpriteRenderer queenSprite;

    [Header("Map Reveal")]
    [SerializeField, Min(0f)]
    private float queenMapCrossfadeDuration = 0.5f;
    [SerializeField]
    private SpriteRenderer mapSprite;
    [SerializeField]
    private Material mapSourceMaterial;
    [SerializeField, Min(0f)]
    private float mapMoveDuration = 2f;
    [SerializeField, Min(0f)]
    private float mapHoldDuration = 1f;
    [SerializeField, Min(0f)]
    private float mapFadeOutDuration = 0.5f;
    [SerializeField]
    private float mapStartY = -8f;
    [SerializeField]
    private float mapFinalY = 0f;
    [SerializeField]
    private float mapStartCursedDistance = 0.01f;
    [SerializeField]
    private float mapFinalCursedDistance = 0.5f;

    public float zoomedInOrthographicSize = 3f;
    public float zoomedInDuration = 5f;
    public AudioResource outroMusicPartOne;
    public AudioResource outroMusicPartTwo;
    public float outroMusicPartOneFadeOutDuration = 0.2f;

    [Header("Debug")]
    [SerializeField]
    private bool debug = false;
    /// <summary>
    /// Makes sure the ring animations and the two end sequences start only once, however many times
    /// the crown is clicked after the second click.
    /// </summary>
    private bool hasStartedAnimations = false;
    /// <summary>
    /// Makes PlayOutro run only once, and also greys out the debug button after the outro has
    /// started.
    /// </summary>
    private bool hasStarted = false;

    private static readonly int CursedProperty = Shader.PropertyToID("_Cursed");
    private static readonly int CursedDistanceProperty = Shader.PropertyToID("_CursedDistance");

    /// <summary>
    /// Runtime copy of the map material that the cursed-distance animation writes to, so the shared
    /// source asset is left unchanged; it is destroyed on re-init and in OnDestroy.
    /// </summary>
    private Material mapMaterialInstance;

    /// <summary>
    /// Inspector setup for one sprite that gets cursed. The non-serialized fields hold runtime
    /// state: the material copy, the lerp that is running, and the current value, so that a new
    /// lerp starts from wherever the last one stopped.
    /// </summary>
    [System.Serializable]
    private class CursedSpriteTarget
    {
        public SpriteRenderer spriteRenderer;
        public Material sourceMaterial;
        [Range(0f, 1f)]
        public float endCursedValue = 0.84f;

        [System.NonSerialized]
        public Material materialInstance;
        [System.NonSerialized]
        public Coroutine lerpCoroutine;
        [System.NonSerialized]
        public float currentCursedValue;
    }

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Hides every child and marks the outro as finished, so the scene starts with the cutscene
    /// hidden and ReturnToMap is allowed before any outro has played.
    /// </summary>
    private void Start()
    {
        finished = true;
        DeactivateAllElements();
    }

    public void PlayOutro()
    {
        if (hasStarted)
        {
            return;
        }

        // The volume weight is set here, before the later null check on postProcessingVolume.
        postProcessingVolume.weight = 1f;
        hasStarted = true;
        SteamAchievementHelper.Unlock(CursedKingAchievementId);
        finished = false;
        GameManager.Instance.outroBeingPlayed = true;
        SetElementsActive(true);
        outroCamera.gameObject.SetActive(true);
        InitializeCursedSpriteMaterials();

        // Subscribed only once, because the hasStarted guard above stops PlayOutro from running a
        // second time.
        crownPickup.OnClicked.AddListener(HandleCrownClicked);
        queenSpriteAnimator.Play("NoCrown");
        CinematicBars.Instance.AnimateOn();

        if (postProcessingVolume != null && postProcessingVolume.profile.TryGet(out Vignette vignette))
        {
            // Starts at 0.4, which is also the start value of the per-click lerp in
            // HandleCrownClicked.
            vignette.intensity.value = 0.4f;
        }

        if (outroMusicPartOne != null)
        {
            AudioManager.Instance.StopAllMusic();
            AudioManager.Instance.PlayMusicSound(outroMusicPartOne, true);
        }

        // Runs the fade-in as a coroutine, so PlayOutro returns at once while the fade plays over
        // the next frames.
        StartCoroutine(PlayOpeningFade());
    }

    /// <summary>
    /// Disables the crown collider during the fade so it cannot be clicked before it is visible. It
    /// sets all four sprites to transparent, fades the background first, then the crown and queen
    /// together, and turns the collider back on at the end.
    /// </summary>
    private IEnumerator PlayOpeningFade()
    {
        SpriteRenderer crownSprite = crownPickup != null ? crownPickup.crownSpriteRenderer : null;
        // The queen sprite falls back to the first SpriteRenderer found under the queen element,
        // including inactive children.
        SpriteRenderer resolvedQueenSprite = queenSprite != null
            ? queenSprite
            : queen != null ? queen.GetComponentInChildren<SpriteRenderer>(true) : null;
        Collider2D crownCollider = crownPickup != null ? crownPickup.GetComponent<Collider2D>() : null;
        if (crownCollider != null)
        {
            crownCollider.enabled = false;
        }

        SetSpriteAlpha(backgroundSprite, 0f);
        SetSpriteAlpha(crownSprite, 0f);
        SetSpriteAlpha(resolvedQueenSprite, 0f);
        SetSpriteAlpha(mapSprite, 0f);

        yield return FadeSpritesToAlpha(backgroundFadeDuration, backgroundSprite);
        yield return FadeSpritesToAlpha(characterFadeDuration, crownSprite, resolvedQueenSprite);
        if (crownCollider != null)
        {
            crownCollider.enabled = true;
        }
    }

    /// <summary>
    /// Fades linearly from alpha 0, not from the current alpha, one step per frame, then forces
    /// exactly 1 because the last frame stops short of it. With a duration of zero the loop is
    /// skipped and the sprites snap to fully visible.
    /// </summary>
    private IEnumerator FadeSpritesToAlpha(float duration, params SpriteRenderer[] sprites)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            float alpha = Mathf.Lerp(0f, 1f, elapsed / duration);
            foreach (SpriteRenderer sprite in sprites)
            {
                SetSpriteAlpha(sprite, alpha);
            }

            elapsed += Time.deltaTime;
            yield return null;
        }

        foreach (SpriteRenderer sprite in sprites)
        {
            SetSpriteAlpha(sprite, 1f);
        }
    }

    /// <summary>
    /// Changes only the alpha and keeps the RGB values; a null renderer is ignored, so callers can
    /// pass optional sprites.
    /// </summary>
    private static void SetSpriteAlpha(SpriteRenderer sprite, float alpha)
    {
        if (sprite == null)
        {
            return;
        }

        Color color = sprite.color;
        color.a = alpha;
        sprite.color = color;
    }

    private void OnGUI()
    {
        if (!debug)
        {
            return;
        }

        // On a 1920-pixel-wide screen the window's left edge is at 1920 - 140 - 10 = 1770.
        GUILayout.BeginArea(new Rect((Screen.width - DebugWindowWidth) - DebugWindowPadding, DebugWindowPadding, DebugWindowWidth, DebugWindowHeight), "Outro Debug", GUI.skin.window);

        GUI.enabled = !hasStarted;
        if (GUILayout.Button("Play Outro", GUILayout.Height(28f)))
        {
            PlayOutro();
        }
        GUI.enabled = true;

        GUILayout.EndArea();
    }

    /// <summary>
    /// Called with the crown's running click count. Every click updates the shader, the element
    /// positions and the vignette; only a count of at least two can start the end sequences.
    /// </summary>
    private void HandleCrownClicked(int clickCount)
    {
        UpdateCursedSpriteMaterials(clickCount);

        for (int i = 0; i < outroElements.Count; i++)
        {
            outroElements[i].MoveToClickPosition(clickCount);
        }

        if (postProcessingVolume != null && postProcessingVolume.profile.TryGet(out Vignette vignette))
        {
            // Click 1 gives Lerp(0.4, 0.2, 1/3) ≈ 0.333, click 2 gives ≈ 0.267, and click 3 or
            // more gives 0.2 because Mathf.Lerp clamps t.
            float newIntensity = Mathf.Lerp(0.4f, 0.2f, clickCount / (float)CursedClickCount);
            StartCoroutine(LerpVignetteIntensity(vignette, vignette.intensity.value, newIntensity, 0.2f));
        }

        if (clickCount >= 2)
        {
            if (hasStartedAnimations)
            {
                return;
            }

            hasStartedAnimations = true;

            outroRing?.PlayAnimation();
            secondOutroRing?.PlayAnimation();
            // Must be cleared before PlayAnimations starts, or its final wait would pass at once
            // and the UI would appear during the map reveal.
            ringFallSequenceFinished = false;
            StartCoroutine(PlayRingFallSequence());
            StartCoroutine(PlayAnimations());
        }
    }

    /// <summary>
    /// A ring that is null counts as done, so with no rings assigned the sequence goes straight to
    /// the map reveal.
    /// </summary>
    private IEnumerator PlayRingFallSequence()
    {
        while ((outroRing != null && !outroRing.HasFinishedCursing) || (secondOutroRing != null && !secondOutroRing.HasFinishedCursing))
        {
            yield return null;
        }

        outroRing?.PlayFallAnimation();
        secondOutroRing?.PlayFallAnimation();

        while ((outroRing != null && !outroRing.HasFinishedFalling) || (secondOutroRing != null && !secondOutroRing.HasFinishedFalling))
        {
            yield return null;
        }

        yield return PlayMapRevealSequence();
        ringFallSequenceFinished = true;
    }


    /// <summary>
    /// Fades the queen out and the map in, slides the map from mapStartY to mapFinalY while its
    /// cursed distance grows, holds it, then fades it out.
    /// </summary>
    private IEnumerator PlayMapRevealSequence()
    {
        SpriteRenderer resolvedQueenSprite = queenSprite != null
            ? queenSprite
            : queen != null ? queen.GetComponentInChildren<SpriteRenderer>(true) : null;

        InitializeMapMaterial();
        SetSpriteAlpha(mapSprite, 0f);
        if (mapSprite != null)
        {
            // Resets only the height and keeps x and z, so the slide always starts from mapStartY.
            Vector3 startPosition = mapSprite.transform.localPosition;
            startPosition.y = mapStartY;
            mapSprite.transform.localPosition = startPosition;
        }

        // A crossfade: as t goes from 0 to 1, the queen's alpha falls while the map's alpha rises
        // by the same amount. A duration of zero skips it, and the assignments after the loop snap
        // both to their final values.
        float elapsed = 0f;
        while (elapsed < queenMapCrossfadeDuration)
        {
            float t = elapsed / queenMapCrossfadeDuration;
            SetSpriteAlpha(resolvedQueenSprite, 1f - t);
            SetSpriteAlpha(mapSprite, t);
            elapsed += Time.deltaTime;
            yield return null;
        }

        SetSpriteAlpha(resolvedQueenSprite, 0f);
        SetSpriteAlpha(mapSprite, 1f);
        AudioManager.Instance?.PlayUISound(mapFadeInSound, false);

        if (mapSprite != null)
        {
            Vector3 startPosition = mapSprite.transform.localPosition;
            Vector3 finalPosition = startPosition;
            finalPosition.y = mapFinalY;
            mapSprite.transform.localPosition = startPosition;

            elapsed = 0f;
            while (elapsed < mapMoveDuration)
            {
                // With the defaults, one second into the two-second move the map is at y = -4 and
                // the cursed distance is Lerp(0.01, 0.5, 0.5) = 0.255.
                float t = elapsed / mapMoveDuration;
                mapSprite.transform.localPosition = Vector3.Lerp(startPosition, finalPosition, t);
                mapMaterialInstance?.SetFloat(CursedDistanceProperty, Mathf.Lerp(mapStartCursedDistance, mapFinalCursedDistance, t));
                elapsed += Time.deltaTime;
                yield return null;
            }

            mapSprite.transform.localPosition = finalPosition;
            mapMaterialInstance?.SetFloat(CursedDistanceProperty, mapFinalCursedDistance);
        }

        // Skipped when the hold is zero, so the map fade-out starts in the same frame.
        if (mapHoldDuration > 0f)
        {
            yield return new WaitForSeconds(mapHoldDuration);
        }

        elapsed = 0f;
        while (elapsed < mapFadeOutDuration)
        {
            float remaining = 1f - (elapsed / mapFadeOutDuration);
            SetSpriteAlpha(mapSprite, remaining);
            elapsed += Time.deltaTime;
            yield return null;
        }

        SetSpriteAlpha(mapSprite, 0f);
    }

    /// <summary>
    /// Uses the assigned source material, or the renderer's shared material if none is set. Any
    /// earlier copy is destroyed before a new one is made, so repeated calls do not pile up
    /// material objects.
    /// </summary>
    private void InitializeMapMaterial()
    {
        if (mapSprite == null)
        {
            return;
        }

        Material sourceMaterial = mapSourceMaterial != null ? mapSourceMaterial : mapSprite.sharedMaterial;
        if (sourceMaterial == null)
        {
            return;
        }

        if (mapMaterialInstance != null)
        {
            Destroy(mapMaterialInstance);
        }

        mapMaterialInstance = new Material(sourceMaterial);
        mapMaterialInstance.name = sourceMaterial.name + " (Outro Map Instance)";
        mapMaterialInstance.SetFloat(CursedDistanceProperty, mapStartCursedDistance);
        mapSprite.material = mapMaterialInstance;
    }

    /// <summary>
    /// Gives each target a fresh material copy with _Cursed set to 0. Targets with no renderer, or
    /// with no material to copy, are skipped and get no instance, so the later updates ignore them.
    /// </summary>
    private void InitializeCursedSpriteMaterials()
    {
        foreach (CursedSpriteTarget target in cursedSpriteTargets)
        {
            if (target.spriteRenderer == null)
            {
                continue;
            }

            Material sourceMaterial = target.sourceMaterial != null
                ? target.sourceMaterial
                : target.spriteRenderer.sharedMaterial;

            if (sourceMaterial == null)
            {
                continue;
            }

            target.materialInstance = new Material(sourceMaterial);
            target.materialInstance.name = sourceMaterial.name + " (Outro Instance)";
            target.materialInstance.SetFloat(CursedProperty, 0f);
            target.spriteRenderer.material = target.materialInstance;
            target.currentCursedValue = 0f;
        }
    }

    private void UpdateCursedSpriteMaterials(int clickCount)
    {
        // Cursing is full at click 2, not 3: with the default end value of 0.84, click 1 aims for
        // 0.42 and click 2 or more aims for 0.84.
        float normalizedClick = Mathf.Clamp01(clickCount / 2f);

        foreach (CursedSpriteTarget target in cursedSpriteTargets)
        {
            if (target.materialInstance == null)
            {
                continue;
            }

            // Stops the running lerp so two coroutines cannot write the same property; the new
            // lerp starts from currentCursedValue, where the stopped one left off.
            if (target.lerpCoroutine != null)
            {
                StopCoroutine(target.lerpCoroutine);
            }

            float targetValue = Mathf.Lerp(0f, target.endCursedValue, normalizedClick);
            target.lerpCoroutine = StartCoroutine(LerpCursedValue(target, targetValue));
        }
    }

    /// <summary>
    /// Writes the interpolated value each frame, then the exact target at the end, and clears
    /// lerpCoroutine so UpdateCursedSpriteMaterials knows nothing is running.
    /// </summary>
    private IEnumerator LerpCursedValue(CursedSpriteTarget target, float targetValue)
    {
        float startValue = target.currentCursedValue;
        float elapsed = 0f;

        while (elapsed < cursedLerpDuration)
        {
            target.currentCursedValue = Mathf.Lerp(startValue, targetValue, elapsed / cursedLerpDuration);
            target.materialInstance.SetFloat(CursedProperty, target.currentCursedValue);
            elapsed += Time.deltaTime;
            yield return null;
        }

        target.currentCursedValue = targetValue;
        target.materialInstance.SetFloat(CursedProperty, targetValue);
        target.lerpCoroutine = null;
    }

    /// <summary>
    /// Linear blend from the given value to the target over the given time, then snaps to the
    /// target.
    /// </summary>
    private IEnumerator LerpVignetteIntensity(Vignette vignette, float value, float targetIntensity, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            vignette.intensity.value = Mathf.Lerp(value, targetIntensity, elapsed / duration);
            elapsed += Time.deltaTime;
            yield return null;
        }
        vignette.intensity.value = targetIntensity;
    }

    [SerializeField]
    private AudioResource mapFadeInSound;

    /// <summary>
    /// Swaps the music, starts the queen's walk, and fades the crown and all texts to transparent
    /// over half a second while keeping their RGB values. After a half-second pause it waits until
    /// the ring and map sequence clears its flag, then removes the cinematic bars and shows the
    /// outro UI.
    /// </summary>
    private IEnumerator PlayAnimations()
    {
        if (outroMusicPartTwo != null)
        {
            // Part two is played as a UI sound, not as music, while part one fades out on the
            // music channel.
            AudioManager.Instance.PlayUISound(outroMusicPartTwo, false);
        }

        if (outroMusicPartOne != null)
        {
            AudioManager.Instance.FadeOutMusicSound(outroMusicPartOne, outroMusicPartOneFadeOutDuration);
        }
        queenSpriteAnimator.Play("Walk");

        SpriteRenderer crownRenderer = crownPickup.crownSpriteRenderer;
        float fadeDuration = 0.5f;   // Length of fade
        float elapsed = 0f;

        Color startColor = crownRenderer.color;
        Color targetColor = new Color(startColor.r, startColor.g, startColor.b, 0f);

        // These lists run in parallel with textElements, so index i in each list refers to the
        // same text.
        List<Color> startTextColors = new List<Color>();
        List<Color> targetTextColors = new List<Color>();

        foreach (TextMeshProUGUI text in textElements)
        {
            startTextColors.Add(text.color);
            targetTextColors.Add(new Color(text.color.r, text.color.g, text.color.b, 0f));
        }

        // Fade over duration
        while (elapsed < fadeDuration)
        {
            crownRenderer.color = Color.Lerp(startColor, targetColor, elapsed / fadeDuration);

            for (int i = 0; i < textElements.Count; i++)
            {
                textElements[i].color = Color.Lerp(startTextColors[i], targetTextColors[i], elapsed / fadeDuration);
            }

            elapsed += Time.deltaTime;
            yield return null; // wait for next frame
        }

        // Ensure fully hidden at the end
        crownRenderer.color = targetColor;
        for (int i = 0; i < textElements.Count; i++)
        {
            textElements[i].color = targetTextColors[i];
        }

        yield return new WaitForSeconds(0.5f);

        while (!ringFallSequenceFinished)
        {
            yield return null;
        }

        CinematicBars.Instance?.AnimateOff();
        outroUI?.Show();
    }

    public void ConfirmMainMenu()
    {
        ConfirmOutro(true);
    }

    public void ConfirmEndless()
    {
        ConfirmOutro(false);
    }

    /// <summary>
    /// Ignored once the outro has finished or a finish is already running, so repeated button
    /// presses do nothing.
    /// </summary>
    private void ConfirmOutro(bool returnToMainMenu)
    {
        if (finished || isFinishing)
        {
            return;
        }

        isFinishing = true;
        StartCoroutine(FinishOutro(returnToMainMenu));
    }

    /// <summary>
    /// Fades both volumes to weight 0 over one second in parallel, and waits 1.2 seconds so the
    /// fades end before the game state changes. It then either clears time scales and loads the
    /// menu scene, or starts the endless loop.
    /// </summary>
    private IEnumerator FinishOutro(bool returnToMainMenu)
    {
        if (postProcessingVolume != null)
        {
            StartCoroutine(LerpVolumeWeight(postProcessingVolume, postProcessingVolume.weight, 0f, 1f));
        }

        if (cameraVolume != null)
        {
            StartCoroutine(LerpVolumeWeight(cameraVolume, cameraVolume.weight, 0f, 1f));
        }

        yield return new WaitForSeconds(1.2f);

        finished = true;
        GameManager.Instance.outroBeingPlayed = false;
        GameManager.Instance.OutroEnded();

        if (returnToMainMenu)
        {
            TimeManager.Instance?.ClearAllTimeScales();
            SceneManager.LoadScene("MenuScene");
        }
        else
        {
            GameManager.Instance.StartEndlessLoop();
        }
    }

    /// <summary>
    /// Only acts once the outro has finished and a GameManager exists; it hides the outro camera
    /// and children, then hands control back to the map.
    /// </summary>
    public void ReturnToMap()
    {
        if (!finished || GameManager.Instance == null)
        {
            return;
        }

        outroCamera.gameObject.SetActive(false);
        DeactivateAllElements();
        GameManager.Instance.ShowMap();
    }

    /// <summary>
    /// Lerps the weight over the given time and sets the exact target at the end, so a volume ends
    /// fully off even if the last frame stops short.
    /// </summary>
    private IEnumerator LerpVolumeWeight(Volume volume, float startWeight, float targetWeight, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            volume.weight = Mathf.Lerp(startWeight, targetWeight, elapsed / duration);
            elapsed += Time.deltaTime;
            yield return null;
        }
        volume.weight = targetWeight;
    }

    /// <summary>
    /// Sets the post-processing weight to 0 and turns off the direct children; the outro camera is
    /// only turned off by ReturnToMap.
    /// </summary>
    public void DeactivateAllElements()
    {
        postProcessingVolume.weight = 0f;
        SetElementsActive(false);
    }

    /// <summary>
    /// Only direct children are toggled; the objects nested under them keep their own active flags.
    /// </summary>
    private void SetElementsActive(bool active)
    {
        foreach (Transform child in transform)
        {
            child.gameObject.SetActive(active);
        }
    }

    /// <summary>
    /// Unsubscribes from the crown and destroys the runtime material copies; the source material
    /// assets are not touched.
    /// </summary>
    private void OnDestroy()
    {
        if (crownPickup != null)
        {
            crownPickup.OnClicked.RemoveListener(HandleCrownClicked);
        }

        foreach (CursedSpriteTarget target in cursedSpriteTargets)
        {
            if (target.materialInstance != null)
            {
                Destroy(target.materialInstance);
            }
        }

        if (mapMaterialInstance != null)
        {
            Destroy(mapMaterialInstance);
        }
    }
}
