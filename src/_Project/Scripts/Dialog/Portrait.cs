using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Animates a portrait Image through an idle "breathing" bob and
/// a faster talking bob, and swaps the displayed image to match the
/// active <see cref="DialogCharacter"/>.</summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(RectTransform))]
public sealed class Portrait : MonoBehaviour
{
    /// <summary>
    /// This pitch is used when no entry matches or an entry's pitch is not positive.
    /// </summary>
    private const float DefaultPitch = 1f;

    [SerializeField]
    private Image portraitImage;
    [SerializeField]
    private RectTransform imageRectTransform;
    [SerializeField, Min(0f)]
    private float idleSpeed = 0.5f;
    [SerializeField, Min(0f)]
    private float talkingSpeed = 2f;
    [SerializeField]
    private List<CharacterImage> characterImages = new List<CharacterImage>();

    [SerializeField]
    private PortraitState state;
    private float phase;
    private const float MinimumY = -5f;
    private const float MaximumY = 5f;
    private float initialY;

    public PortraitState State => state;

    public DialogCharacter Character { get; private set; }

    /// <summary>Gets the character's relative voice pitch as last resolved
    /// by <see cref="SetCharacter"/>. Lower is deeper, higher is lighter.</summary>
    public float CharacterPitch { get; private set; } = 1f;

    private void Awake()
    {
        if (portraitImage == null)
        {
            portraitImage = GetComponent<Image>();
        }

        if (imageRectTransform == null)
        {
            imageRectTransform = portraitImage != null
                ? portraitImage.rectTransform
                : GetComponent<RectTransform>();
        }

        // The rest height is captured once. The bob and OnDisable both measure from it.
        initialY = imageRectTransform.anchoredPosition.y;
    }

    private void Update()
    {
        // The phase is kept across state changes, so switching speed causes no jump.
        float speed = state == PortraitState.Talking ? talkingSpeed : idleSpeed;
        // Speed is in cycles per second and the phase wraps within [0, 2π). A talkingSpeed of 2
        // gives two bobs a second. Unscaled time keeps it bobbing while paused.
        phase = Mathf.Repeat(phase + speed * Mathf.PI * 2f * Time.unscaledDeltaTime, Mathf.PI * 2f);
        // t runs from 0 to 1, so y moves between initialY - 5 and initialY + 5.
        float t = (Mathf.Sin(phase) + 1f) * 0.5f;
        Vector2 pos = imageRectTransform.anchoredPosition;
        pos.y = initialY + Mathf.Lerp(MinimumY, MaximumY, t);
        imageRectTransform.anchoredPosition = pos;
    }

    /// <summary>Sets the portrait state.</summary>
    public void SetState(PortraitState newState)
    {
        state = newState;
    }

    /// <summary>Sets the portrait to idle state.</summary>
    public void SetIdle()
    {
        SetState(PortraitState.Idle);
    }

    /// <summary>Sets the portrait to talking state.</summary>
    public void SetTalking()
    {
        SetState(PortraitState.Talking);
    }

    /// <summary>Swaps the displayed image to the sprite and pitch assigned
    /// to the given character. Leaves the current image unchanged, with a
    /// warning, when no entry is assigned for that character.</summary>
    public void SetCharacter(DialogCharacter character)
    {
        Character = character;
        // The pitch is reset first so a character with no entry falls back to the default.
        CharacterPitch = DefaultPitch;

        if (portraitImage == null)
        {
            Debug.LogError("Portrait on " + name + " needs a target Image reference.", this);
            return;
        }

        // The first matching entry wins and later duplicates are ignored.
        for (int i = 0; i < characterImages.Count; i++)
        {
            CharacterImage entry = characterImages[i];

            if (entry.Character == character)
            {
                portraitImage.sprite = entry.Sprite;
                CharacterPitch = entry.Pitch;
                return;
            }
        }

        Debug.LogWarning(string.Format(
            "No portrait sprite is assigned for {0} on {1}.", character, name), this);
    }

    private void OnDisable()
    {
        if (imageRectTransform == null)
        {
            return;
        }

        // The rest height is restored so the image does not stay offset while disabled.
        Vector2 position = imageRectTransform.anchoredPosition;
        position.y = initialY;
        imageRectTransform.anchoredPosition = position;
    }

    [Serializable]
    private struct CharacterImage
    {
        [SerializeField]
        private DialogCharacter character;
        [SerializeField]
        private Sprite sprite;
        [SerializeField, Min(0.01f)]
        private float pitch;

        public DialogCharacter Character => character;
        public Sprite Sprite => sprite;
        /// <summary>
        /// Min only constrains the inspector. A zero pitch, the struct default, falls back to 1.
        /// </summary>
        public float Pitch => pitch > 0f ? pitch : DefaultPitch;
    }

    public enum PortraitState
    {
        Idle,
        Talking
    }
}
