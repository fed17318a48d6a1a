/*
 * Shows a menu button that opens the army menu through GameMenuUI.Instance and mirrors two parts
 * of that menu's state: an alert badge and whether the button is available. While the component is
 * enabled, it hooks the menu's alert and availability events, and it removes them on disable. At
 * most one menu is held in subscribedMenu at a time. Every bind also reads the current state once,
 * so the button is correct even if no event fires afterwards.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
[RequireComponent(typeof(CanvasGroup))]
public sealed class ArmyButton : MonoBehaviour
{
    [SerializeField]
    private Button button;
    [SerializeField]
    private AlertIndicator alertIndicator;

    /// <summary>
    /// This is the menu whose events are currently hooked. Unbinding uses this reference rather
    /// than the current Instance, so the handlers come off the object they were added to.
    /// </summary>
    private GameMenuUI subscribedMenu;
    private CanvasGroup canvasGroup;

    private void Awake()
    {
        if (button == null)
        {
            button = GetComponent<Button>();
        }

        canvasGroup = GetComponent<CanvasGroup>();
    }

    private void OnEnable()
    {
        button?.onClick.AddListener(OpenArmyMenu);
        BindToGameMenu();
    }

    /// <summary>
    /// Start repeats the binding so that a menu instance that was null or different when OnEnable
    /// ran gets picked up. If nothing changed, BindToGameMenu only refreshes.
    /// </summary>
    private void Start()
    {
        BindToGameMenu();
    }

    private void OnDisable()
    {
        button?.onClick.RemoveListener(OpenArmyMenu);
        UnbindFromGameMenu();
    }

    private void BindToGameMenu()
    {
        GameMenuUI menu = GameMenuUI.Instance;
        if (subscribedMenu == menu)
        {
            RefreshAlert();
            RefreshAvailability();
            return;
        }

        UnbindFromGameMenu();
        subscribedMenu = menu;
        if (subscribedMenu != null)
        {
            subscribedMenu.MenuAlertChanged += HandleMenuAlertChanged;
            subscribedMenu.MenuAvailabilityChanged += RefreshAvailability;
        }

        RefreshAlert();
        RefreshAvailability();
    }

    private void UnbindFromGameMenu()
    {
        if (subscribedMenu != null)
        {
            subscribedMenu.MenuAlertChanged -= HandleMenuAlertChanged;
            subscribedMenu.MenuAvailabilityChanged -= RefreshAvailability;
        }

        subscribedMenu = null;
    }

    private void OpenArmyMenu()
    {
        GameMenuUI.Instance?.DisplayMenu(GameMenuUI.MenuType.Army);
    }

    private void HandleMenuAlertChanged(GameMenuUI.MenuType menuType, bool active)
    {
        if (menuType == GameMenuUI.MenuType.Army)
        {
            alertIndicator?.SetActive(active);
        }
    }

    private void RefreshAlert()
    {
        bool hasAlert = subscribedMenu != null && subscribedMenu.IsMenuAlertActive(GameMenuUI.MenuType.Army);
        alertIndicator?.SetActive(hasAlert);
    }

    private void RefreshAvailability()
    {
        // With no menu bound, the button counts as unavailable and is hidden.
        bool available = subscribedMenu != null && subscribedMenu.IsMenuAvailable(GameMenuUI.MenuType.Army);
        if (canvasGroup == null)
        {
            return;
        }

        // Hiding through the CanvasGroup keeps the object active, so it still receives menu
        // events. Alpha, clicks and raycasts all follow the same flag.
        canvasGroup.alpha = available ? 1f : 0f;
        canvasGroup.interactable = available;
        canvasGroup.blocksRaycasts = available;
    }

    private void Reset()
    {
        button = GetComponent<Button>();
        alertIndicator = GetComponentInChildren<AlertIndicator>(true);
    }
}
