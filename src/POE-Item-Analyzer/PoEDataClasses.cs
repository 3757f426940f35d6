/*
 * Plain data classes for one item. ItemData holds its text fields, item level and two modifier
 * lists, and nests an ItemProperties with defence values and their augmented flags and an
 * ItemRequirements with level and attribute needs.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PoECompanionClient
{
    public class ItemData
    {
        public string item_class { get; set; }
        public string rarity { get; set; }
        public string name { get; set; }
        public string base_type { get; set; }
        public string sockets { get; set; }
        public int item_level { get; set; }
        /// <summary>
        /// Initialised at construction so these nested objects are not null when input leaves them
        /// out; the same holds for the two lists below.
        /// </summary>
        public ItemProperties properties { get; set; } = new ItemProperties();
        public ItemRequirements requirements { get; set; } = new ItemRequirements();
        /// <summary>
        /// Typed as object, so implicit entries can be of any shape, unlike the string-only
        /// explicit list.
        /// </summary>
        public List<object> implicit_modifiers { get; set; } = new List<object>();
        public List<string> explicit_modifiers { get; set; } = new List<string>();
    }

    public class ItemProperties
    {
        public int armour { get; set; }
        public int evasion_rating { get; set; }
        public int energy_shield { get; set; }
        public bool armour_augmented { get; set; }
        public bool evasion_augmented { get; set; }
        public bool energy_shield_augmented { get; set; }
    }

    public class ItemRequirements
    {
        public int level { get; set; }
        public int strength { get; set; }
        public int dexterity { get; set; }
        public int intelligence { get; set; }
    }

    public class RuneModifier
    {
        public string modifier { get; set; }
        
        /// <summary>
        /// Stays "rune" unless input sets another value.
        /// </summary>
        public string type { get; set; } = "rune";
    }
}
