/*
 * Turns a chord such as "CTRL+SHIFT+F5" into a Windows virtual-key code plus WPF modifier flags.
 * Every part before the last must be a modifier, and the last part is the key. The key is tried as
 * a special name, numpad, digit or function-key form, then any Key enum name, and KeyInterop
 * translates the result. On failure virtualKey stays 0.
 */
using System.Windows.Input;

namespace dorvonix.Services;

/// <summary>
/// Parses the helper's documented PTT spelling into one virtual-key chord.
/// </summary>
public static class PttKeyBinding
{
    public static bool TryParse(string? text, out uint virtualKey, out ModifierKeys modifiers)
    {
        virtualKey = 0;
        modifiers = ModifierKeys.None;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Upper-casing and trimming make "ctrl + f5" equal "CTRL+F5", and empty pieces are
        // dropped, so "CTRL++F5" yields two parts.
        string[] parts = text.Trim().ToUpperInvariant().Split(
            '+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Reached when the text is only plus signs.
        if (parts.Length == 0)
        {
            return false;
        }

        // An unknown modifier rejects the text, but modifiers already set by earlier parts stay
        // set.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i])
            {
                case "CTRL" or "CONTROL":
                    modifiers |= ModifierKeys.Control;
                    break;
                case "ALT":
                    modifiers |= ModifierKeys.Alt;
                    break;
                case "SHIFT":
                    modifiers |= ModifierKeys.Shift;
                    break;
                case "WIN" or "WINDOWS":
                    modifiers |= ModifierKeys.Windows;
                    break;
                default:
                    return false;
            }
        }

        string key = parts[^1];
        Key explicitKey;
        // Bare ALT, CTRL or SHIFT means the left key only when it is the sole part. After
        // modifiers those names fall through to the later branches.
        if (key is "ALTGR" or "RIGHTALT" or "RALT")
        {
            explicitKey = Key.RightAlt;
        }
        else if (key is "LALT" or "ALT" && parts.Length == 1)
        {
            explicitKey = Key.LeftAlt;
        }
        else if (key is "LCTRL" or "CTRL" && parts.Length == 1)
        {
            explicitKey = Key.LeftCtrl;
        }
        else if (key == "RCTRL")
        {
            explicitKey = Key.RightCtrl;
        }
        else if (key is "LSHIFT" or "SHIFT" && parts.Length == 1)
        {
            explicitKey = Key.LeftShift;
        }
        else if (key == "RSHIFT")
        {
            explicitKey = Key.RightShift;
        }
        else if (key.StartsWith("NUM ", StringComparison.Ordinal))
        {
            if (!int.TryParse(key[4..], out int numpad) || numpad is < 0 or > 9)
            {
                return false;
            }

            explicitKey = Key.NumPad0 + numpad;
        }
        else if (key.Length == 1 && char.IsDigit(key[0]))
        {
            explicitKey = Key.D0 + (key[0] - '0');
        }
        else if (key.Length > 1 && key[0] == 'F'
            && int.TryParse(key[1..], out int function)
            && function is >= 1 and <= 24)
        {
            explicitKey = Key.F1 + function - 1;
        }
        else if (!Enum.TryParse(key, ignoreCase: true, out explicitKey))
        {
            return false;
        }

        // KeyInterop is the Windows translator for WPF's managed key enum.
        int vk = KeyInterop.VirtualKeyFromKey(explicitKey);
        // Keys with no Windows code translate to 0 and are rejected.
        if (vk == 0)
        {
            return false;
        }

        virtualKey = (uint)vk;
        return true;
    }
}
