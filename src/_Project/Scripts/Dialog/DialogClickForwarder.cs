using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>Forwards clicks on a dialog target outside the DialogMenu hierarchy to that menu.</summary>
[DisallowMultipleComponent]
public sealed class DialogClickForwarder : MonoBehaviour, IPointerClickHandler
{
    private DialogMenu dialogMenu;

    public void Initialize(DialogMenu menu)
    {
        dialogMenu = menu;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (dialogMenu != null)
        {
            dialogMenu.HandleDialogClick();
        }
    }
}
