/*
 * Flies a projectile from where Init finds it to an aim point fixed at Init, over a time of
 * distance divided by speed, then waits despawnDuration before destroying itself. Init must run
 * first: it leads a moving target through PredictInterceptPoint or takes the fallback point, and
 * resets progress. Update advances a 0-to-1 parameter, places the projectile on a line or
 * sine-lifted arc, and turns it along its motion. On arrival, OnArrive damages the target directly
 * in PointAsTarget mode, or in any other mode only if the target is within hitRadius.
 */
using UnityEngine;

public enum ProjectileTargetMode
{
    PointAsTarget,
    SpawnRange,
    FixedLocation
}

public enum ProjectileFlightMode
{
    Linear,
    Parabola
}

public class Projectile : MonoBehaviour
{
    [Header("Targeting")]
    public ProjectileTargetMode targetMode = ProjectileTargetMode.PointAsTarget;

    [Header("Movement")]
    public float speed = 6f;
    public float arcHeight = 1.2f;
    public float arriveThreshold = 0.05f;
    public float hitRadius = 0.4f;

    [Header("Lifetime")]
    public float despawnDuration = 0.5f; // seconds to stay after arriving

    [Header("Combat")]
    public int damage = 100;

    private AttackInformation attackInformation;

    private Transform target;
    /// <summary>
    /// The aim point is not updated after Init, so the projectile does not home in on a target that
    /// changes course.
    /// </summary>
    private Vector3 targetPoint;
    private bool hasTarget;
    private ProjectileFlightMode flightMode;

    private Vector3 startPoint;
    private Vector3 lastPosition;
    private float travelTime;
    private float t;
    private bool arrived = false;
    private float despawnTimer = 0f;

    // Called by attacks after instantiation.
    public void Init(Transform targetTransform, Vector3 fallbackPoint, Vector3 targetVelocity, ProjectileFlightMode mode, int damage, AttackInformation attackInformation = null)
    {
        target = targetTransform;
        hasTarget = target != null;
        this.damage = damage;
        this.attackInformation = attackInformation;
        flightMode = mode;

        startPoint = transform.position;
        lastPosition = transform.position; 

        if (hasTarget)
        {
            targetPoint = PredictInterceptPoint(startPoint, target.position, targetVelocity, speed);
        }
        else
        {
            targetPoint = fallbackPoint;
        }

        travelTime = Vector3.Distance(startPoint, targetPoint) / speed;
        // The 0.01 s floor keeps the per-frame step finite when start and aim point coincide; 3
        // units at speed 6 gives 0.5 s.
        travelTime = Mathf.Max(travelTime, 0.01f);
        t = 0f;
        arrived = false;
        despawnTimer = 0f;
    }

    void Update()
    {
        if (arrived)
        {
            despawnTimer += Time.deltaTime;
            if (despawnTimer >= despawnDuration)
            {
                Destroy(gameObject);
            }
            return;
        }

        // Advance 0 to 1 by elapsed time and travel duration.
        t += Time.deltaTime / travelTime;
        t = Mathf.Clamp01(t);

        // Linear path unless Parabola mode was requested.
        Vector3 pos;
        if (flightMode == ProjectileFlightMode.Linear)
        {
            pos = Vector3.Lerp(startPoint, targetPoint, t);
        }
        else
        {
            // Parabola: start-end interpolation lifted by a sine arc.
            pos = Vector3.Lerp(startPoint, targetPoint, t);
            // The lift is zero at both ends and peaks at arcHeight at t = 0.5, so the arc still
            // lands on the aim point; with arcHeight 1.2, t = 0.25 adds about 0.85.
            pos.y += Mathf.Sin(t * Mathf.PI) * arcHeight;
        }

        transform.position = pos;

        // Rotate the projectile to face its movement direction.
        Vector3 delta = transform.position - lastPosition;
        delta.z = 0f; // ignore depth axis movement if any
        // Tiny moves leave the rotation alone, since their angle would be noise.
        if (delta.sqrMagnitude > 0.0001f)
        {
            float angleDeg = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0f, 0f, angleDeg);
        }
        lastPosition = transform.position;

        // Arrive when close to the target point or at the end of the flight.
        if (Vector3.Distance(transform.position, targetPoint) <= arriveThreshold || t >= 1f)
        {
            OnArrive();
        }
    }

    void OnArrive()
    {
        arrived = true;
        despawnTimer = 0f;

        // A target destroyed mid-flight makes the arrival a miss.
        if (!hasTarget || target == null)
        {
            // No target, nothing to be hit
            return;
        }

        if (targetMode == ProjectileTargetMode.PointAsTarget)
        {
            ApplyDamage();
        }
        else
        {
            // SpawnRange mode, check if target is within hit radius
            if (Vector3.Distance(transform.position, target.position) <= hitRadius)
            {
                ApplyDamage();
            }
        }
    }

    void ApplyDamage()
    {
        Damagable damagable = target.GetComponent<Damagable>();
        if (damagable != null)
        {
            // The direction passed to TakeDamage points from the projectile toward the target.
            Vector3 dir = (target.position - transform.position).normalized;
            damagable.TakeDamage(damage, dir, AttackType.Normal, 1.0f, attackInformation);
        }
    }

    /// <summary>
    /// Solves |toTarget + v·t| = speed·t, a quadratic in t, for the earliest non-negative time.
    /// With a still target, a = -speed², b = 0 and c = d², so the roots are ±d/speed; the negative
    /// one is replaced by d/speed and the result is the target itself. It also falls back to the
    /// current position when there is no real root or the target moves at about the projectile's
    /// speed.
    /// </summary>
    Vector3 PredictInterceptPoint(Vector3 shooterPos, Vector3 targetPos, Vector3 targetVel, float projectileSpeed)
    {
        Vector3 toTarget = targetPos - shooterPos;

        float a = Vector3.Dot(targetVel, targetVel) - projectileSpeed * projectileSpeed;
        float b = 2f * Vector3.Dot(targetVel, toTarget);
        float c = Vector3.Dot(toTarget, toTarget);

        float discriminant = b * b - 4f * a * c;
        if (discriminant < 0f || Mathf.Abs(a) < 0.0001f)
        {
            return targetPos;
        }

        float sqrt = Mathf.Sqrt(discriminant);
        float t1 = (-b - sqrt) / (2f * a);
        float t2 = (-b + sqrt) / (2f * a);
        float interceptTime = Mathf.Min(t1, t2);
        if (interceptTime < 0f)
        {
            interceptTime = Mathf.Max(t1, t2);
        }
        if (interceptTime < 0f)
        {
            return targetPos;
        }

        return targetPos + targetVel * interceptTime;
    }
}
