using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Clicks its troop button every frame while the slot's Troop1-4 action is held.
/// A latched hold keeps clicking after the key is released, until the key is pressed again.
/// </summary>
[RequireComponent(typeof(Button))]
public sealed class KeyboardButtonTrigger : MonoBehaviour
{
    private Button button;
    private SpawnUnitButton spawnUnitButton;
    private float holdStartTime;

    public bool IsHolding { get; private set; }
    public bool IsLatched { get; private set; }
    public float HoldDuration => IsHolding ? Time.unscaledTime - holdStartTime : 0f;

    private void Awake()
    {
        button = GetComponent<Button>();
        spawnUnitButton = GetComponent<SpawnUnitButton>();
    }

    private void Update()
    {
        if (InputManager.Instance == null || !TryGetTroopAction(out InputManager.UIInputAction action))
        {
            return;
        }

        if (InputManager.Instance.WasActionPressedThisFrame(action))
        {
            if (IsLatched)
            {
                StopHolding();
                return;
            }

            IsHolding = true;
            holdStartTime = Time.unscaledTime;
        }
        else if (IsHolding && !IsLatched && !InputManager.Instance.IsActionPressed(action))
        {
            StopHolding();
        }

        if (IsHolding && button.interactable && button.IsActive())
        {
            button.onClick.Invoke();
        }
    }

    public bool TryLatch()
    {
        if (!IsHolding)
        {
            return false;
        }

        IsLatched = true;
        return true;
    }

    public void StopHolding()
    {
        IsHolding = false;
        IsLatched = false;
    }

    // The troop slot is the button's index in GameManager.spawnUnitButtons, as GameManager binds them.
    private bool TryGetTroopAction(out InputManager.UIInputAction action)
    {
        int slotIndex = GameManager.Instance != null
            ? Array.IndexOf(GameManager.Instance.spawnUnitButtons, spawnUnitButton)
            : -1;
        action = InputManager.UIInputAction.Troop1 + slotIndex;
        return slotIndex >= 0 && slotIndex < 4;
    }
}
