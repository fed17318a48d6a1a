/*
 * Binds one spell slot in the bar to a SpellDefinition and exposes its type, cooldown and prefab.
 * It pushes the spell's icon and ready state into the images and the SpellCooldown child. Calling
 * Initialize with null puts the slot in its locked state.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class SpellIndicatorUI : MonoBehaviour
{
    [SerializeField] private Image iconImage;
    [SerializeField] private Image iconImageBackground;
    [SerializeField] private SpellCooldown spellCooldown;

    public SpellDefinition Definition { get; private set; }
    /// <summary>
    /// With no definition these properties fall back to PoisonSpell, a zero cooldown and a null
    /// prefab; a negative cooldown reads as zero.
    /// </summary>
    public SpellType SpellType => Definition != null ? Definition.spellType : SpellType.PoisonSpell;
    public float Cooldown => Definition != null ? Mathf.Max(0f, Definition.cooldown) : 0f;
    public CursorPlacedSpell Prefab => Definition != null ? Definition.prefab : null;
    public SpellCooldown SpellCooldown => spellCooldown;

    private void Awake()
    {
        EnsureReferences();
    }

    private void Start()
    {
        // If no caller has assigned a definition before Start, the slot is initialized as locked,
        // so its icons and cooldown visuals are hidden.
        if (Definition == null)
            Initialize(null);
    }

    public void Initialize(SpellDefinition spellDefinition)
    {
        EnsureReferences();

        Definition = spellDefinition;

        if (iconImage != null)
        {
            iconImage.sprite = Definition != null ? Definition.icon : null;
            iconImage.enabled = iconImage.sprite != null;
        }

        if(iconImageBackground != null)
        {
            iconImageBackground.sprite = Definition != null ? Definition.icon : null;
            iconImageBackground.enabled = iconImageBackground.sprite != null;
        }

        if (spellCooldown != null)
        {
            bool unlocked = Definition != null;
            spellCooldown.SetUnlocked(unlocked);
            spellCooldown.SetCooldownProgress(unlocked ? 1f : 0f);
            spellCooldown.SetReady(unlocked);
        }
    }

    private void EnsureReferences()
    {
        if (spellCooldown == null)
            spellCooldown = GetComponentInChildren<SpellCooldown>(true);
    }
}
