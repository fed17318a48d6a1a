/*
 * Chooses which GameScene is shown for a level. It cross-fades the post-processing weights of the
 * outgoing and incoming scenes over unscaled time, then leaves only the chosen scene active. Every
 * public entry point funnels into the private SetScene, which cancels any running swap and circle
 * animation before starting a new one, or applies the result instantly when this component is
 * inactive. For king-of-the-hill modes, once the swap finishes it pulses the new scene's circle
 * tilemap between two colors and then restores the tilemap's own color.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Tilemaps;

public class SceneSwapper : MonoBehaviour
{
    /// <summary>
    /// Matched by each entry's scene field in GetScene; the first entry is the fallback when
    /// nothing matches.
    /// </summary>
    public GameScene[] scenes;
    public float postProcessingWeightLerpDuration = 0.5f;

    [Header("King of the Hill Circle")]
    [SerializeField] private Color kingOfTheHillColorA = Color.white;
    [SerializeField] private Color kingOfTheHillColorB = Color.yellow;
    [SerializeField][Min(0.01f)] private float kingOfTheHillColorLerpDuration = 0.35f;
    /// <summary>
    /// Each cycle is one A to B to A round trip.
    /// </summary>
    [SerializeField][Min(1)] private int kingOfTheHillColorCycles = 4;

    /// <summary>
    /// Kept so a new SetScene call can stop a swap that is still fading.
    /// </summary>
    private Coroutine sceneSwapCoroutine;
    private Coroutine circleColorCoroutine;
    private GameScene currentScene;
    /// <summary>
    /// Set together with originalCircleColor when a pulse starts and cleared when it ends or is
    /// stopped, so a stop knows which tilemap to restore.
    /// </summary>
    private Tilemap animatedCircleTilemap;
    private Color originalCircleColor;

    public void SetSceneForLevel(int level)
    {
        // A missing manager yields a null level, which the overload below maps to LevelScene.None
        // with no circle animation.
        Level levelSettings = LevelManager.Instance != null ? LevelManager.Instance.GetLevelAt(level) : null;
        SetSceneForLevel(levelSettings);
    }

    public void SetSceneForLevel(Level level)
    {
        LevelScene sceneType = level != null ? level.scene : LevelScene.None;
        bool animateKingOfTheHillCircle = level != null && level.mode.UsesKingOfTheHill();
        SetScene(sceneType, animateKingOfTheHillCircle);
    }

    public void SetScene(LevelScene sceneType)
    {
        SetScene(sceneType, false);
    }

    private void SetScene(LevelScene sceneType, bool animateKingOfTheHillCircle)
    {
        // Restores the previous scene's circle color first, before that scene can be deactivated
        // mid-pulse.
        StopCircleColorCycle();

        if (sceneSwapCoroutine != null)
        {
            StopCoroutine(sceneSwapCoroutine);
            sceneSwapCoroutine = null;
        }

        // Unity cannot start a coroutine on an inactive or disabled behaviour, so that case takes
        // the instant path.
        if (isActiveAndEnabled)
        {
            sceneSwapCoroutine = StartCoroutine(SetSceneRoutine(sceneType, animateKingOfTheHillCircle));
        }
        else
        {
            SetSceneImmediate(sceneType, animateKingOfTheHillCircle);
        }
    }
    
    IEnumerator SetSceneRoutine(LevelScene sceneType, bool animateKingOfTheHillCircle)
    {
        GameScene activeScene = GetScene(sceneType);
        // GetScene returns null only when scenes is null or empty; in that case nothing is
        // changed.
        if (activeScene == null)
        {
            yield break;
        }

        // Before any swap has completed, the first scene whose GameObject is itself active is
        // treated as the one fading out.
        GameScene sceneToFadeOut = currentScene ?? GetActiveScene();

        foreach (GameScene scene in scenes)
        {
            if (scene == null || scene.gameObject == null)
            {
                continue;
            }

            // Only the incoming and outgoing scenes are switched on here; any others keep their
            // state until the final loop.
            bool shouldBeActive = scene == activeScene || scene == sceneToFadeOut;
            if (shouldBeActive)
            {
                scene.gameObject.SetActive(true);
            }
        }

        float duration = Mathf.Max(0.01f, postProcessingWeightLerpDuration);
        float elapsed = 0f;

        // The weights are captured once so each frame lerps from a fixed start. For example, a
        // start of 0.3 toward a target of 0 gives 0.15 at t = 0.5.
        float[] startWeights = new float[scenes.Length];
        for (int i = 0; i < scenes.Length; i++)
        {
            var volume = scenes[i]?.postProcessingVolume;
            startWeights[i] = volume != null ? volume.weight : 0f;
        }

        while (elapsed < duration)
        {
            // Unscaled time keeps the fade running while Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            for (int i = 0; i < scenes.Length; i++)
            {
                var scene = scenes[i];
                if (scene == null || scene.postProcessingVolume == null)
                {
                    continue;
                }

                float targetWeight = scene == activeScene ? 1f : 0f;
                scene.postProcessingVolume.weight = Mathf.Lerp(startWeights[i], targetWeight, t);
            }

            yield return null;
        }

        // Snaps the weights to exactly 0 or 1 and deactivates every scene except the active one,
        // including scenes that were neither incoming nor outgoing.
        foreach (GameScene scene in scenes)
        {
            if (scene == null)
            {
                continue;
            }

            if (scene.postProcessingVolume != null)
            {
                scene.postProcessingVolume.weight = scene == activeScene ? 1f : 0f;
            }

            if (scene.gameObject != null)
            {
                scene.gameObject.SetActive(scene == activeScene);
            }
        }

        // Set only after the fade ends, so an interrupted swap leaves the older scene as the next
        // fade-out source.
        currentScene = activeScene;
        if (animateKingOfTheHillCircle)
        {
            StartCircleColorCycle(activeScene);
        }
        sceneSwapCoroutine = null;
    }

    private void SetSceneImmediate(LevelScene sceneType, bool animateKingOfTheHillCircle)
    {
        GameScene activeScene = GetScene(sceneType);
        if (activeScene == null)
        {
            return;
        }

        foreach (GameScene scene in scenes)
        {
            if (scene == null)
            {
                continue;
            }

            if (scene.gameObject != null)
            {
                scene.gameObject.SetActive(scene == activeScene);
            }

            if (scene.postProcessingVolume != null)
            {
                scene.postProcessingVolume.weight = scene == activeScene ? 1f : 0f;
            }
        }

        currentScene = activeScene;
        if (animateKingOfTheHillCircle && isActiveAndEnabled)
        {
            StartCircleColorCycle(activeScene);
        }
    }

    private void StartCircleColorCycle(GameScene scene)
    {
        // Scenes without a circle tilemap get no animation.
        if (scene?.circleTilemap == null)
        {
            return;
        }

        animatedCircleTilemap = scene.circleTilemap;
        originalCircleColor = animatedCircleTilemap.color;
        circleColorCoroutine = StartCoroutine(CycleCircleColor());
    }

    private IEnumerator CycleCircleColor()
    {
        // With the defaults, the sequence runs original to A, then four times A to B and B to A,
        // then A back to the original. That is 10 lerps of 0.35 s each, about 3.5 s in total.
        yield return LerpCircleColor(originalCircleColor, kingOfTheHillColorA);

        int cycleCount = Mathf.Max(1, kingOfTheHillColorCycles);
        for (int i = 0; i < cycleCount; i++)
        {
            yield return LerpCircleColor(kingOfTheHillColorA, kingOfTheHillColorB);
            yield return LerpCircleColor(kingOfTheHillColorB, kingOfTheHillColorA);
        }

        yield return LerpCircleColor(kingOfTheHillColorA, originalCircleColor);
        if (animatedCircleTilemap != null)
        {
            animatedCircleTilemap.color = originalCircleColor;
        }

        animatedCircleTilemap = null;
        circleColorCoroutine = null;
    }

    private IEnumerator LerpCircleColor(Color from, Color to)
    {
        float duration = Mathf.Max(0.01f, kingOfTheHillColorLerpDuration);
        float elapsed = 0f;

        // Ends early if the tilemap compares equal to null, for example after it has been
        // destroyed.
        while (elapsed < duration && animatedCircleTilemap != null)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            animatedCircleTilemap.color = Color.Lerp(from, to, t);
            yield return null;
        }

        // Forces the exact end color, since the last frame's t may land short of it when the loop
        // exits early.
        if (animatedCircleTilemap != null)
        {
            animatedCircleTilemap.color = to;
        }
    }

    /// <summary>
    /// Restores the captured color so an interrupted pulse never leaves the tilemap tinted.
    /// </summary>
    private void StopCircleColorCycle()
    {
        if (circleColorCoroutine != null)
        {
            StopCoroutine(circleColorCoroutine);
            circleColorCoroutine = null;
        }

        if (animatedCircleTilemap != null)
        {
            animatedCircleTilemap.color = originalCircleColor;
            animatedCircleTilemap = null;
        }
    }

    /// <summary>
    /// Restores the circle color when the component is disabled mid-pulse.
    /// </summary>
    private void OnDisable()
    {
        StopCircleColorCycle();
    }

    private GameScene GetActiveScene()
    {
        if (scenes == null)
        {
            return null;
        }

        foreach (GameScene scene in scenes)
        {
            if (scene?.gameObject != null && scene.gameObject.activeSelf)
            {
                return scene;
            }
        }

        return null;
    }

    /// <summary>
    /// An unmatched type logs a warning and falls back to scenes[0]. For example, a request for
    /// None with no None entry returns the first scene.
    /// </summary>
    private GameScene GetScene(LevelScene sceneType)
    {
        if (scenes == null || scenes.Length == 0)
        {
            Debug.LogWarning($"No scene found for {sceneType}");
            return null;
        }

        foreach (GameScene scene in scenes)
        {
            if (scene != null && scene.scene == sceneType)
            {
                return scene;
            }
        }

        Debug.LogWarning($"No scene found for {sceneType}");
        return scenes[0];
    }
}
