/*
 * Animates a spawned crown sprite. It eases toward a target position and scale, drifts in a small
 * circle, fades out linearly and destroys itself once lifetime seconds have passed. The spawn
 * sound plays in Awake.
 */
using UnityEngine;
using UnityEngine.Audio;

public class Crown : MonoBehaviour
{
    private SpriteRenderer sprite;
    private float timeAlive = 0f;

    [Header("Target")]
    public Vector3 targetPosition = Vector3.zero;
    public Vector3 targetSize = new Vector3(2f, 2f, 2f);

    [Header("Movement")]
    public float moveSpeed = 2f;
    public float orbitRadius = 0.25f;
    public float orbitSpeed = 3f;

    [Header("Fade")]
    public float lifetime = 2f;

    public AudioResource spawnSound;

    void Awake()
    {
        sprite = GetComponentInChildren<SpriteRenderer>();
        AudioManager.Instance?.PlayGameSound(spawnSound);
    }

    void Update()
    {
        timeAlive += Time.deltaTime;

        // Lerp with moveSpeed * deltaTime closes that fraction of the remaining gap each frame, so
        // the crown slows as it nears the target. At speed 2 and 60 fps, that is about 3% of the
        // gap per frame.
        transform.position = Vector3.Lerp(transform.position, targetPosition, moveSpeed * Time.deltaTime);
        transform.localScale = Vector3.Lerp(transform.localScale, targetSize, moveSpeed * Time.deltaTime);

        // orbit motion
        float angle = timeAlive * orbitSpeed;
        Vector3 orbitOffset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * orbitRadius;

        // The offset is scaled by deltaTime, so it adds a small circular drift on top of the
        // easing rather than holding the crown at a fixed orbit radius.
        transform.position += orbitOffset * Time.deltaTime;

        // fade based on lifetime
        if (sprite)
        {
            // Alpha falls linearly from 1 to 0 over lifetime. With lifetime 2, alpha is 0.75 at
            // 0.5 seconds and 0 from 2 seconds on.
            float fade = Mathf.Clamp01(1f - (timeAlive / lifetime));
            var c = sprite.color;
            c.a = fade;
            sprite.color = c;
        }

        // destroy after lifetime
        if (timeAlive >= lifetime)
        {
            Destroy(gameObject);
        }
    }
}
