using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace PoECompanionClient
{
    // Reads the text that Path of Exile 2 copies for an item (Ctrl+C) into ItemData
    public static class ItemTextParser
    {
        private const string Separator = "--------";

        public static ItemData Parse(string text)
        {
            string[] lines = (text ?? string.Empty).Split('\n').Select(l => l.Trim()).ToArray();
            int rarityLine = Array.FindIndex(lines, l => l.StartsWith("Rarity: "));
            if (rarityLine < 0)
                return null;

            var item = new ItemData { rarity = lines[rarityLine].Substring("Rarity: ".Length) };
            string[] names = lines.Skip(rarityLine + 1).TakeWhile(l => l != Separator && l != "").ToArray();
            item.name = names.FirstOrDefault();
            item.base_type = names.LastOrDefault();

            bool inRequirements = false;
            bool afterItemLevel = false;
            foreach (string line in lines)
            {
                string value = line.Substring(line.IndexOf(':') + 1).Trim();
                bool augmented = line.Contains("(augmented)");

                if (line == Separator || line == "")
                {
                    inRequirements = false;
                }
                else if (line.StartsWith("Item Class: "))
                {
                    item.item_class = value;
                }
                else if (line.StartsWith("Item Level: "))
                {
                    item.item_level = Number(value);
                    afterItemLevel = true;
                }
                else if (afterItemLevel)
                {
                    if (line.EndsWith("(implicit)"))
                        item.implicit_modifiers.Add(WithoutSuffix(line, "(implicit)"));
                    else if (line.EndsWith("(rune)"))
                        item.implicit_modifiers.Add(new RuneModifier { modifier = WithoutSuffix(line, "(rune)") });
                    else if (line != "Corrupted" && line != "Unidentified" && !line.StartsWith("Note: "))
                        item.explicit_modifiers.Add(line);
                }
                else if (line.StartsWith("Armour: "))
                {
                    item.properties.armour = Number(value);
                    item.properties.armour_augmented = augmented;
                }
                else if (line.StartsWith("Evasion Rating: "))
                {
                    item.properties.evasion_rating = Number(value);
                    item.properties.evasion_augmented = augmented;
                }
                else if (line.StartsWith("Energy Shield: "))
                {
                    item.properties.energy_shield = Number(value);
                    item.properties.energy_shield_augmented = augmented;
                }
                else if (line == "Requirements:")
                {
                    inRequirements = true;
                }
                else if (inRequirements)
                {
                    SetRequirement(item.requirements, line.Split(':')[0], Number(value));
                }
                else if (line.StartsWith("Requires: "))
                {
                    // "Requires: Level 65, 86 Str, 121 Int (unmet)"
                    foreach (string part in value.Split(','))
                    {
                        string name = part.Contains("Level") ? "Level" : Regex.Match(part, "Str|Dex|Int").Value;
                        SetRequirement(item.requirements, name, Number(part));
                    }
                }
                else if (line.StartsWith("Sockets: "))
                {
                    item.sockets = value;
                }
            }
            return item;
        }

        private static void SetRequirement(ItemRequirements requirements, string name, int value)
        {
            switch (name)
            {
                case "Level": requirements.level = value; break;
                case "Str": requirements.strength = value; break;
                case "Dex": requirements.dexterity = value; break;
                case "Int": requirements.intelligence = value; break;
            }
        }

        private static int Number(string text)
        {
            Match match = Regex.Match(text, @"\d+");
            return match.Success ? int.Parse(match.Value) : 0;
        }

        private static string WithoutSuffix(string line, string suffix)
        {
            return line.Substring(0, line.Length - suffix.Length).Trim();
        }
    }
}
