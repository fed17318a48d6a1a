/*
 * Drives the visuals of one spell slot: two radial fill images for cooldown progress, a jittering
 * image while the spell is ready, and a mouse icon that dips when pressed and shakes sideways
 * after a failed input. Callers push state through the public setters, and Update turns the ready
 * flag, pressed flag and shake timer into per-frame offsets. References and base positions are
 * resolved lazily by EnsureInitialized, so the public methods can run before Awake has.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(CanvasGroup))]
public class SpellCooldown : MonoBehaviour
{
    [SerializeField] private float shakeAmount = 4f;
    [SerializeField] private float shakeFrequency = 35f;
    [SerializeField] private float mousePressedYOffset = -4f;
    [SerializeField] private float mouseFailShakeAmount = 2f;
    [SerializeField] private float mouseFailShakeDuration = 0.25f;
    [SerializeField] private float mouseFailShakeFrequency = 35f;
    [SerializeField] private Image radialLoadingBar1;
    [SerializeField] private Image radialLoadingBar2;
    [SerializeField] private Image readyShakeImage;
    [SerializeField] private RectTransform mouseImage;

    private RectTransform rectTransform;
    private CanvasGroup canvasGroup;
    private RectTransform readyShakeRectTransform;
    private RectTransform mouseRectTransform;
    private Vector2 readyShakeBasePosition;
    private Vector2 mouseBasePosition;
    private float mouseFailShakeTimer;
    private bool isReady;
    private bool isMousePressed;
    private bool isOnCooldown;
    private bool hasMouseReadyColor;

    private void Awake()
    {
        EnsureInitialized();
        SetCooldownProgress(0f);
        SetReady(false);
    }

    private void Update()
    {
        EnsureInitialized();
        UpdateReadyShake();
        UpdateMouseIcon();
    }

    private void UpdateReadyShake()
    {
        // When not ready, the image is snapped back to its captured base position so it never
        // stays offset after the shake stops.
        if (!isReady || readyShakeRectTransform == null)
        {
            if (readyShakeRectTransform != null)
                readyShakeRectTransform.anchoredPosition = readyShakeBasePosition;

            return;
        }

        // Unscaled time keeps the shake running while the game is paused; the 1.27 factor gives
        // the y axis a different frequency from x, so the offset wanders instead of tracing a
        // fixed circle.
        float x = Mathf.Sin(Time.unscaledTime * shakeFrequency) * shakeAmount;
        float y = Mathf.Cos(Time.unscaledTime * shakeFrequency * 1.27f) * shakeAmount;
        readyShakeRectTransform.anchoredPosition = readyShakeBasePosition + new Vector2(x, y);
    }

    private void UpdateMouseIcon()
    {
        if (mouseRectTransform == null)
            return;

        // The offset is rebuilt from zero on each call and added to the captured base position, so
        // the press and shake effects never accumulate.
        Vector2 anchoredPosition = isMousePressed
            ? new Vector2(0f, mousePressedYOffset)
            : Vector2.zero;

        if (mouseFailShakeTimer > 0f)
        {
            // The timer counts down in unscaled seconds; with the default 0.25 s, the sideways
            // shake of up to 2 units lasts about 15 frames at 60 fps.
            mouseFailShakeTimer = Mathf.Max(0f, mouseFailShakeTimer - Time.unscaledDeltaTime);
            float x = Mathf.Sin(Time.unscaledTime * mouseFailShakeFrequency) * mouseFailShakeAmount;
            anchoredPosition.x += x;
        }

        mouseRectTransform.anchoredPosition = mouseBasePosition + anchoredPosition;
    }

    public void SetUnlocked(bool unlocked)
    {
        EnsureInitialized();
        // Locking hides the slot through alpha only, and it also resets the slot to empty and not
        // ready.
        canvasGroup.alpha = unlocked ? 1f : 0f;

        if (!unlocked)
        {
            isOnCooldown = false;
            SetCooldownProgress(0f);
            SetReady(false);
        }
    }

    public void SetCooldownProgress(float progress)
    {
        EnsureInitialized();

        float clampedProgress = Mathf.Clamp01(progress);

        if (radialLoadingBar1 != null)
            radialLoadingBar1.fillAmount = clampedProgress;

        if (radialLoadingBar2 != null)
            radialLoadingBar2.fillAmount = clampedProgress;
    }

    public void BeginCooldown()
    {
        SetReady(false);
        isOnCooldown = true;
        SetCooldownProgress(0f);
    }

    public void SetReady(bool ready)
    {
        EnsureInitialized();
        isReady = ready;

        if (ready)
            isOnCooldown = false;

        if (readyShakeRectTransform != null && !ready)
            readyShakeRectTransform.anchoredPosition = readyShakeBasePosition;
    }

    public void SetMousePressed(bool pressed)
    {
        EnsureInitialized();
        isMousePressed = pressed;

        UpdateMouseIcon();
    }

    public void PlayUnavailableInputShake()
    {
        EnsureInitialized();
        mouseFailShakeTimer = mouseFailShakeDuration;
        UpdateMouseIcon();
    }

    /// <summary>
    /// Base positions are captured the first time each transform is found, so they reflect the
    /// layout at initialization and later offsets are measured from them.
    /// </summary>
    private void EnsureInitialized()
    {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();

        if (canvasGroup == null)
            canvasGroup = GetComponent<CanvasGroup>();

        if (readyShakeImage != null && readyShakeRectTransform == null)
        {
            readyShakeRectTransform = readyShakeImage.rectTransform;
            readyShakeBasePosition = readyShakeRectTransform.anchoredPosition;
        }

        if (mouseImage != null && mouseRectTransform == null)
        {
            mouseRectTransform = mouseImage;
            mouseBasePosition = mouseImage.anchoredPosition;
            hasMouseReadyColor = true;
        }
    }
}
