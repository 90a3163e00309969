/*
 * Adds Unity Input checks to a BepInEx KeyboardShortcut. Both checks need a main key other than
 * None and every modifier held down. IsKeyDown is true only on the frame the main key is pressed,
 * while IsKeyHeld stays true on every frame the key is down.
 */
using BepInEx.Configuration;
using System.Linq;
using UnityEngine;
namespace Magic_Supremacy;

public static class KeyboardExtensions
{
    public static bool IsKeyDown(this KeyboardShortcut shortcut)
    {
        return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
    }

    public static bool IsKeyHeld(this KeyboardShortcut shortcut)
    {
        return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
    }
}
