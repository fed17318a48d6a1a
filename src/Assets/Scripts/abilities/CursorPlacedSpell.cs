/*
 * Runs a placed area spell. Activate and ActivateAt store a world position and go through TryCast,
 * while CastOnceAt calls Cast directly for a single use that ends in self-destruction. Cast moves
 * the spell, starts the cooldown and launches RunSpell, which waits out the wind-up, shows the
 * effect, calls the subclass ApplyTick at fixed intervals for the duration, then hides the effect.
 * Update counts the cooldown down separately from the active phase. Subclasses gather targets
 * through GetTargetsInRange and scale the visuals through SetEffectRangeMultiplier.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public abstract class CursorPlacedSpell : Spell
{
    [Header("Placement")]
    [SerializeField, Min(0.01f)] protected float cooldown = 10f;
    [SerializeField, Min(0f)] protected float duration = 3f;
    [SerializeField, Min(0.01f)] protected float tickInterval = 0.25f;
    [SerializeField, Min(0f)] protected float windUpDuration;
    [Tooltip("Maximum number of units affected at once. Set to 0 for no limit.")]
    [SerializeField, Min(0)] private int maxAffectedUnits;

    [Header("One-Shot Cleanup")]
    [Tooltip("Stops particle emission after a one-shot cast and delays destruction so existing particles can finish.")]
    [SerializeField] private bool delayDestroyForParticleEffects = true;
    [Tooltip("Seconds to wait before destroying a one-shot spell when delayed particle cleanup is enabled.")]
    [SerializeField, Min(0f)] private float particleEffectDestroyDelay = 1f;

    [Header("Effects")]
    [SerializeField] private ParticleSystem windUpParticleEffect;
    [SerializeField] private UnityEngine.Audio.AudioResource windUpSound;
    [SerializeField] private UnityEngine.Audio.AudioResource startSound;
    [SerializeField] private GameObject activeEffectRoot;

    [SerializeField] private SpellCooldown spellCooldown;
    /// <summary>
    /// Reused buffers that the unit managers fill on each query; their contents are copied into the
    /// caller's list.
    /// </summary>
    private readonly List<Defender> defendersInRange = new List<Defender>();
    private readonly List<Enemy> enemiesInRange = new List<Enemy>();
    /// <summary>
    /// Set by ActivateAt or CastOnceAt just before Cast reads it, so the chosen position survives
    /// the trip through TryCast.
    /// </summary>
    private Vector3 pendingCastPosition;
    private float cooldownRemaining;
    /// <summary>
    /// Captured in Awake before research can overwrite duration through SetResolvedDuration, and
    /// exposed as BaseDuration.
    /// </summary>
    private float baseDuration;
    private Vector3 baseActiveEffectScale;
    private bool hasActiveEffectScale;
    private bool isActive;
    /// <summary>
    /// Set only by CastOnceAt; at the end of RunSpell it makes the object destroy itself instead of
    /// returning the cooldown UI to ready.
    /// </summary>
    private bool destroyAfterCurrentCast;
    /// <summary>
    /// A pending hide of the effect root, cancelled whenever the effect is switched again so an
    /// earlier hide cannot turn off a newer cast.
    /// </summary>
    private Coroutine deactivateEffectCoroutine;

    public SpellDefinition Definition { get; private set; }
    public bool IsActive => isActive;
    /// <summary>
    /// Being ready needs both an elapsed cooldown and no cast in progress, because the cooldown
    /// starts at cast time and can run out while the spell is still active.
    /// </summary>
    public bool IsReady => !isActive && cooldownRemaining <= 0f;
    public float CooldownRemaining => Mathf.Max(0f, cooldownRemaining);
    /// <summary>
    /// If there is no GameManager instance, the spell cannot be cast at all.
    /// </summary>
    protected override bool CanCast =>
        IsReady &&
        GameManager.Instance != null &&
        !GameManager.Instance.isGameOver;

    public void ApplyDefinition(SpellDefinition definition)
    {
        Definition = definition;

        // A null definition only clears the reference, and cooldown keeps its current value.
        if (Definition != null)
        {
            cooldown = Mathf.Max(0.01f, Definition.cooldown);
        }
    }

    public void SetCooldownUI(SpellCooldown cooldownUI)
    {
        if (cooldownUI != null)
        {
            spellCooldown = cooldownUI;
        }
    }

    /// <summary>
    /// Hides the wind-up and active effects at once so nothing from the scene setup shows before
    /// the first cast; clear also removes particles already emitted.
    /// </summary>
    protected virtual void Awake()
    {
        baseDuration = duration;
        CacheActiveEffectScale();

        if (spellCooldown == null)
        {
            spellCooldown = GetComponentInChildren<SpellCooldown>(true);
        }

        StopWindUpEffect(clear: true);
        SetEffectActive(false);
    }

    protected virtual void Update()
    {
        // Returns at zero so idle frames do no UI work.
        if (cooldownRemaining <= 0f)
        {
            return;
        }

        cooldownRemaining = Mathf.Max(0f, cooldownRemaining - Time.deltaTime);
        // With cooldown 10 and 4 seconds left, the UI progress is 1 - 4/10 = 0.6.
        spellCooldown?.SetCooldownProgress(1f - cooldownRemaining / Mathf.Max(0.01f, cooldown));

        // While the spell is active, marking the UI ready is left to the end of RunSpell.
        if (cooldownRemaining <= 0f && !isActive)
        {
            spellCooldown?.SetReady(true);
        }
    }

    public void Init(ResearchData research)
    {
        // Research is applied first so its values are in place; then the cooldown and active state
        // are reset and the UI is shown unlocked and ready.
        SpellResearchApplicator.Apply(this, research);

        cooldownRemaining = 0f;
        isActive = false;
        SetEffectActive(false);

        if (spellCooldown != null)
        {
            spellCooldown.SetUnlocked(true);
            spellCooldown.SetCooldownProgress(1f);
            spellCooldown.SetReady(true);
        }
    }

    public void StartCooldown()
    {
        // The 0.01 floor makes sure Update sees a positive remainder and runs at least one
        // cooldown step.
        cooldownRemaining = Mathf.Max(0.01f, cooldown);
        spellCooldown?.BeginCooldown();
    }

    public bool Activate()
    {
        Camera camera = Camera.main;

        // Returns false without a main camera, before any position is stored or feedback is
        // played.
        if (camera == null)
        {
            return false;
        }

        Debug.Log("Activating spell at cursor position");

        // The cursor manager is preferred, and InputManager's pointer is the fallback.
        Vector2 pointerPosition = CursorPositionManager.Instance != null
            ? CursorPositionManager.Instance.GetCursorPosition()
            : InputManager.Instance.GetPointerPosition();

        Vector3 worldPosition = camera.ScreenToWorldPoint(pointerPosition);
        // The screen-to-world conversion gives a depth set by the camera, so z is replaced with
        // this object's own z to keep the spell on its plane.
        worldPosition.z = transform.position.z;
        return ActivateAt(worldPosition);
    }

    public bool ActivateAt(Vector3 worldPosition)
    {
        pendingCastPosition = worldPosition;

        if (TryCast())
        {
            return true;
        }

        // A refused cast gives feedback on the cooldown UI.
        spellCooldown?.PlayUnavailableInputShake();
        return false;
    }

    /// <summary>
    /// Skips CanCast entirely, so a one-shot cast runs even while this instance is cooling down or
    /// the game is over; it always returns true.
    /// </summary>
    public override bool CastOnceAt(Vector3 worldPosition)
    {
        pendingCastPosition = worldPosition;
        destroyAfterCurrentCast = true;
        Cast();
        return true;
    }

    /// <summary>
    /// Sealed so subclasses shape the spell through ApplyTick and the start and finish hooks rather
    /// than through the cast sequence.
    /// </summary>
    protected sealed override void Cast()
    {
        transform.position = pendingCastPosition;
        // The cooldown starts at cast time, so it runs at the same time as the wind-up and the
        // active phase.
        cooldownRemaining = Mathf.Max(0.01f, cooldown);
        isActive = true;
        spellCooldown?.BeginCooldown();
        PlayWindUp();
        StartCoroutine(RunSpell());
    }

    private IEnumerator RunSpell()
    {
        float resolvedWindUp = Mathf.Max(0f, windUpDuration);
        if (resolvedWindUp > 0f)
        {
            yield return new WaitForSeconds(resolvedWindUp);
        }

        StopWindUpEffect(clear: false);
        SetEffectActive(true);
        PlaySound(startSound);
        OnSpellStarted();

        float elapsed = 0f;
        float resolvedDuration = Mathf.Max(0f, duration);
        float interval = Mathf.Max(0.01f, tickInterval);

        // A zero duration still waits one frame and applies no tick, so OnSpellStarted and
        // OnSpellFinished run on different frames.
        if (resolvedDuration <= 0f)
        {
            yield return null;
        }
        else
        {
            // With duration 3 and tickInterval 0.25, ticks fire at elapsed 0, 0.25, up to 2.75,
            // which makes twelve ticks, the first one right after the wind-up.
            while (elapsed < resolvedDuration)
            {
                ApplyTick();
                yield return new WaitForSeconds(interval);
                elapsed += interval;
            }
        }

        // isActive is cleared before OnSpellFinished, so IsReady can already be true inside the
        // hook if the cooldown has run out.
        isActive = false;
        OnSpellFinished();
        SetEffectActive(false);

        if (destroyAfterCurrentCast)
        {
            // Destruction waits so particles that stopped emitting in SetEffectActive can finish.
            float destroyDelay = delayDestroyForParticleEffects ?
                Mathf.Max(0f, particleEffectDestroyDelay) :
                0f;

            Destroy(gameObject, destroyDelay);
            yield break;
        }

        // Covers a cooldown shorter than wind-up plus duration: with cooldown 2 and duration 3,
        // Update skipped the ready call because the spell was still active.
        if (cooldownRemaining <= 0f)
        {
            spellCooldown?.SetReady(true);
        }
    }

    protected abstract void ApplyTick();

    protected virtual void OnSpellStarted()
    {
    }

    protected virtual void OnSpellFinished()
    {
    }

    /// <summary>
    /// The results are cut to maxAffectedUnits. Any faction other than Defender queries the enemy
    /// manager. The list stays empty when the relevant manager instance does not exist.
    /// </summary>
    protected void GetTargetsInRange(float range, List<FactionUnit> result)
    {
        result.Clear();

        if (TargetFaction == UnitFaction.Defender)
        {
            if (DefenderManager.Instance == null)
            {
                return;
            }

            DefenderManager.Instance.GetDefendersInRange(transform.position, range, defendersInRange);

            for (int i = 0; i < defendersInRange.Count; i++)
            {
                result.Add(defendersInRange[i]);
            }

            LimitAffectedUnits(result);
            return;
        }

        if (EnemyManager.Instance == null)
        {
            return;
        }

        EnemyManager.Instance.GetEnemiesInRange(transform.position, range, enemiesInRange);

        for (int i = 0; i < enemiesInRange.Count; i++)
        {
            result.Add(enemiesInRange[i]);
        }

        LimitAffectedUnits(result);
    }

    protected void LimitAffectedUnits(List<FactionUnit> targets)
    {
        // Keeps the first maxAffectedUnits entries in the order the manager returned them: with a
        // limit of 3 and 5 targets, RemoveRange(3, 2) drops the last two.
        if (maxAffectedUnits <= 0 || targets.Count <= maxAffectedUnits)
        {
            return;
        }

        targets.RemoveRange(maxAffectedUnits, targets.Count - maxAffectedUnits);
    }

    protected void SetResolvedDuration(float value)
    {
        // Negative values become zero, which makes RunSpell end after one frame with no ticks.
        duration = Mathf.Max(0f, value);
    }

    protected void SetEffectRangeMultiplier(float multiplier)
    {
        if (activeEffectRoot == null)
        {
            return;
        }

        // Caches lazily, so the first call works even before Awake has run.
        CacheActiveEffectScale();
        // Scaling always starts from the cached original, so multipliers don't compound: a base
        // scale of 1 set to 1.5 and then 2 ends at 2, not 3. Negative multipliers clamp to zero.
        activeEffectRoot.transform.localScale = baseActiveEffectScale * Mathf.Max(0f, multiplier);
    }

    protected float BaseDuration => baseDuration;

    private void CacheActiveEffectScale()
    {
        if (hasActiveEffectScale || activeEffectRoot == null)
        {
            return;
        }

        baseActiveEffectScale = activeEffectRoot.transform.localScale;
        hasActiveEffectScale = true;
    }

    private void SetEffectActive(bool active)
    {
        // Returns early when the effect root is this object itself, since turning it off would
        // deactivate the spell along with its coroutines.
        if (activeEffectRoot == null || activeEffectRoot == gameObject)
        {
            return;
        }

        // Cancels a pending hide so a new activation inside the delay is not switched off
        // afterwards.
        if (deactivateEffectCoroutine != null)
        {
            StopCoroutine(deactivateEffectCoroutine);
            deactivateEffectCoroutine = null;
        }

        ParticleSystem[] particleSystems = activeEffectRoot.GetComponentsInChildren<ParticleSystem>(true);

        if (active)
        {
            activeEffectRoot.SetActive(true);

            foreach (ParticleSystem particleSystem in particleSystems)
            {
                // Each system is played on its own, so child systems are reached through the array
                // rather than through Play's child flag.
                particleSystem.Play(false);
            }

            return;
        }

        foreach (ParticleSystem particleSystem in particleSystems)
        {
            // Emission stops but live particles continue; the root is deactivated one second later
            // by DeactivateEffectAfterDelay.
            particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }

        deactivateEffectCoroutine = StartCoroutine(DeactivateEffectAfterDelay());
    }

    private void PlayWindUp()
    {
        if (windUpParticleEffect != null)
        {
            windUpParticleEffect.Play(true);
        }

        PlaySound(windUpSound);
    }

    private void StopWindUpEffect(bool clear)
    {
        if (windUpParticleEffect == null)
        {
            return;
        }

        // clear also removes particles that are already alive; RunSpell passes false so the
        // wind-up fades out naturally.
        windUpParticleEffect.Stop(true, clear ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
    }

    private static void PlaySound(UnityEngine.Audio.AudioResource sound)
    {
        // Silently does nothing when either the clip or the audio manager is absent.
        if (sound != null && AudioManager.Instance != null)
        {
            AudioManager.Instance.PlayGameSound(sound);
        }
    }

    private IEnumerator DeactivateEffectAfterDelay()
    {
        yield return new WaitForSeconds(1f);

        activeEffectRoot.SetActive(false);
        deactivateEffectCoroutine = null;
    }
}
