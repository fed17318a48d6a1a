/*
 * Ping-pongs an Image's color between colorA and colorB on unscaled time. At random intervals it
 * flashes blinkColor, holds it briefly, then fades back to the current base color. Once the colors
 * match closely, it schedules the next blink; the base animation is paused while a blink is
 * running.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class UIImageColorAnimator : MonoBehaviour
{
    private Image img;

    [Header("Base Lerp")]
    public Color colorA = Color.white;
    public Color colorB = Color.red;
    public float lerpSpeed = 1f;

    [Header("Blink")]
    public Color blinkColor = Color.yellow;
    public float blinkFadeSpeed = 8f;
    public float minBlinkInterval = 2f;
    public float maxBlinkInterval = 5f;
    public float blinkHoldTime = 0.05f;

    /// <summary>
    /// Position between colorA (0) and colorB (1), and the direction it is moving.
    /// </summary>
    private float t = 0f;
    private bool forward = true;

    private float nextBlinkTime;
    private bool blinking = false;
    private float blinkTimer;

    private Color preBlinkColor;

    void Awake()
    {
        img = GetComponent<Image>();
        ScheduleNextBlink();
    }

    void Update()
    {
        float dt = Time.unscaledDeltaTime;

        if (blinking)
        {
            HandleBlink(dt);
            // The base animation stops during a blink, so t and the fade target stay fixed.
            return;
        }

        AnimateBase(dt);

        if (Time.unscaledTime >= nextBlinkTime)
        {
            StartBlink();
        }
    }

    void AnimateBase(float dt)
    {
        // With lerpSpeed 1, one trip from colorA to colorB takes 1 second.
        t += (forward ? 1f : -1f) * lerpSpeed * dt;

        // Clamps at either end and reverses direction.
        if (t >= 1f) { t = 1f; forward = false; }
        else if (t <= 0f) { t = 0f; forward = true; }

        img.color = Color.Lerp(colorA, colorB, t);
    }

    void StartBlink()
    {
        blinking = true;
        blinkTimer = 0f;

        preBlinkColor = img.color;
        img.color = blinkColor;
    }

    void HandleBlink(float dt)
    {
        blinkTimer += dt;

        // The blink color stays exactly as set until blinkHoldTime has passed.
        if (blinkTimer < blinkHoldTime) return;

        Color target = Color.Lerp(colorA, colorB, t);

        // Moves a fraction of the remaining gap each frame, e.g. 8 * 0.016 = 0.128 at 60 fps, so
        // the approach slows as it nears the target.
        img.color = Color.Lerp(img.color, target, blinkFadeSpeed * dt);

        // Sum of squared channel differences; 0.0001 equals a 0.01 gap in a single channel.
        if (ColorDistanceSqr(img.color, target) < 0.0001f)
        {
            blinking = false;
            ScheduleNextBlink();
        }
    }

    void ScheduleNextBlink()
    {
        // The next blink comes a random 2 to 5 seconds later with the default intervals.
        nextBlinkTime = Time.unscaledTime +
            Random.Range(minBlinkInterval, maxBlinkInterval);
    }

    float ColorDistanceSqr(Color a, Color b)
    {
        float r = a.r - b.r;
        float g = a.g - b.g;
        float bea = a.b - b.b;
        float af = a.a - b.a;

        return r * r + g * g + bea * bea + af * af;
    }
}
