/*
 * Switches between three journal pages, each a CanvasGroup, from three buttons or the public
 * ShowXPage methods. Button listeners are added in OnEnable and removed in OnDisable, so they
 * never stack across re-enables. The current page index survives a disable, and OnEnable shows
 * that page again.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>Управляет тремя страницами журнала по нажатию кнопок.</summary>
public sealed class JournalMenu : MonoBehaviour
{
    [Header("Buttons")]
    [SerializeField] private Button firstButton;
    [SerializeField] private Button secondButton;
    [SerializeField] private Button thirdButton;

    [Header("Pages")]
    [SerializeField] private CanvasGroup firstCanvasGroup;
    [SerializeField] private CanvasGroup secondCanvasGroup;
    [SerializeField] private CanvasGroup thirdCanvasGroup;

    /// <summary>
    /// Starts at 0 and is kept while the object is disabled, so reopening the journal returns to
    /// the last page.
    /// </summary>
    private int currentPage;

    private void OnEnable()
    {
        AddButtonListeners();
        // Reapplies visibility on every enable so the pages match currentPage even if they were
        // changed while disabled.
        ShowPage(currentPage);
    }

    private void OnDisable()
    {
        RemoveButtonListeners();
    }

    public void ShowFirstPage()
    {
        ShowPage(0);
    }

    public void ShowSecondPage()
    {
        ShowPage(1);
    }

    public void ShowThirdPage()
    {
        ShowPage(2);
    }

    private void ShowPage(int pageIndex)
    {
        // Out-of-range indices snap to the nearest page; for example, 5 shows the third page and
        // -1 the first.
        currentPage = Mathf.Clamp(pageIndex, 0, 2);

        SetCanvasGroupVisible(firstCanvasGroup, currentPage == 0);
        SetCanvasGroupVisible(secondCanvasGroup, currentPage == 1);
        SetCanvasGroupVisible(thirdCanvasGroup, currentPage == 2);
    }

    private void AddButtonListeners()
    {
        if (firstButton != null)
        {
            firstButton.onClick.AddListener(ShowFirstPage);
        }

        if (secondButton != null)
        {
            secondButton.onClick.AddListener(ShowSecondPage);
        }

        if (thirdButton != null)
        {
            thirdButton.onClick.AddListener(ShowThirdPage);
        }
    }

    private void RemoveButtonListeners()
    {
        if (firstButton != null)
        {
            firstButton.onClick.RemoveListener(ShowFirstPage);
        }

        if (secondButton != null)
        {
            secondButton.onClick.RemoveListener(ShowSecondPage);
        }

        if (thirdButton != null)
        {
            thirdButton.onClick.RemoveListener(ShowThirdPage);
        }
    }

    private static void SetCanvasGroupVisible(CanvasGroup canvasGroup, bool visible)
    {
        if (canvasGroup == null)
        {
            return;
        }

        // Hidden pages are made transparent and also stop blocking raycasts and taking input, so
        // they cannot catch clicks meant for the visible page.
        canvasGroup.alpha = visible ? 1f : 0f;
        canvasGroup.interactable = visible;
        canvasGroup.blocksRaycasts = visible;
    }
}
