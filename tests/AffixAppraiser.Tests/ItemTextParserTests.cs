using PoECompanionClient;
using Xunit;

namespace AffixAppraiser.Tests
{
    public class ItemTextParserTests
    {
        public const string RareArmour =
            "Item Class: Body Armours\r\n" +
            "Rarity: Rare\r\n" +
            "Carrion Shell\r\n" +
            "Vile Robe\r\n" +
            "--------\r\n" +
            "Quality: +20% (augmented)\r\n" +
            "Energy Shield: 245 (augmented)\r\n" +
            "Evasion Rating: 120\r\n" +
            "--------\r\n" +
            "Requirements:\r\n" +
            "Level: 65\r\n" +
            "Dex: 40 (unmet)\r\n" +
            "Int: 121\r\n" +
            "--------\r\n" +
            "Sockets: S S \r\n" +
            "--------\r\n" +
            "Item Level: 79\r\n" +
            "--------\r\n" +
            "+12% to Cold Resistance (rune)\r\n" +
            "--------\r\n" +
            "15% increased Spirit (implicit)\r\n" +
            "--------\r\n" +
            "+92 to maximum Energy Shield\r\n" +
            "+35% to Fire Resistance\r\n";

        [Fact]
        public void ParsesRareArmour()
        {
            ItemData item = ItemTextParser.Parse(RareArmour);

            Assert.Equal("Body Armours", item.item_class);
            Assert.Equal("Rare", item.rarity);
            Assert.Equal("Carrion Shell", item.name);
            Assert.Equal("Vile Robe", item.base_type);
            Assert.Equal(245, item.properties.energy_shield);
            Assert.True(item.properties.energy_shield_augmented);
            Assert.Equal(120, item.properties.evasion_rating);
            Assert.False(item.properties.evasion_augmented);
            Assert.Equal(0, item.properties.armour);
            Assert.Equal(new[] { 65, 0, 40, 121 }, new[] { item.requirements.level, item.requirements.strength, item.requirements.dexterity, item.requirements.intelligence });
            Assert.Equal("S S", item.sockets);
            Assert.Equal(79, item.item_level);
            Assert.Equal(2, item.implicit_modifiers.Count);
            Assert.Equal("+12% to Cold Resistance", Assert.IsType<RuneModifier>(item.implicit_modifiers[0]).modifier);
            Assert.Equal("15% increased Spirit", item.implicit_modifiers[1]);
            Assert.Equal(new[] { "+92 to maximum Energy Shield", "+35% to Fire Resistance" }, item.explicit_modifiers);
        }

        [Fact]
        public void ParsesOneLineNameAndRequiresLine()
        {
            ItemData item = ItemTextParser.Parse(
                "Item Class: Helmets\nRarity: Magic\nSturdy Iron Cap of the Fox\n--------\n" +
                "Armour: 80\n--------\nRequires: Level 33, 28 (augmented) Str, 15 Dex (unmet)\n--------\nItem Level: 40\n");

            Assert.Equal("Sturdy Iron Cap of the Fox", item.name);
            Assert.Equal(item.name, item.base_type);
            Assert.Equal(new[] { 33, 28, 15, 0 }, new[] { item.requirements.level, item.requirements.strength, item.requirements.dexterity, item.requirements.intelligence });
            Assert.Empty(item.explicit_modifiers);
        }

        [Fact]
        public void TextThatIsNoItemGivesNull()
        {
            Assert.Null(ItemTextParser.Parse("Just some chat text\n--------\nLevel: 3"));
            Assert.Null(ItemTextParser.Parse(null));
        }
    }
}
