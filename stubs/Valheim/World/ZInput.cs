// Stand-in for Valheim's ZInput: the game's named buttons read from the keys and mouse of UnityEngine.Input,
// written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    public static ZInput instance = new ZInput();

    // Stand-in only: the key or mouse button (KeyCode.Mouse0 + n) behind each button name; edit to remap.
    // Gamepad names ("JoyUse"...) have none unless a test adds one.
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse1 },
        { "Block", KeyCode.Mouse1 },
        { "BuildMenu", KeyCode.Mouse1 },
        { "Remove", KeyCode.Mouse2 },
        { "AltPlace", KeyCode.LeftShift },
        { "Run", KeyCode.LeftShift },
        { "Crouch", KeyCode.LeftControl },
        { "Jump", KeyCode.Space },
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Inventory", KeyCode.Tab }
    };

    public static bool GetButton(string name)
    {
        return m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        return m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel()
    {
        return Input.mouseScrollDelta.y;
    }
}
