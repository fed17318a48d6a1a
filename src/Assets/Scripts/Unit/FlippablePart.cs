using UnityEngine;

/// <summary>
/// A child part (eyes, hat, ...) mirrored around its unit's pivot when the unit's sprite flips.
/// </summary>
public class FlippablePart : MonoBehaviour
{
    private Vector3 baseLocalPosition;
    private Vector3 baseLocalScale;
    private bool cached;

    private void Awake()
    {
        CacheBaseTransform();
    }

    public void Flip(bool flipX)
    {
        CacheBaseTransform();

        float sign = flipX ? -1f : 1f;
        transform.localPosition = new Vector3(baseLocalPosition.x * sign, baseLocalPosition.y, baseLocalPosition.z);
        transform.localScale = new Vector3(baseLocalScale.x * sign, baseLocalScale.y, baseLocalScale.z);
    }

    private void CacheBaseTransform()
    {
        if (cached)
        {
            return;
        }

        baseLocalPosition = transform.localPosition;
        baseLocalScale = transform.localScale;
        cached = true;
    }
}
