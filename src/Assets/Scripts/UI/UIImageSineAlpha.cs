/*
 * Pulses an Image's alpha between minimumAlpha and maximumAlpha on a sine wave in unscaled time,
 * keeping the current RGB. A random time offset keeps separate instances out of step, and
 * OnDisable restores the color captured in Awake.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public sealed class UIImageSineAlpha : MonoBehaviour
{
    private Image image;
    private Color baseColor;
    private float timeOffset;

    [SerializeField]
    [Range(0f, 1f)]
    private float minimumAlpha = 0.5f;
    [SerializeField]
    [Range(0f, 1f)]
    private float maximumAlpha = 1f;
    [SerializeField]
    [Min(0f)]
    private float speed = 1f;

    private void Awake()
    {
        image = GetComponent<Image>();
        baseColor = image.color;

        timeOffset = UnityEngine.Random.Range(-10f, 10f);
    }

    private void Update()
    {
        // Speed is in radians per second, so speed 1 gives a period of about 6.28 s.
        float normalizedWave = (Mathf.Sin((Time.unscaledTime + timeOffset) * speed) + 1f) * 0.5f;
        // Min and Max let the pulse work even if the two limits are entered in reverse order.
        float currentAlpha = Mathf.Lerp(
            Mathf.Min(minimumAlpha, maximumAlpha),
            Mathf.Max(minimumAlpha, maximumAlpha),
            normalizedWave);

        Color currentColor = image.color;
        currentColor.a = currentAlpha;
        image.color = currentColor;
    }

    private void OnDisable()
    {
        if (image != null)
        {
            image.color = baseColor;
        }
    }

}
