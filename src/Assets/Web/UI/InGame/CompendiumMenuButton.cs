using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Кнопка меню компендиума с индикатором новых открытий.
/// </summary>
public sealed class CompendiumMenuButton : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private AlertIndicator alertIndicator;

    /// <summary>
    /// This is null when the transform is not a RectTransform.
    /// </summary>
    public RectTransform RectTransform => transform as RectTransform;

    /// <summary>Показывает или скрывает сигнал об открытиях в компендиуме.</summary>
    public void SetAlert(bool active)
    {
        alertIndicator?.SetActive(active);
    }

    /// <summary>Добавляет обработчик нажатия кнопки.</summary>
    public void AddListener(UnityAction action)
    {
        if (Button != null && action != null)
        {
            Button.onClick.AddListener(action);
        }
    }

    /// <summary>Удаляет обработчик нажатия кнопки.</summary>
    public void RemoveListener(UnityAction action)
    {
        if (Button != null && action != null)
        {
            Button.onClick.RemoveListener(action);
        }
    }

    /// <summary>
    /// The lazy lookup covers instances whose button field was left empty in the inspector.
    /// </summary>
    private Button Button
    {
        get
        {
            if (button == null)
            {
                button = GetComponent<Button>();
            }

            return button;
        }
    }

    /// <summary>
    /// Unity calls Reset in the Editor when the component is added or reset, which pre-fills the
    /// reference.
    /// </summary>
    private void Reset()
    {
        button = GetComponent<Button>();
    }
}
