/*
 * Checks that StashGrid.CellCentres walks a square stash grid, starting at the given first cell.
 */
using System.Linq;
using PoECompanionClient;
using Xunit;

namespace AffixAppraiser.Tests
{
    public class StashGridTests
    {
        [Fact]
        public void BothGridsWalkEveryCellFromTheFirstCell()
        {
            // The default settings: first cell (51, 200), cells of 70 and 35 pixels
            var cells = StashGrid.CellCentres(51, 200, 12, 70).ToList();
            var cells24 = StashGrid.CellCentres(51, 200, 24, 35).ToList();

            // Here 12 × 12 gives 144 cells. cells[1] is (51, 270), so the second coordinate
            // advances first. The last cell is 11 steps of 70 on, at (821, 970).
            Assert.Equal(144, cells.Count);
            Assert.Equal((51, 200), cells[0]);
            Assert.Equal((51, 270), cells[1]);
            Assert.Equal((51 + 11 * 70, 200 + 11 * 70), cells[^1]);
            Assert.Equal(576, cells24.Count);
            Assert.Equal((51, 200), cells24[0]);
            Assert.Equal((51 + 23 * 35, 200 + 23 * 35), cells24[^1]);
        }
    }
}
