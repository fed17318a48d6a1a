/*
 * Keeps a cursor position in screen pixels that starts at the centre of the screen. Each frame it
 * moves by the InputManager's cursor movement scaled by speed and unscaled time, then is clamped
 * to the screen. SetVisible switches between this graphic and the system cursor.
 */
using UnityEngine;

/// <summary>Screen-space cursor moved by the gamepad's cursor stick, shown while a gamepad is in use.</summary>
[DisallowMultipleComponent]
public class VirtualCursor : MonoBehaviour
{
    [SerializeField] private RectTransform cursorGraphic;
    [Tooltip("Screen pixels per second at full stick deflection.")]
    [SerializeField, Min(0f)] private float speed = 1200f;

    private Vector2 cursorPosition;

    private void Awake()
    {
        cursorPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
    }

    private void Update()
    {
        if (InputManager.Instance == null)
        {
            return;
        }

        // Unscaled time keeps the cursor moving when timeScale is 0. At 1200 px/s and full
        // deflection, 0.5 s moves the cursor 600 px.
        cursorPosition += InputManager.Instance.GetCursorMovement() * (speed * Time.unscaledDeltaTime);
        cursorPosition.x = Mathf.Clamp(cursorPosition.x, 0f, Screen.width);
        cursorPosition.y = Mathf.Clamp(cursorPosition.y, 0f, Screen.height);

        if (cursorGraphic != null)
        {
            cursorGraphic.position = cursorPosition;
        }
    }

    public Vector2 GetCursorPosition()
    {
        return cursorPosition;
    }

    public void SetVisible(bool visible)
    {
        if (cursorGraphic != null)
        {
            cursorGraphic.gameObject.SetActive(visible);
        }

        // Hides the system cursor whenever this one is shown, and shows it again when this one is
        // hidden.
        Cursor.visible = !visible;
    }
}
