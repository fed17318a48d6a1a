/*
 * Fades a full-screen image to opaque, swaps which camera object is active while the screen is
 * covered, then fades back, all on unscaled time. Cameras are collected in a set that holds the
 * three inspector ones from Awake plus any target passed in. A switch activates only its target
 * and deactivates every other registered camera.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ScreenFader : MonoBehaviour
{
    [SerializeField] private Image fadeImage;
    [SerializeField] private float fadeDuration = 0.35f;

    public GameObject mainGameCamera;
    public GameObject skillTreeCamera;
    public GameObject mapCamera;

    /// <summary>
    /// While true, new switch requests are dropped without invoking their callbacks.
    /// </summary>
    private bool isFading;
    /// <summary>
    /// A set, so registering the same camera twice has no effect.
    /// </summary>
    private readonly HashSet<GameObject> managedCameras = new HashSet<GameObject>();

    void Awake()
    {
        RegisterCamera(mainGameCamera);
        RegisterCamera(skillTreeCamera);
        RegisterCamera(mapCamera);
    }

    /* ---------- PUBLIC API ---------- */

    public void RegisterCamera(GameObject cameraObject)
    {
        if (cameraObject != null)
        {
            managedCameras.Add(cameraObject);
        }
    }

    public void SwitchToCamera(GameObject targetCamera, Action onComplete = null, Action onSwitch = null)
    {
        if (isFading)
        {
            return;
        }

        // A null target skips the fade and leaves the cameras unchanged, running onSwitch and then
        // onComplete immediately.
        if (targetCamera == null)
        {
            onSwitch?.Invoke();
            onComplete?.Invoke();
            return;
        }

        // Registering the target means later switches will deactivate it as well.
        RegisterCamera(targetCamera);

        StartCoroutine(FadeSwitch(
            () =>
            {
                foreach (GameObject cameraObject in managedCameras)
                {
                    if (cameraObject != null)
                    {
                        cameraObject.SetActive(cameraObject == targetCamera);
                    }
                }

                onSwitch?.Invoke();
            },
            onComplete
        ));
    }

    public void SwitchToSkillTree(Action onComplete = null)
    {
        SwitchToCamera(skillTreeCamera, onComplete);
    }

    public void SwitchToMap(Action onComplete = null)
    {
        SwitchToCamera(mapCamera, onComplete);
    }
    public void SwitchToGame(Action onComplete = null, Action onSwitch = null)
    {
        SwitchToCamera(mainGameCamera, onComplete, onSwitch);
    }

    /* ---------- INTERNAL ---------- */

    IEnumerator FadeSwitch(Action onMidFade, Action onComplete)
    {
        isFading = true;

        // Fade to black
        yield return Fade(0f, 1f);

        // Runs while the image is fully opaque, so the camera change is hidden.
        onMidFade?.Invoke();

        // Fade back in
        yield return Fade(1f, 0f);

        // Cleared before onComplete so the callback can start another switch.
        isFading = false;
        onComplete?.Invoke();
    }

    IEnumerator Fade(float from, float to)
    {
        float t = 0f;
        Color c = fadeImage.color;

        while (t < 1f)
        {
            // With 0.35 s and 60 fps, t rises about 0.048 per frame, so each half takes about 21
            // frames.
            t += Time.unscaledDeltaTime / fadeDuration;
            c.a = Mathf.Lerp(from, to, t);
            fadeImage.color = c;
            yield return null;
        }

        // t usually overshoots 1, so the alpha is snapped to the exact end value.
        c.a = to;
        fadeImage.color = c;
    }
}
