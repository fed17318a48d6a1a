using System;
using UnityEngine;

/// <summary>Scene entry point for dialogs: forwards queued lines to the DialogMenu.</summary>
[DisallowMultipleComponent]
public sealed class DialogManager : MonoBehaviour
{
    [SerializeField]
    private DialogMenu dialogMenu;

    public static DialogManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;

        if (dialogMenu == null)
        {
            dialogMenu = GetComponentInChildren<DialogMenu>(true);
        }
    }

    /// <summary>Queues a line; with allowWhileBlocked the line raises the fullscreen input blocker while it shows.</summary>
    public void QueueDialog(
        string text,
        DialogCharacter character,
        bool allowWhileBlocked = false,
        Action onDialogFinished = null)
    {
        dialogMenu.QueueDialog(text, character, allowWhileBlocked, onDialogFinished);
    }
}
