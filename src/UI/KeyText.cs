/*
 * Turns key-code names such as "Alpha7", "Keypad5" or "Mouse1" into short labels and keypad
 * symbols, and checks whether an input binding path of the form "<Device>/control" points at a
 * given key. Label and KeypadSymbol serve display, while IsBindingFor and IsKeyboardBindingFor
 * serve matching. The matching side builds on ControlNames, which lists every control name a key
 * may appear under. DigitAfter is shared by all of them to pick out a single trailing digit.
 */
using System;

namespace SharePermissions.UI;

internal static class KeyText
{
    private const string AlphaPrefix = "Alpha";
    private const string KeypadPrefix = "Keypad";
    private const string KeyboardDevice = "<Keyboard>";
    private const string MouseDevice = "<Mouse>";

    /// <summary>
    /// Digit keys are handled first, so "Alpha7" gives "7". Named punctuation keys map to their
    /// symbol. Every other name comes back unchanged, so "Space" stays "Space".
    /// </summary>
    internal static string Label(string keyCodeName)
    {
        string digit = DigitAfter(AlphaPrefix, keyCodeName);
        if (digit != null)
        {
            return digit;
        }

        switch (keyCodeName)
        {
            case "BackQuote":
                return "`";
            case "Equals":
                return "=";
            case "LeftBracket":
                return "[";
            case "RightBracket":
                return "]";
            case "Backslash":
                return "\\";
            case "Semicolon":
                return ";";
            case "Quote":
                return "'";
            case "Comma":
                return ",";
            case "Period":
                return ".";
            case "Slash":
                return "/";
            default:
                return keyCodeName;
        }
    }

    /// <summary>
    /// Returns null for any name that is not a keypad digit or one of the listed keypad operators,
    /// so callers can tell keypad keys apart: "Keypad3" gives "3", "KeypadPlus" gives "+", and
    /// "KeypadEnter" gives null.
    /// </summary>
    internal static string KeypadSymbol(string keyCodeName)
    {
        string digit = DigitAfter(KeypadPrefix, keyCodeName);
        if (digit != null)
        {
            return digit;
        }

        switch (keyCodeName)
        {
            case "KeypadPeriod":
                return ".";
            case "KeypadDivide":
                return "/";
            case "KeypadMultiply":
                return "*";
            case "KeypadMinus":
                return "-";
            case "KeypadPlus":
                return "+";
            case "KeypadEquals":
                return "=";
            default:
                return null;
        }
    }

    /// <summary>
    /// Only keyboard paths can match. The part before the first slash must equal "&lt;Keyboard&gt;"
    /// ignoring case. The part after it must equal any of the key's candidates, also ignoring case,
    /// so "&lt;Keyboard&gt;/Shift" matches "LeftShift" through its generic "shift" candidate.
    /// </summary>
    internal static bool IsKeyboardBindingFor(string bindingPath, string keyCodeName)
    {
        if (bindingPath == null)
        {
            return false;
        }

        // A result of -1 means there is no slash, and 0 means the device part is empty; a slash as
        // the last character leaves the control part empty. All three are rejected.
        int slash = bindingPath.IndexOf('/');
        if (slash <= 0 || slash == bindingPath.Length - 1)
        {
            return false;
        }

        string device = bindingPath.Substring(0, slash);
        if (!string.Equals(device, KeyboardDevice, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string control = bindingPath.Substring(slash + 1);
        string[] candidates = ControlNames(keyCodeName);
        for (int i = 0; i < candidates.Length; i++)
        {
            if (string.Equals(control, candidates[i], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Mouse0 to Mouse4 must match the whole path, so "Mouse1" matches "&lt;Mouse&gt;/rightButton"
    /// in any case. A null path gives false there. Every other name goes through the keyboard
    /// check.
    /// </summary>
    internal static bool IsBindingFor(string bindingPath, string keyCodeName)
    {
        string mouseControl = MouseControl(keyCodeName);
        if (mouseControl == null)
        {
            return IsKeyboardBindingFor(bindingPath, keyCodeName);
        }

        return string.Equals(bindingPath, MouseDevice + "/" + mouseControl, StringComparison.OrdinalIgnoreCase);
    }

    internal static string MouseControl(string keyCodeName)
    {
        switch (keyCodeName)
        {
            case "Mouse0":
                return "leftButton";
            case "Mouse1":
                return "rightButton";
            case "Mouse2":
                return "middleButton";
            case "Mouse3":
                return "backButton";
            case "Mouse4":
                return "forwardButton";
            default:
                return null;
        }
    }

    /// <summary>
    /// The result is one-based: "Mouse0" gives 1 and "Mouse6" gives 7. It accepts up to Mouse6,
    /// while MouseControl only names Mouse0 to Mouse4.
    /// </summary>
    internal static int? MouseButtonNumber(string keyCodeName)
    {
        string digit = DigitAfter("Mouse", keyCodeName);
        if (digit == null || digit[0] > '6')
        {
            return null;
        }
        return digit[0] - '0' + 1;
    }

    /// <summary>
    /// Side-specific names come before the generic ones. Keypad names swap their prefix, so
    /// "KeypadPlus" becomes "numpadPlus" and "Keypad5" becomes "numpad5". Names that are not listed
    /// are returned as their own single candidate.
    /// </summary>
    internal static string[] ControlNames(string keyCodeName)
    {
        string digit = DigitAfter(AlphaPrefix, keyCodeName);
        if (digit != null)
        {
            return new[] { digit };
        }

        if (keyCodeName.Length > KeypadPrefix.Length && keyCodeName.StartsWith(KeypadPrefix, StringComparison.Ordinal))
        {
            return new[] { "numpad" + keyCodeName.Substring(KeypadPrefix.Length) };
        }

        switch (keyCodeName)
        {
            case "Return":
                return new[] { "enter" };
            case "LeftShift":
                return new[] { "leftShift", "shift" };
            case "RightShift":
                return new[] { "rightShift", "shift" };
            case "LeftControl":
                return new[] { "leftCtrl", "ctrl" };
            case "RightControl":
                return new[] { "rightCtrl", "ctrl" };
            case "LeftAlt":
                return new[] { "leftAlt", "alt" };
            case "RightAlt":
            case "AltGr":
                return new[] { "rightAlt", "altGr", "alt" };
            case "LeftApple":
            case "LeftWindows":
            case "LeftCommand":
            case "LeftMeta":
                return new[] { "leftMeta", "leftWindows", "leftCommand", "leftApple" };
            case "RightMeta":
            case "RightApple":
            case "RightWindows":
            case "RightCommand":
                return new[] { "rightMeta", "rightWindows", "rightCommand", "rightApple" };
            case "Print":
                return new[] { "printScreen" };
            case "Menu":
                return new[] { "contextMenu" };
            default:
                return new[] { keyCodeName };
        }
    }

    /// <summary>
    /// Matches only the prefix followed by exactly one ASCII digit, compared ordinally. "Alpha10"
    /// fails the length test and "AlphaX" fails the digit test, and both give null.
    /// </summary>
    private static string DigitAfter(string prefix, string keyCodeName)
    {
        if (keyCodeName.Length != prefix.Length + 1 ||
            !keyCodeName.StartsWith(prefix, StringComparison.Ordinal) ||
            keyCodeName[prefix.Length] < '0' || keyCodeName[prefix.Length] > '9')
        {
            return null;
        }

        return keyCodeName.Substring(prefix.Length);
    }
}
