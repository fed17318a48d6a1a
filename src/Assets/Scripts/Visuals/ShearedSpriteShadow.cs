using UnityEngine;

/// <summary>
/// Marks a sprite as casting a sheared ground shadow; the shadow is drawn this far below the sprite.
/// Active casters are listed in ShadowCasterRegistry for the shadow renderer.
/// </summary>
public class ShearedSpriteShadow : MonoBehaviour
{
    [Tooltip("World distance between the sprite's pivot and the ground its shadow falls on.")]
    [SerializeField] private float heightAboveGround;

    public float HeightAboveGround => heightAboveGround;

    private void OnEnable()
    {
        ShadowCasterRegistry.Register(this);
    }

    private void OnDisable()
    {
        ShadowCasterRegistry.Unregister(this);
    }

    public void SetHeightAboveGround(float height)
    {
        heightAboveGround = height;
    }
}
