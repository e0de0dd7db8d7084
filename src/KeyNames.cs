/*
 * Turns a KeyCode into a short display label; compact only shortens the three main mouse buttons.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace BonkTogether;

internal static class KeyNames
{
	public static string Display(KeyCode key, bool compact = false)
	{
		return key switch
		{
			KeyCode.None => "Unassigned", 
			KeyCode.Mouse0 => compact ? "LMB" : "Left click", 
			KeyCode.Mouse1 => compact ? "RMB" : "Right click", 
			KeyCode.Mouse2 => compact ? "MMB" : "Middle click", 
			KeyCode.Return => "Enter", 
			KeyCode.Escape => "Esc", 
			KeyCode.LeftWindows => "Left Windows", 
			KeyCode.RightWindows => "Right Windows", 
			KeyCode.BackQuote => "`", 
			KeyCode.Minus => "-", 
			KeyCode.Equals => "=", 
			KeyCode.Comma => ",", 
			KeyCode.Period => ".", 
			KeyCode.Slash => "/", 
			KeyCode.Backslash => "\\", 
			KeyCode.Semicolon => ";", 
			KeyCode.Quote => "'", 
			KeyCode.LeftBracket => "[", 
			KeyCode.RightBracket => "]", 
			_ => Fallback(key), 
		};
	}

	private static string Fallback(KeyCode key)
	{
		if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
		{
			// Alpha keys show as their digit, so Alpha7 gives "7".
			return (key - KeyCode.Alpha0).ToString();
		}
		if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
		{
			return "Numpad " + (key - KeyCode.Keypad0);
		}
		if (key >= KeyCode.Mouse3 && key <= KeyCode.Mouse6)
		{
			// Mouse3 is 326, so Mouse3..Mouse6 show as "Mouse 1".."Mouse 4".
			return "Mouse " + (key - KeyCode.Mouse3 + 1);
		}
		// Joystick buttons are shown 1-based: "Joystick2Button0" gives "Pad 2 / 1" and
		// "JoystickButton5" gives "Pad 6".
		Match match = Regex.Match(key.ToString(), "^Joystick([1-8]?)Button([0-9]+)$");
		if (match.Success)
		{
			return "Pad " + ((match.Groups[1].Value.Length == 0) ? "" : (match.Groups[1].Value + " / ")) + (int.Parse(match.Groups[2].Value) + 1);
		}
		// Any other key gets Ctrl and Numpad spellings and a space before each capital or digit
		// that follows a lowercase letter, so "LeftControl" becomes "Left Ctrl".
		return Regex.Replace(key.ToString().Replace("Control", "Ctrl").Replace("Keypad", "Numpad"), "(?<=[a-z])(?=[A-Z0-9])", " ");
	}
}
