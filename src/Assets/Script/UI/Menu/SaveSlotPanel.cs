/*
 * Drives one save slot row: a load button, a delete button, and an OK/Cancel pair that grows from
 * zero size to confirm deletion. Refresh asks the LoadSaveButton whether a save exists, and only
 * when one does it shows the delete button and pulls in the level button's right edge. Delete
 * opens the confirmation; Cancel and OK shrink it away, and OK also deletes the save and
 * refreshes. Resizing runs as a single tracked coroutine in unscaled time, and the confirmation is
 * reset to hidden on every enable and disable.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SaveSlotPanel : MonoBehaviour
{
    [Header("Save Slot")]
    [SerializeField] private LoadSaveButton loadSaveButton;
    [SerializeField] private RectTransform levelButton;
    [SerializeField] private Button deleteButton;

    [Header("Delete Confirmation")]
    [SerializeField] private Button okButton;
    [SerializeField] private Button cancelButton;
    /// <summary>
    /// This is the square edge length, in sizeDelta units, that both confirmation buttons grow to.
    /// </summary>
    [SerializeField, Min(0f)] private float confirmationSize = 75f;
    /// <summary>
    /// A value of zero skips the coroutine and sets the sizes immediately.
    /// </summary>
    [SerializeField, Min(0f)] private float resizeDuration = 0.15f;

    [Header("Layout")]
    [SerializeField, Min(0f)] private float savedSlotRightInset = 100f;

    private Coroutine confirmationAnimation;
    /// <summary>
    /// Holds the logical state, which turns false as soon as hiding starts, even though the buttons
    /// stay active until the shrink ends.
    /// </summary>
    private bool confirmationVisible;

    private void Awake()
    {
        if (loadSaveButton == null)
        {
            loadSaveButton = GetComponentInChildren<LoadSaveButton>(true);
        }

        if (levelButton == null && loadSaveButton != null)
        {
            levelButton = loadSaveButton.GetComponent<RectTransform>();
        }

        // SetConfirmationActive(false) starts the pair hidden at zero size and also clears
        // confirmationVisible.
        SetConfirmationActive(false);
    }

    private void OnEnable()
    {
        AddButtonListeners();
        SetConfirmationActive(false);
        Refresh();
    }

    private void OnDisable()
    {
        RemoveButtonListeners();
        StopConfirmationAnimation();
        SetConfirmationActive(false);
    }

    public void Refresh()
    {
        if (loadSaveButton == null)
        {
            return;
        }

        loadSaveButton.Refresh();

        bool hasSaveData = loadSaveButton.HasSaveData;

        if (deleteButton != null)
        {
            deleteButton.gameObject.SetActive(hasSaveData);
        }

        if (levelButton != null)
        {
            Vector2 offsetMax = levelButton.offsetMax;
            offsetMax.x = hasSaveData ? -savedSlotRightInset : 0f;
            levelButton.offsetMax = offsetMax;
        }

        // If the save disappeared while the prompt was open, the prompt shrinks away.
        if (!hasSaveData && confirmationVisible)
        {
            HideConfirmation();
        }
    }

    public void ShowDeleteConfirmation()
    {
        // With no save there is nothing to confirm, so the layout is resynced instead.
        if (loadSaveButton == null || !loadSaveButton.HasSaveData)
        {
            Refresh();
            return;
        }

        confirmationVisible = true;
        SetConfirmationActive(true);
        // Selection needs the button to be active in the hierarchy, so this call must come after
        // SetConfirmationActive(true).
        SelectButton(cancelButton);
        StartConfirmationAnimation(confirmationSize, false);
    }

    public void CancelDelete()
    {
        SelectButton(deleteButton);
        HideConfirmation();
    }

    public void ConfirmDelete()
    {
        if (loadSaveButton != null)
        {
            loadSaveButton.DeleteSave();
        }

        // Focus goes to the level button because the Refresh below may hide the delete button once
        // no save remains.
        SelectLevelButton();
        HideConfirmation();
        Refresh();
    }

    private void HideConfirmation()
    {
        if (!confirmationVisible)
        {
            return;
        }

        confirmationVisible = false;
        StartConfirmationAnimation(0f, true);
    }

    private void StartConfirmationAnimation(float targetSize, bool deactivateAfterwards)
    {
        // Stopping first keeps a single coroutine writing the sizes; a new animation starts from
        // wherever the interrupted one left them.
        StopConfirmationAnimation();

        if (resizeDuration <= 0f)
        {
            SetConfirmationSize(targetSize);

            if (deactivateAfterwards)
            {
                SetConfirmationActive(false);
            }

            return;
        }

        confirmationAnimation = StartCoroutine(AnimateConfirmation(targetSize, deactivateAfterwards));
    }

    private IEnumerator AnimateConfirmation(float targetSize, bool deactivateAfterwards)
    {
        Vector2 okStartSize = GetButtonSize(okButton);
        Vector2 cancelStartSize = GetButtonSize(cancelButton);
        Vector2 target = Vector2.one * targetSize;
        float elapsed = 0f;

        while (elapsed < resizeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep clamps its input to 0..1, so LerpUnclamped never passes the target size.
            float normalizedTime = Mathf.SmoothStep(0f, 1f, elapsed / resizeDuration);
            SetButtonSize(okButton, Vector2.LerpUnclamped(okStartSize, target, normalizedTime));
            SetButtonSize(cancelButton, Vector2.LerpUnclamped(cancelStartSize, target, normalizedTime));
            yield return null;
        }

        SetConfirmationSize(targetSize);

        if (deactivateAfterwards)
        {
            SetConfirmationActive(false);
        }

        // This is cleared here only when the animation completes normally;
        // StopConfirmationAnimation clears it when the animation is interrupted.
        confirmationAnimation = null;
    }

    private void SetConfirmationActive(bool active)
    {
        confirmationVisible = active;
        SetButtonActive(okButton, active);
        SetButtonActive(cancelButton, active);
        // The size is always reset to zero, so showing grows the buttons from nothing and hiding
        // leaves no stale size behind.
        SetConfirmationSize(0f);
    }

    private void SetConfirmationSize(float size)
    {
        Vector2 targetSize = Vector2.one * size;
        SetButtonSize(okButton, targetSize);
        SetButtonSize(cancelButton, targetSize);
    }

    private void AddButtonListeners()
    {
        deleteButton?.onClick.AddListener(ShowDeleteConfirmation);
        okButton?.onClick.AddListener(ConfirmDelete);
        cancelButton?.onClick.AddListener(CancelDelete);
    }

    private void RemoveButtonListeners()
    {
        deleteButton?.onClick.RemoveListener(ShowDeleteConfirmation);
        okButton?.onClick.RemoveListener(ConfirmDelete);
        cancelButton?.onClick.RemoveListener(CancelDelete);
    }

    private void StopConfirmationAnimation()
    {
        if (confirmationAnimation == null)
        {
            return;
        }

        StopCoroutine(confirmationAnimation);
        confirmationAnimation = null;
    }

    private void SelectLevelButton()
    {
        if (EventSystem.current != null && levelButton != null)
        {
            EventSystem.current.SetSelectedGameObject(levelButton.gameObject);
        }
    }

    private static void SelectButton(Button button)
    {
        if (EventSystem.current != null && button != null && button.gameObject.activeInHierarchy)
        {
            EventSystem.current.SetSelectedGameObject(button.gameObject);
        }
    }

    private static Vector2 GetButtonSize(Button button)
    {
        return button != null ? button.GetComponent<RectTransform>().sizeDelta : Vector2.zero;
    }

    private static void SetButtonSize(Button button, Vector2 size)
    {
        if (button != null)
        {
            button.GetComponent<RectTransform>().sizeDelta = size;
        }
    }

    private static void SetButtonActive(Button button, bool active)
    {
        if (button != null)
        {
            button.gameObject.SetActive(active);
        }
    }
}
