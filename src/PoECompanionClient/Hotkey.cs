using System;
using System.Linq;

namespace PoECompanionClient
{
    // Reads a hotkey such as "Shift+E" or "Ctrl+Alt+F5" into RegisterHotKey's modifiers and virtual key
    public static class Hotkey
    {
        // Index i is the modifier flag 1 << i: MOD_ALT, MOD_CONTROL, MOD_SHIFT, MOD_WIN
        private static readonly string[] ModifierNames = { "Alt", "Ctrl", "Shift", "Win" };

        public static bool TryParse(string text, out uint modifiers, out uint key)
        {
            modifiers = 0;
            key = 0;
            string[] parts = (text ?? string.Empty).Split('+').Select(p => p.Trim()).ToArray();
            foreach (string part in parts.Take(parts.Length - 1))
            {
                int index = Array.FindIndex(ModifierNames, n => n.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    return false;
                modifiers |= 1u << index;
            }

            string name = parts[^1].ToUpperInvariant();
            if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0]))
                key = name[0];
            else if (name.StartsWith("F") && int.TryParse(name.Substring(1), out int number) && number >= 1 && number <= 12)
                key = (uint)(0x70 + number - 1); // VK_F1 is 0x70
            return key != 0;
        }
    }
}
