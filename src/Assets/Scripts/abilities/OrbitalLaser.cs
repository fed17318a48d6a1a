/*
 * Runs an unlockable laser strike started by its own input action rather than at a cursor
 * position. Update counts a cooldown only while no beam is firing, drives the cooldown UI and a
 * growing particle effect, and calls TryCast when the action is pressed. Cast starts
 * BeamCoroutine, which charges up, shakes the camera, fades in a post-processing volume, damages
 * the target faction every 0.1 seconds for the duration, can leave flame trails, then restarts the
 * cooldown. Damage, radius, duration and cooldown are recomputed from research levels each time
 * they are read.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

public class OrbitalLaser : Spell
{
    /// <summary>
    /// Set only after a successful CastOnceAt, and tells DestroyAfterOneShot to remove the object.
    /// </summary>
    private bool destroyAfterCurrentCast;
    public AudioResource chargeUpSound;
    public float chargeUpDuration = 1f;
    public float damageDelay = 0.1f;
    public float laserDuration = 2f;
    public AudioResource laserSound;
    public AudioResource explosionSound;
    public AudioResource cooldownFinishedSound;

    public ParticleSystem laserBeam;
    public Volume laserPostProcessingVolume;

    public ParticleSystem cooldownFinishedEffect;
    public ParticleSystem grownDuringCooldownEffect;
    public ParticleSystem showWhenReadyEffect1, showWhenReadyEffect2;
    public ParticleSystem fireTrailEffect;
    /// <summary>
    /// The minimum distance the beam must move from the last flame before another flame is placed.
    /// </summary>
    [Min(0f)] public float beamTrailSpacing = 0.75f;
    public int damage = 5000;
    public float radius = 5f;
    public float shakeDuration = 0.3f;
    public float shakeMagnitude = 0.3f;
    public float cooldown = 10f;
    [Header("Research Scaling")]
    [Min(0f)] public float damageIncreasePerLevel = 0.25f;
    [Min(0f)] public float reloadSpeedIncreasePerLevel = 0.2f;
    [Min(0f)] public float durationIncreasePerLevel = 0.4f;
    [Min(0f)] public float rangeIncreasePerLevel = 0.2f;

    private readonly List<Defender> defendersInRange = new List<Defender>();
    private readonly List<Enemy> enemiesInRange = new List<Enemy>();
    [SerializeField] private SpellCooldown spellCooldown;
    /// <summary>
    /// Counts down from the resolved cooldown while isOnCooldown is set and no beam is active.
    /// </summary>
    private float cooldownTimer;
    private bool isOnCooldown;
    private bool isActive;
    private bool isUnlocked;

    /// <summary>
    /// A locked laser can't cast. isOnCooldown is also set while the beam fires, so both flags
    /// block a second cast during a beam.
    /// </summary>
    protected override bool CanCast =>
        isUnlocked &&
        !isOnCooldown &&
        !isActive &&
        GameManager.Instance != null &&
        !GameManager.Instance.isGameOver;

    private void Awake()
    {
        if (spellCooldown == null)
        {
            spellCooldown = GetComponentInChildren<SpellCooldown>(true);
        }
    }

    public void Init()
    {
        // Unlocking depends on the AstralBeam research, and this line needs GameManager.Instance
        // to exist.
        isUnlocked = GameManager.Instance.research.GetBool(Research.AstralBeam);
        EnableOrDisableAllChildren(isUnlocked);

        if (spellCooldown != null)
        {
            spellCooldown.SetUnlocked(isUnlocked);
        }

        // An unlocked laser starts on a full cooldown rather than ready.
        if (isUnlocked)
        {
            StartCooldown();
            fireTrailEffect.Stop();
        }
    }

    void EnableOrDisableAllChildren(bool enable)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform child = transform.GetChild(i);
            // Children holding the cooldown UI stay active so the UI can still show the locked
            // state that is set next.
            if (spellCooldown != null && child.GetComponentInChildren<SpellCooldown>(true) == spellCooldown)
            {
                continue;
            }

            child.gameObject.SetActive(enable);
        }
    }

    private void Update()
    {
        // The early return also clears the pressed visual so it doesn't stay stuck while the game
        // is over or the spell is locked.
        if (GameManager.Instance.isGameOver || !isUnlocked)
        {
            if (spellCooldown != null)
            {
                spellCooldown.SetMousePressed(false);
            }

            return;
        }

        // The cooldown does not advance while the beam fires; BeamCoroutine restarts it when the
        // beam ends.
        if (isOnCooldown && !isActive)
        {
            cooldownTimer -= Time.deltaTime;
            float resolvedCooldown = GetResolvedCooldown();

            if (spellCooldown != null)
            {
                spellCooldown.SetCooldownProgress(1f - cooldownTimer / resolvedCooldown);
            }

            ParticleSystem.MainModule main = grownDuringCooldownEffect.main;
            // With cooldown 10 and 2.5 seconds left, the progress is 0.75 and the growing effect's
            // start size is 1.75.
            main.startSize = Mathf.Lerp(1f, 2f, 1f - cooldownTimer / resolvedCooldown);

            if (cooldownTimer <= 0)
            {
                EndCooldown();
            }
        }

        bool pressedThisFrame = InputManager.Instance != null &&
            InputManager.Instance.WasActionPressedThisFrame(InputManager.UIInputAction.OrbitalLaser);

        bool pressed = InputManager.Instance != null &&
            InputManager.Instance.IsActionPressed(InputManager.UIInputAction.OrbitalLaser);

        if (spellCooldown != null)
        {
            spellCooldown.SetMousePressed(pressed);
        }

        // Input is polled every frame, so a press during the cooldown still reaches TryCast and
        // triggers the shake.
        if (pressedThisFrame && !TryCast() && spellCooldown != null)
        {
            spellCooldown.PlayUnavailableInputShake();
        }

    }

    /// <summary>
    /// Called at unlock and at the end of every beam; it clears isActive so Update resumes
    /// counting.
    /// </summary>
    private void StartCooldown()
    {
        isActive = false;
        isOnCooldown = true;
        cooldownTimer = GetResolvedCooldown();
        fireTrailEffect.Stop();
        HideShowWhenReadyEffects();

        if (spellCooldown != null)
        {
            spellCooldown.BeginCooldown();
        }
    }

    private void EndCooldown()
    {
        isOnCooldown = false;

        if (spellCooldown != null)
        {
            spellCooldown.SetCooldownProgress(1f);
            spellCooldown.SetReady(true);
        }
        AudioManager.Instance.PlayGameSound(cooldownFinishedSound);
        cooldownFinishedEffect.Play();
        ParticleSystem.MainModule main1 = showWhenReadyEffect1.main;
        ParticleSystem.MainModule main2 = showWhenReadyEffect2.main;
        // Readiness is shown by restoring full alpha on both ready effects while keeping their
        // colors.
        main1.startColor = new Color(main1.startColor.color.r, main1.startColor.color.g, main1.startColor.color.b, 1);
        main2.startColor = new Color(main2.startColor.color.r, main2.startColor.color.g, main2.startColor.color.b, 1);

    }

    /// <summary>
    /// Alpha 0 hides the effects without stopping them and keeps their RGB for EndCooldown.
    /// </summary>
    void HideShowWhenReadyEffects()
    {
        cooldownFinishedEffect.Stop();
        ParticleSystem.MainModule main1 = showWhenReadyEffect1.main;
        ParticleSystem.MainModule main2 = showWhenReadyEffect2.main;
        main1.startColor = new Color(main1.startColor.color.r, main1.startColor.color.g, main1.startColor.color.b, 0);
        main2.startColor = new Color(main2.startColor.color.r, main2.startColor.color.g, main2.startColor.color.b, 0);
    }

    void StartBeam()
    {
        HideShowWhenReadyEffects();

        // The UI is reset to not ready at zero progress, and it stays there during the beam
        // because Update does not count while isActive.
        if (spellCooldown != null)
        {
            spellCooldown.SetReady(false);
            spellCooldown.SetCooldownProgress(0f);
        }

        StartCoroutine(BeamCoroutine());
    }

    protected override void Cast()
    {
        // Both flags are set before the coroutine starts, so CanCast refuses any press during the
        // charge-up.
        isActive = true;
        isOnCooldown = true;
        StartBeam();
    }

    public override bool CastOnceAt(Vector3 worldPosition)
    {
        // The base call moves the laser and goes through TryCast, so unlike the cursor-placed
        // spells this one-shot is refused when locked, cooling down or active.
        if (!base.CastOnceAt(worldPosition))
        {
            return false;
        }

        destroyAfterCurrentCast = true;
        StartCoroutine(DestroyAfterOneShot());
        return true;
    }

    private System.Collections.IEnumerator DestroyAfterOneShot()
    {
        // Waits for the whole beam sequence plus a small margin: at research level 0, with a 1 s
        // charge, 0.1 s delay and 2 s duration, destruction comes after 3.3 s.
        yield return new WaitForSeconds(Mathf.Max(0f, chargeUpDuration) + Mathf.Max(0f, damageDelay) + GetResolvedDuration() + 0.2f);

        if (destroyAfterCurrentCast)
        {
            Destroy(gameObject);
        }
    }

    System.Collections.IEnumerator BeamCoroutine()
    {
        laserBeam.Play();

        AudioManager.Instance.PlayGameSound(chargeUpSound);
        AudioManager.Instance.PlayGameSound(chargeUpSound);
        AudioManager.Instance.PlayGameSound(chargeUpSound);
        AudioManager.Instance.PlayGameSound(chargeUpSound);

        yield return new WaitForSeconds(chargeUpDuration);
        AudioManager.Instance.PlayGameSound(laserSound);
        AudioManager.Instance.PlayGameSound(explosionSound);

        CameraController.PlayShake(shakeDuration, shakeMagnitude);

        // The post-processing weight ramps to 1 over 0.1 seconds as the beam strikes.
        StartCoroutine(LerpVolumeWeight(1f, 0.1f));

        yield return new WaitForSeconds(damageDelay);

        fireTrailEffect.Play();
        float resolvedDuration = GetResolvedDuration();
        bool leavesTrail = HasResearch(Research.BeamTrail);
        bool hasTrailPosition = false;
        Vector3 lastTrailPosition = Vector3.zero;

        float elapsed = 0f;
        // Ticks every 0.1 s while elapsed stays under the duration: a 2 s beam at BeamDuration
        // level 2 (0.4 per level) lasts 2.8 s, which is about 28 damage ticks.
        while (elapsed < resolvedDuration)
        {
            DamageTargetFactionInRange();
            if (leavesTrail)
            {
                // The first tick always places a flame; later ticks place one only after the beam
                // has moved beamTrailSpacing, measured in 2D.
                bool shouldSpawnTrail = !hasTrailPosition ||
                    Vector2.Distance(lastTrailPosition, transform.position) >= beamTrailSpacing;

                if (shouldSpawnTrail)
                {
                    FlameManager.Instance?.SpawnFromAstralBeam(transform.position, TargetFaction, gameObject);
                    lastTrailPosition = transform.position;
                    hasTrailPosition = true;
                }
            }
            elapsed += 0.1f;
            yield return new WaitForSeconds(0.1f);
        }
        fireTrailEffect.Stop();
        StartCoroutine(LerpVolumeWeight(0f, 0.1f));

        StartCooldown();
    }

    /// <summary>
    /// The buffers are cleared when the manager is absent so units from an earlier tick aren't hit
    /// again.
    /// </summary>
    void DamageTargetFactionInRange()
    {
        if (TargetFaction == UnitFaction.Defender)
        {
            if (DefenderManager.Instance != null)
            {
                DefenderManager.Instance.GetDefendersInRange(transform.position, GetResolvedRadius(), defendersInRange);
            }
            else
            {
                defendersInRange.Clear();
            }

            DamageUnits(defendersInRange);
            return;
        }

        if (EnemyManager.Instance != null)
        {
            EnemyManager.Instance.GetEnemiesInRange(transform.position, GetResolvedRadius(), enemiesInRange);
        }
        else
        {
            enemiesInRange.Clear();
        }

        DamageUnits(enemiesInRange);
    }

    private void DamageUnits<TUnit>(List<TUnit> units) where TUnit : FactionUnit
    {
        // Recomputed on every call, so research changes take effect during a beam.
        int resolvedDamage = GetResolvedDamage();
        AttackInformation attackInformation = new AttackInformation(
            gameObject,
            false,
            resolvedDamage,
            false,
            0,
            false,
            DamageType.Physical);

        for (int i = 0; i < units.Count; i++)
        {
            TUnit go = units[i];
            // Each unit's knockback direction points away from the beam center.
            Vector3 direction = (go.transform.position - transform.position).normalized;
            go.TakeDamage(resolvedDamage, direction, AttackType.FireExplosion, 1f, attackInformation);
        }
    }

    private int GetResolvedDamage()
    {
        // With damage 5000 and BeamDamage level 2 at 0.25 per level, this is 5000 × 1.5 = 7500.
        return Mathf.Max(0, Mathf.RoundToInt(damage * (1f + damageIncreasePerLevel * GetResearchLevel(Research.BeamDamage))));
    }

    private float GetResolvedCooldown()
    {
        // Research speeds reloading by division: cooldown 10 at BeamReloadTime level 3, with 0.2
        // per level, gives 10 / 1.6 = 6.25 seconds, and the 0.01 floor keeps Update's progress
        // division finite.
        float speedMultiplier = 1f + reloadSpeedIncreasePerLevel * GetResearchLevel(Research.BeamReloadTime);
        return Mathf.Max(0.01f, cooldown / speedMultiplier);
    }

    private float GetResolvedDuration()
    {
        // Duration grows by addition per level, unlike damage and radius, which are multiplied.
        return Mathf.Max(0f, laserDuration + durationIncreasePerLevel * GetResearchLevel(Research.BeamDuration));
    }

    private float GetResolvedRadius()
    {
        // Radius 5 at BeamRange level 1, with 0.2 per level, gives 6.
        return Mathf.Max(0f, radius * (1f + rangeIncreasePerLevel * GetResearchLevel(Research.BeamRange)));
    }

    private bool HasResearch(Research research)
    {
        return GetResearchLevel(research) > 0;
    }

    private int GetResearchLevel(Research research)
    {
        // Without a GameManager or research data every level is 0, so all values fall back to
        // their base.
        if (GameManager.Instance == null || GameManager.Instance.research == null)
        {
            return 0;
        }

        return GameManager.Instance.research.GetLevel(research);
    }

    System.Collections.IEnumerator LerpVolumeWeight(float targetIntensity, float duration)
    {
        // A duration of zero or less skips the loop and snaps straight to the target; because it
        // steps by frame time, the last step before the snap can fall short.
        if (laserPostProcessingVolume == null)
        {
            yield break;
        }

        float startIntensity = laserPostProcessingVolume.weight;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            laserPostProcessingVolume.weight = Mathf.Lerp(startIntensity, targetIntensity, elapsed / duration);
            elapsed += Time.deltaTime;
            yield return null;
        }

        laserPostProcessingVolume.weight = targetIntensity;
    }


}
