/*
 * Every frame, eases the indicator's world Y toward the button set by SetTarget and wobbles its
 * anchored X as a sine wave around the X it had in Awake. Both motions use unscaled time, so they
 * keep running while Time.timeScale is 0.
 */
using UnityEngine;

/// <summary>
/// Плавно выравнивает индикатор по вертикали с целевой кнопкой и покачивает его по горизонтали.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public sealed class CompendiumMenuButtonIndicator : MonoBehaviour
{
    [SerializeField] [Min(0f)] private float verticalLerpSpeed = 12f;
    [SerializeField] [Min(0f)] private float horizontalAmplitude = 2f;
    [SerializeField] [Min(0f)] private float horizontalCyclesPerSecond = 1f;

    private RectTransform rectTransform;
    private RectTransform target;
    private float originX;

    private void Awake()
    {
        rectTransform = (RectTransform)transform;
        originX = rectTransform.anchoredPosition.x;
    }

    private void Update()
    {
        if (target != null)
        {
            // Frame-rate independent exponential smoothing: at speed 12 and dt 1/60, 1 - e^-0.2 ≈
            // 0.18 of the remaining gap is closed each frame.
            float normalizedLerpSpeed = 1f - Mathf.Exp(-verticalLerpSpeed * Time.unscaledDeltaTime);
            Vector3 position = rectTransform.position;
            position.y = Mathf.Lerp(position.y, target.position.y, normalizedLerpSpeed);
            rectTransform.position = position;
        }

        Vector2 anchoredPosition = rectTransform.anchoredPosition;
        // X is recomputed from the origin each frame rather than added up, so it cannot drift.
        // With amplitude 2 and 1 cycle per second, it swings between originX - 2 and originX + 2
        // once per second.
        anchoredPosition.x = originX
            + Mathf.Sin(Time.unscaledTime * horizontalCyclesPerSecond * Mathf.PI * 2f) * horizontalAmplitude;
        rectTransform.anchoredPosition = anchoredPosition;
    }

    /// <summary>Назначает кнопку, с которой индикатор должен выровняться по вертикали.</summary>
    public void SetTarget(RectTransform targetButton)
    {
        target = targetButton;
    }
}
