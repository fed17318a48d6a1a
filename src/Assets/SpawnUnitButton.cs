/*
 * Drives one unit-spawn slot button. Bind connects the button's click to a callback that receives
 * the slot index, and the public setters update the name, cost, visibility and interactable
 * colours. Each frame it also reads a KeyboardButtonTrigger on the same object. While the trigger
 * is held and slot 0 of the army composer has a spell selected, a fill bar and a growing lock icon
 * appear after a delay, and at full progress the trigger is asked to latch. When the trigger is
 * not held, the lock visuals fade out on unscaled time and then reset.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Button))]
public sealed class SpawnUnitButton : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Button button;
    [SerializeField] private TextMeshProUGUI unitNameText;
    [SerializeField] private TextMeshProUGUI costText;
    [SerializeField] private GameObject slotPanel;
    [SerializeField] private GameObject costPanel;
    [SerializeField] private Image background;
    [SerializeField] private Image shortcutBackground;
    [SerializeField] private Image lockProgress;
    [SerializeField] private Image lockIcon;

    [Header("Colors")]
    [SerializeField] private Color buttonColor = Color.white;
    [SerializeField] private Color unitNameColor = Color.black;
    [SerializeField] private Color disabledBackgroundColor = new Color(0.103773594f, 0.103773594f, 0.103773594f, 1f);
    [SerializeField] private Color disabledTextColor = new Color(1f, 0.5801887f, 0.5801887f, 1f);
    [SerializeField] private Color shortcutColor = Color.white;
    [SerializeField] private Color disabledShortcutColor = new Color(21f / 255f, 21f / 255f, 21f / 255f, 1f);
    [SerializeField] private Color lockProgressColor = Color.white;

    [Header("Hold Lock")]
    [SerializeField, Min(0f)] private float lockAppearanceDelay = 1f;
    [SerializeField, Min(0.01f)] private float lockAppearanceDuration = 2f;
    [SerializeField, Min(0.01f)] private float unlockFadeDuration = 0.25f;
    /// <summary>
    /// The icon's scale factor at zero progress, relative to the scale cached at startup.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float lockIconStartScale = 0.25f;

    /// <summary>
    /// Kept so Unbind can remove exactly the listener that Bind added.
    /// </summary>
    private UnityEngine.Events.UnityAction summonAction;
    private KeyboardButtonTrigger keyboardTrigger;
    /// <summary>
    /// The icon's authored colour and scale are captured once. SetLockVisuals multiplies alpha and
    /// scale against these values.
    /// </summary>
    private Color lockIconColor;
    private Vector3 lockIconFullScale = Vector3.one;
    /// <summary>
    /// The values applied last. FadeOutLockVisuals fades from lockVisualAlpha and holds
    /// lockFillAmount steady while it fades.
    /// </summary>
    private float lockVisualAlpha;
    private float lockFillAmount;
    private bool lockVisualDefaultsCached;

    public bool IsActive => button != null && button.IsActive();

    private void Awake()
    {
        CacheButton();
        CacheKeyboardTrigger();
        // Defaults must be cached before any SetLockVisuals call changes the icon. The flag stops
        // later calls from capturing the shrunken, transparent values.
        CacheLockVisualDefaults();
        ResetLockVisuals();
        ApplyVisualState();
    }

    private void OnEnable()
    {
        ResetLockVisuals();
        ApplyVisualState();
    }

    private void OnDisable()
    {
        StopLock();
    }

    private void Update()
    {
        // Looked up again each frame while missing, so a trigger added later is picked up.
        CacheKeyboardTrigger();

        if (keyboardTrigger == null)
        {
            return;
        }

        // When the trigger is held but CanLock is false, control falls through to the fade-out.
        if (keyboardTrigger.IsHolding && CanLock())
        {
            UpdateHeldLockVisuals();
            return;
        }

        FadeOutLockVisuals();
    }

    private void OnDestroy()
    {
        Unbind();
    }

    public void Bind(int slotIndex, UnityEngine.Events.UnityAction<int> summonTroop)
    {
        CacheButton();
        // Unbinding first means rebinding replaces the old listener rather than adding a second
        // one. A null callback leaves the button unbound.
        Unbind();

        if (button == null || summonTroop == null)
        {
            return;
        }

        summonAction = () => summonTroop(slotIndex);
        button.onClick.AddListener(summonAction);
    }

    public void SetVisible(bool visible)
    {
        if (slotPanel != null)
        {
            slotPanel.SetActive(visible);
        }
        else
        {
            // With no slot panel, the whole object is toggled. Disabling it runs OnDisable, which
            // stops any lock.
            gameObject.SetActive(visible);
        }

        if (costPanel != null)
        {
            costPanel.SetActive(visible);
        }
    }

    public void SetUnitName(string unitName)
    {
        if (unitNameText != null)
        {
            unitNameText.text = unitName;
        }
    }

    public void SetCost(int cost)
    {
        if (costText != null)
        {
            costText.text = cost.ToString();
        }
    }

    public void SetInteractable(bool interactable)
    {
        CacheButton();

        if (button == null)
        {
            return;
        }

        button.interactable = interactable;
        ApplyVisualState();
    }

    public void StopLock()
    {
        CacheKeyboardTrigger();
        keyboardTrigger?.StopHolding();
        ResetLockVisuals();
    }

    private void CacheButton()
    {
        if (button == null)
        {
            button = GetComponent<Button>();
        }
    }

    private void CacheKeyboardTrigger()
    {
        if (keyboardTrigger == null)
        {
            keyboardTrigger = GetComponent<KeyboardButtonTrigger>();
        }
    }

    private void Unbind()
    {
        if (button != null && summonAction != null)
        {
            button.onClick.RemoveListener(summonAction);
        }

        summonAction = null;
    }

    private bool CanLock()
    {
        // Locking is only offered while slot 0 of the army composer has a spell selected.
        return GameManager.Instance.armyComposer.GetSelectedSpell(0) != null;
    }

    private void UpdateHeldLockVisuals()
    {
        // Once the trigger is latched, the visuals stay at full alpha, fill and scale.
        if (keyboardTrigger.IsLatched)
        {
            SetLockVisuals(1f, 1f, 1f);
            return;
        }

        float holdDuration = keyboardTrigger.HoldDuration;

        if (holdDuration < lockAppearanceDelay)
        {
            SetLockVisuals(0f, 0f, 0f);
            return;
        }

        // With a delay of 1 and a duration of 2, a 2 s hold gives (2 − 1) / 2 = 0.5, and 1.5 s
        // gives 0.25, which SmoothStep eases to 0.156. The fill uses the linear value, while alpha
        // and scale use the eased one.
        float normalizedProgress = Mathf.Clamp01((holdDuration - lockAppearanceDelay) / lockAppearanceDuration);
        float easedProgress = Mathf.SmoothStep(0f, 1f, normalizedProgress);
        SetLockVisuals(easedProgress, normalizedProgress, easedProgress);

        // CanLock is checked again here. TryLatch is called every frame at full progress until the
        // trigger is latched.
        if (normalizedProgress >= 1f && CanLock())
        {
            keyboardTrigger.TryLatch();
        }
    }

    private void FadeOutLockVisuals()
    {
        if (lockVisualAlpha <= 0f)
        {
            return;
        }

        // With unlockFadeDuration at 0.25, an alpha of 1 reaches 0 in 0.25 s of real time. The
        // fill is held and the icon stays at full scale during the fade.
        float fadeStep = Time.unscaledDeltaTime / unlockFadeDuration;
        float nextAlpha = Mathf.MoveTowards(lockVisualAlpha, 0f, fadeStep);
        SetLockVisuals(nextAlpha, lockFillAmount, 1f);

        if (nextAlpha <= 0f)
        {
            // Once the visuals are invisible, the reset zeroes the fill and shrinks the icon back
            // to its start scale.
            ResetLockVisuals();
        }
    }

    private void CacheLockVisualDefaults()
    {
        if (lockVisualDefaultsCached)
        {
            return;
        }

        if (lockIcon != null)
        {
            lockIconColor = lockIcon.color;
            lockIconFullScale = lockIcon.rectTransform.localScale;
            // The overlays are made non-raycast so they don't block clicks meant for the button.
            lockIcon.raycastTarget = false;
        }

        if (lockProgress != null)
        {
            lockProgress.raycastTarget = false;
        }

        lockVisualDefaultsCached = true;
    }

    private void ResetLockVisuals()
    {
        SetLockVisuals(0f, 0f, 0f);
    }

    private void SetLockVisuals(float alpha, float fillAmount, float scaleProgress)
    {
        CacheLockVisualDefaults();

        lockVisualAlpha = Mathf.Clamp01(alpha);
        lockFillAmount = Mathf.Clamp01(fillAmount);

        if (lockProgress != null)
        {
            Color color = lockProgressColor;
            // The configured colour's own alpha is multiplied by the lock alpha rather than
            // replaced by it.
            color.a *= lockVisualAlpha;
            lockProgress.color = color;
            lockProgress.fillAmount = lockFillAmount;
        }

        if (lockIcon != null)
        {
            Color color = lockIconColor;
            color.a *= lockVisualAlpha;
            lockIcon.color = color;

            float clampedScaleProgress = Mathf.Clamp01(scaleProgress);
            float scaleMultiplier = Mathf.Lerp(lockIconStartScale, 1f, clampedScaleProgress);
            lockIcon.rectTransform.localScale = lockIconFullScale * scaleMultiplier;
        }
    }

    private void ApplyVisualState()
    {
        CacheButton();

        if (button == null)
        {
            return;
        }

        // Colours follow the button's interactable flag. When enabled, the cost text uses
        // buttonColor rather than unitNameColor.
        bool interactable = button.interactable;

        if (background != null)
        {
            background.color = interactable
                ? buttonColor
                : disabledBackgroundColor;
        }

        if (unitNameText != null)
        {
            unitNameText.color = interactable
                ? unitNameColor
                : disabledTextColor;
        }

        if (costText != null)
        {
            costText.color = interactable
                ? buttonColor
                : disabledTextColor;
        }

        if (shortcutBackground != null)
        {
            shortcutBackground.color = interactable
                ? shortcutColor
                : disabledShortcutColor;
        }
    }
}
