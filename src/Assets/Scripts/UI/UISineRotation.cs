using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public sealed class UISineRotation : MonoBehaviour
{
    private RectTransform rectTransform;
    private Quaternion baseLocalRotation;
    private float timeOffset;

    [SerializeField]
    [Min(0f)]
    private float speed = 1f;

    [SerializeField]
    [Min(0f)]
    private float rotationAmount = 10f;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        baseLocalRotation = rectTransform.localRotation;
        timeOffset = UnityEngine.Random.Range(-10f, 10f);
    }

    private void Update()
    {
        // With speed 1 and rotationAmount 10, the angle swings between -10 and 10 degrees over
        // about 6.28 s.
        float currentRotation = Mathf.Sin((Time.unscaledTime + timeOffset) * speed) * rotationAmount;
        rectTransform.localRotation = baseLocalRotation * Quaternion.Euler(0f, 0f, currentRotation);
    }

    private void OnDisable()
    {
        if (rectTransform != null)
        {
            rectTransform.localRotation = baseLocalRotation;
        }
    }

}
