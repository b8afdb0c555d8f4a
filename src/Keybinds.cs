/*
 * Declares two input actions, R to reload and T to switch fire mode, both rebindable in
 * LethalCompanyInputUtils.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace ShotgunPlus;

/// <summary>Two actions with default keys, rebindable in LethalCompanyInputUtils' settings.</summary>
public class Keybinds : LcInputActions
{
    [InputAction("<Keyboard>/r", Name = "Reload shotgun")]
    public InputAction ReloadKey { get; set; }

    [InputAction("<Keyboard>/t", Name = "Shotgun fire mode")]
    public InputAction ModeKey { get; set; }
}
