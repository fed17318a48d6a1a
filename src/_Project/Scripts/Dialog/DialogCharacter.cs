/// <summary>
/// The speaker shown with a queued line; Queen is the default for introductions.
/// </summary>
public enum DialogCharacter {
    Queen,
    Knight,
}
