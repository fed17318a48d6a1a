/*
 * Keeps one cursor controller alive across scene loads and swaps the hardware cursor texture to
 * match a small set of states. Awake destroys any later copy, stores the survivor in the static
 * Instance and applies the default texture. SetCursor changes the texture only when the state
 * differs from the last one applied.
 */
using UnityEngine;

public class CursorManager : MonoBehaviour
{
    public static CursorManager Instance;

    public enum CursorState
    {
        Default,
        Clickable,
        Inactive
    }

    public Texture2D defaultCursor;
    public Texture2D clickableCursor;
    public Texture2D inactiveCursor;

    public Vector2 hotspot = Vector2.zero;
    public CursorMode cursorMode = CursorMode.Auto;

    /// <summary>
    /// Starts at Inactive rather than Default so the SetCursor(Default) call in Awake is not
    /// skipped by the equality check.
    /// </summary>
    private CursorState currentState = CursorState.Inactive;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        SetCursor(CursorState.Default);
    }

    public void SetCursor(CursorState state)
    {
        // Repeated requests for the current state return here, so the texture is not reapplied
        // every time a caller sets the same state.
        if (currentState == state)
            return;

        currentState = state;

        switch (state)
        {
            case CursorState.Default:
                Cursor.SetCursor(defaultCursor, hotspot, cursorMode);
                break;

            case CursorState.Clickable:
                Cursor.SetCursor(clickableCursor, hotspot, cursorMode);
                break;

            case CursorState.Inactive:
                Cursor.SetCursor(inactiveCursor, hotspot, cursorMode);
                break;
        }
    }
}
