using System;
using UnityEngine;
/// <summary>
/// Numbering runs straight across the blank line; inserting a member renumbers everything after it.
/// </summary>
public enum SettingType {
    GameVolume,
    MusicVolume,
    MasterVolume,

    Blood,
    PostProcessing,
    MuteWhenUnfocused,
    Screenshake,
    Cinematics,
    Shadows,
    Monitor,
    Resolution,
    WindowMode,
    Vsync,
    DamageNumbers,
}
/// <summary>
/// Describes how a particular setting is stored and presented so generic UI
/// components (sliders, toggles, etc.) can handle it without hard-coded logic.
/// </summary>
public enum SettingValueKind {
    Float,
    Bool,
    Int,
    String
}
