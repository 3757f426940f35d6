using PoECompanionClient;
using Xunit;

namespace AffixAppraiser.Tests
{
    public class HotkeyTests
    {
        [Fact]
        public void ReadsModifiersAndKey()
        {
            Assert.True(Hotkey.TryParse("Shift+E", out uint modifiers, out uint key));
            Assert.Equal((4u, (uint)'E'), (modifiers, key));
            Assert.True(Hotkey.TryParse("Ctrl+Alt+F5", out modifiers, out key));
            Assert.Equal((3u, 0x74u), (modifiers, key));
            Assert.True(Hotkey.TryParse("win+7", out modifiers, out key));
            Assert.Equal((8u, (uint)'7'), (modifiers, key));
        }

        [Fact]
        public void StringThatDoesNotParseGivesNoHotkey()
        {
            foreach (string text in new[] { null, "", "Shift+", "Shift+Tab", "Hyper+E", "F13" })
                Assert.False(Hotkey.TryParse(text, out _, out _));
        }
    }
}
