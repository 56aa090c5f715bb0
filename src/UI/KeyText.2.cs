/*
 * Turns Unity KeyCode enum names into short display labels and matches them against Input System
 * binding paths of the form "<Device>/control". DigitAfter is the shared test for names made of a
 * prefix and exactly one digit, and it handles the Alpha, Keypad and Mouse families. ControlNames
 * lists the control names a key may appear under, which IsKeyboardBindingFor compares
 * case-insensitively. IsBindingFor sends Mouse0 to Mouse4 to an exact mouse path instead.
 */
using System;

namespace SharePermissions.UI;

internal static class KeyText
{
    const string AlphaPrefix = "Alpha";
    const string KeypadPrefix = "Keypad";

    const string KeyboardDevice = "<Keyboard>";
    const string MouseDevice = "<Mouse>";

    /// <summary>
    /// "Alpha5" becomes "5", and punctuation names become their symbol. Any other name is returned
    /// as it is.
    /// </summary>
    internal static string Label(string keyCodeName)
    {
        string digit = DigitAfter(AlphaPrefix, keyCodeName);
        if (digit != null) return digit;
        return keyCodeName switch
        {
            "BackQuote" => "`",
            "Equals" => "=",
            "LeftBracket" => "[",
            "RightBracket" => "]",
            "Backslash" => "\\",
            "Semicolon" => ";",
            "Quote" => "'",
            "Comma" => ",",
            "Period" => ".",
            "Slash" => "/",
            _ => keyCodeName,
        };
    }

    /// <summary>
    /// Returns null for anything that is not a keypad key, and KeyName uses that null to pick
    /// another label.
    /// </summary>
    internal static string KeypadSymbol(string keyCodeName)
    {
        string digit = DigitAfter(KeypadPrefix, keyCodeName);
        if (digit != null) return digit;
        return keyCodeName switch
        {
            "KeypadPeriod" => ".",
            "KeypadDivide" => "/",
            "KeypadMultiply" => "*",
            "KeypadMinus" => "-",
            "KeypadPlus" => "+",
            "KeypadEquals" => "=",
            _ => null,
        };
    }

    /// <summary>
    /// The path is split at its first '/'. A path with nothing before or after the slash, or one
    /// whose device is not the keyboard, never matches.
    /// </summary>
    internal static bool IsKeyboardBindingFor(string bindingPath, string keyCodeName)
    {
        if (bindingPath == null) return false;

        int device = bindingPath.IndexOf('/');
        if (device <= 0 || device == bindingPath.Length - 1) return false;

        var deviceName = bindingPath[..device];
        if (!string.Equals(deviceName, KeyboardDevice, StringComparison.OrdinalIgnoreCase))
            return false;

        var controlName = bindingPath[(device + 1)..];
        foreach (string candidate in ControlNames(keyCodeName))
            if (string.Equals(controlName, candidate, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Mouse buttons need the whole path to match exactly, ignoring case, such as
    /// "&lt;Mouse&gt;/leftButton" for Mouse0. Mouse5 and Mouse6 have no control name here, so they
    /// go through the keyboard check.
    /// </summary>
    internal static bool IsBindingFor(string bindingPath, string keyCodeName)
    {
        string mouse = MouseControl(keyCodeName);
        if (mouse == null)
            return IsKeyboardBindingFor(bindingPath, keyCodeName);
        return string.Equals(bindingPath, MouseDevice + "/" + mouse,
            StringComparison.OrdinalIgnoreCase);
    }

    internal static string MouseControl(string keyCodeName)
    {
        return keyCodeName switch
        {
            "Mouse0" => "leftButton",
            "Mouse1" => "rightButton",
            "Mouse2" => "middleButton",
            "Mouse3" => "backButton",
            "Mouse4" => "forwardButton",
            _ => null,
        };
    }

    /// <summary>
    /// Only Mouse0 to Mouse6 give a number, counted from one, so Mouse0 gives 1 and Mouse6 gives 7.
    /// Names like "Mouse7" give null.
    /// </summary>
    internal static int? MouseButtonNumber(string keyCodeName)
    {
        string digit = DigitAfter("Mouse", keyCodeName);
        if (digit == null || digit[0] > '6') return null;
        return digit[0] - '0' + 1;
    }

    /// <summary>
    /// Side-specific modifiers also accept the generic control, so LeftShift matches both
    /// "leftShift" and "shift". The fallback is the enum name itself, which works because the
    /// comparison ignores case, as in "Space" and "space".
    /// </summary>
    internal static string[] ControlNames(string keyCodeName)
    {
        string digit = DigitAfter(AlphaPrefix, keyCodeName);
        if (digit != null) return new[] { digit };

        // The keypad check runs before the switch, so "KeypadEnter" becomes "numpadEnter" and
        // "Keypad5" becomes "numpad5".
        if (keyCodeName.Length > KeypadPrefix.Length &&
            keyCodeName.StartsWith(KeypadPrefix, StringComparison.Ordinal))
            return new[] { "numpad" + keyCodeName[KeypadPrefix.Length..] };

        return keyCodeName switch
        {
            "Return" => new[] { "enter" },
            "LeftShift" => new[] { "leftShift", "shift" },
            "RightShift" => new[] { "rightShift", "shift" },
            "LeftControl" => new[] { "leftCtrl", "ctrl" },
            "RightControl" => new[] { "rightCtrl", "ctrl" },
            "LeftAlt" => new[] { "leftAlt", "alt" },
            "RightAlt" or "AltGr" => new[] { "rightAlt", "altGr", "alt" },
            "LeftApple" or "LeftWindows" or "LeftCommand" or "LeftMeta" =>
                new[] { "leftMeta", "leftWindows", "leftCommand", "leftApple" },
            "RightMeta" or "RightApple" or "RightWindows" or "RightCommand" =>
                new[] { "rightMeta", "rightWindows", "rightCommand", "rightApple" },
            "Print" => new[] { "printScreen" },
            "Menu" => new[] { "contextMenu" },
            _ => new[] { keyCodeName },
        };
    }

    static string DigitAfter(string prefix, string keyCodeName)
    {
        // The name must be exactly one character longer than the prefix, so "Alpha10" or a bare
        // "Alpha" returns null.
        if (keyCodeName.Length != prefix.Length + 1 ||
            !keyCodeName.StartsWith(prefix, StringComparison.Ordinal) ||
            keyCodeName[prefix.Length] < '0' || keyCodeName[prefix.Length] > '9')
            return null;
        return keyCodeName[prefix.Length..];
    }
}
