/*
 * Shows the prompt for one UI input action: the binding sprite from
 * InputManager.TryGetInputPresentation when one exists, otherwise fallback text over a background
 * image. Refresh rebuilds the display and runs on enable, on locale changes, on input-method
 * changes, and when this action's binding changes. InputManager events are subscribed while the
 * component is enabled and dropped in OnDisable. When text is shown and the presentation carries a
 * localized name, the component listens to that LocalizedString so the text updates when it
 * resolves. ShowTemporaryText overrides the display and blocks refreshes until ClearTemporaryText
 * runs.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Displays the image associated with a gameplay action's current input binding.
/// </summary>
[DisallowMultipleComponent]
public sealed class DisplayInput : MonoBehaviour
{
    [SerializeField] private InputManager.UIInputAction inputAction;
    [SerializeField] private Image targetImage;
    [Tooltip("Shown behind the fallback text and hidden when a binding sprite is available.")]
    [SerializeField] private Image backgroundImage;
    [Tooltip("Displays the localized control name or binding glyph when no sprite is available.")]
    [SerializeField] private TMP_Text bindingTextFallback;
    /// <summary>
    /// Shown when there is no presentation or its display text is blank.
    /// </summary>
    [SerializeField] private string unboundText = "Unbound";

    private InputManager boundInputManager;
    private LocalizedString boundLocalizedName;
    /// <summary>
    /// Kept so a blank localized value can revert the label to this text.
    /// </summary>
    private string currentFallbackText;
    private bool isShowingTemporaryText;

    public InputManager.UIInputAction InputAction => inputAction;

    private void Reset()
    {
        targetImage = GetComponent<Image>();
        FindBindingTextFallback();
    }

    private void OnEnable()
    {
        EnsureReferences();
        BindInputManager();
        LocalizationSettings.SelectedLocaleChanged += HandleLocaleChanged;
        Refresh();
    }

    private void Start()
    {
        // Binding again here picks up an InputManager.Instance that was null during OnEnable; if
        // it is already bound to that instance, BindInputManager does nothing.
        BindInputManager();
        Refresh();
    }

    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= HandleLocaleChanged;
        UnbindInputManager();
        UnbindLocalizedName();
    }

    public void Configure(InputManager.UIInputAction action)
    {
        inputAction = action;
        Refresh();
    }

    public void Refresh()
    {
        EnsureReferences();
        BindInputManager();

        // A temporary message takes priority until ClearTemporaryText, which resets the flag
        // before calling Refresh.
        if (isShowingTemporaryText)
        {
            return;
        }

        // Drops the previous LocalizedString handler first, so repeated refreshes never stack
        // handlers.
        UnbindLocalizedName();

        InputPresentation presentation = default;
        bool hasPresentation = boundInputManager != null
            && boundInputManager.TryGetInputPresentation(inputAction, out presentation);
        Sprite bindingSprite = hasPresentation ? presentation.Sprite : null;
        bool showSprite = bindingSprite != null;

        if (targetImage != null)
        {
            targetImage.sprite = bindingSprite;
            targetImage.enabled = showSprite;
        }

        SetBindingTextVisible(!showSprite);

        // With a sprite shown, or no text component, there is no label to fill.
        if (showSprite || bindingTextFallback == null)
        {
            return;
        }

        // The fallback text is set right away, so the label is filled even before any localized
        // string arrives.
        currentFallbackText = hasPresentation && !string.IsNullOrWhiteSpace(presentation.DisplayText)
            ? presentation.DisplayText
            : unboundText;
        bindingTextFallback.text = currentFallbackText;

        if (!hasPresentation || presentation.LocalizedName == null || presentation.LocalizedName.IsEmpty)
        {
            return;
        }

        boundLocalizedName = presentation.LocalizedName;
        boundLocalizedName.StringChanged += HandleLocalizedNameChanged;
        // Asks the string to resolve; StringChanged then replaces the fallback with the localized
        // value, right away or once loading ends.
        boundLocalizedName.RefreshString();
    }

    public void ShowTemporaryText(string value)
    {
        EnsureReferences();
        UnbindLocalizedName();
        isShowingTemporaryText = true;

        if (targetImage != null)
        {
            targetImage.sprite = null;
            targetImage.enabled = false;
        }

        SetBindingTextVisible(true);

        if (bindingTextFallback != null)
        {
            bindingTextFallback.text = value;
        }
    }

    public void ClearTemporaryText()
    {
        if (!isShowingTemporaryText)
        {
            return;
        }

        isShowingTemporaryText = false;
        Refresh();
    }

    private void BindInputManager()
    {
        // A disabled component never subscribes, so it is not refreshed by input events.
        if (!isActiveAndEnabled)
        {
            return;
        }

        InputManager current = InputManager.Instance;
        // Skips rebinding to the same instance, which would otherwise add the handlers twice.
        if (boundInputManager == current)
        {
            return;
        }

        UnbindInputManager();
        boundInputManager = current;

        if (boundInputManager == null)
        {
            return;
        }

        boundInputManager.OnInputMethodChanged += HandleInputMethodChanged;
        boundInputManager.OnBindingChanged += HandleBindingChanged;
    }

    private void UnbindInputManager()
    {
        if (boundInputManager == null)
        {
            return;
        }

        boundInputManager.OnInputMethodChanged -= HandleInputMethodChanged;
        boundInputManager.OnBindingChanged -= HandleBindingChanged;
        boundInputManager = null;
    }

    private void UnbindLocalizedName()
    {
        if (boundLocalizedName == null)
        {
            return;
        }

        boundLocalizedName.StringChanged -= HandleLocalizedNameChanged;
        boundLocalizedName = null;
    }

    private void HandleInputMethodChanged(InputManager.InputMethod _, UnityEngine.InputSystem.Gamepad __)
    {
        Refresh();
    }

    private void HandleBindingChanged(InputManager.UIInputAction changedAction)
    {
        if (changedAction == inputAction)
        {
            Refresh();
        }
    }

    private void HandleLocaleChanged(Locale _)
    {
        Refresh();
    }

    private void HandleLocalizedNameChanged(string localizedValue)
    {
        // Ignores late localized values while a temporary message is showing.
        if (bindingTextFallback == null || isShowingTemporaryText)
        {
            return;
        }

        // A blank localized value restores the stored fallback text instead of clearing the label.
        bindingTextFallback.text = string.IsNullOrWhiteSpace(localizedValue)
            ? currentFallbackText
            : localizedValue;
    }

    private void SetBindingTextVisible(bool visible)
    {
        if (backgroundImage != null)
        {
            backgroundImage.enabled = visible;
        }

        if (bindingTextFallback != null)
        {
            bindingTextFallback.enabled = visible;
        }
    }

    private void EnsureReferences()
    {
        if (targetImage == null)
        {
            targetImage = GetComponent<Image>();
        }

        if (bindingTextFallback == null)
        {
            FindBindingTextFallback();
        }
    }

    private void FindBindingTextFallback()
    {
        // Searches inactive children too and takes the first text that has no InputNameText
        // component.
        TMP_Text[] textComponents = GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < textComponents.Length; i++)
        {
            if (textComponents[i].GetComponent<InputNameText>() != null)
            {
                continue;
            }

            bindingTextFallback = textComponents[i];
            break;
        }
    }
}
