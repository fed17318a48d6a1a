/// <summary>
/// Two enums: two binding groups and four device presentation styles.
/// </summary>
public enum InputBindingGroup {
    KeyboardMouse,
    Gamepad,
}
public enum InputDeviceStyle {
    KeyboardMouse,
    Xbox,
    PlayStation,
    GenericGamepad,
}
