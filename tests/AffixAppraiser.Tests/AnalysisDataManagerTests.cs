using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using PoECompanionClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AffixAppraiser.Tests
{
    public class AnalysisDataManagerTests
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        [Fact]
        public void SecondSaveOfTheDayMergesByItemName()
        {
            var manager = new AnalysisDataManager(folder);
            manager.SaveAnalysisData("{\"itemAnalysisList\":[{\"itemName\":\"A\",\"rank\":1},{\"itemName\":\"B\",\"rank\":2}]}");
            manager.SaveAnalysisData("{\"itemAnalysisList\":[{\"itemName\":\"B\",\"rank\":3},{\"itemName\":\"C\",\"rank\":4}]}");

            string json = manager.LoadAnalysisData(manager.GetCurrentDateFilename());
            var ranks = JsonDocument.Parse(json).RootElement.GetProperty("itemAnalysisList").EnumerateArray()
                .ToDictionary(i => i.GetProperty("itemName").GetString(), i => i.GetProperty("rank").GetInt32());
            Assert.Equal(3, ranks.Count);
            Assert.Equal(1, ranks["A"]);
            Assert.Equal(3, ranks["B"]);
            Assert.Equal(4, ranks["C"]);
        }

        [Fact]
        public void InputWithoutItemsWritesNothing()
        {
            var manager = new AnalysisDataManager(folder);
            manager.SaveAnalysisData("");
            manager.SaveAnalysisData("{\"error\":\"Invalid token\"}");
            manager.SaveAnalysisData("{\"itemAnalysisList\":[]}");

            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void SavedDaysListNewestFirstWithoutOtherFiles()
        {
            foreach (string name in new[] { "02-01-2026.json", "settings.json", "15-12-2025.json", "10-03-2026.json" })
                File.WriteAllText(Path.Combine(folder, name), "{}");
            var manager = new AnalysisDataManager(folder);

            Assert.Equal(new[] { "10-03-2026.json", "02-01-2026.json", "15-12-2025.json" }, manager.GetAvailableFiles());
            Assert.Null(manager.LoadAnalysisData("01-01-2020.json"));
        }
    }
}
