using System.Collections.Generic;

namespace PoECompanionClient
{
    public static class StashGrid
    {
        // The centres of a gridSize x gridSize stash, column by column, from the first cell's centre (x, y)
        public static IEnumerable<(int X, int Y)> CellCentres(int x, int y, int gridSize, int cellSize)
        {
            for (int column = 0; column < gridSize; column++)
            {
                for (int row = 0; row < gridSize; row++)
                    yield return (x + column * cellSize, y + row * cellSize);
            }
        }
    }
}
