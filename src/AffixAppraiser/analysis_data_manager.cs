/*
 * Keeps item analysis results as one JSON file per local calendar day in a resources folder, named
 * day-month-year so that the file name doubles as its date. SaveAnalysisData merges each incoming
 * itemAnalysisList into today's file by itemName. GetAvailableFiles lists the dated files newest
 * first, relying on TryParseDateFromFilename. LoadAnalysisData hands back one file's raw text.
 * Paths are built through GetFullPath, and the constructor creates the folder so later reads and
 * writes find it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;

namespace PoECompanionClient
{
    public class AnalysisDataManager
    {
        private readonly string resourcesFolder;

        public AnalysisDataManager(string resourcesFolder)
        {
            this.resourcesFolder = resourcesFolder;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(resourcesFolder);
        }

        public string GetCurrentDateFilename()
        {
            // Uses local time, with zero-padded day and month and a four-digit year; this is
            // exactly the pattern that GetAvailableFiles filters on and TryParseDateFromFilename
            // splits.
            return $"{DateTime.Now:dd-MM-yyyy}.json";
        }

        public string GetFullPath(string filename)
        {
            return Path.Combine(resourcesFolder, filename);
        }

        public void SaveAnalysisData(string jsonData)
        {
            if (string.IsNullOrWhiteSpace(jsonData))
                return;

            string filename = GetCurrentDateFilename();
            string filepath = GetFullPath(filename);

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(jsonData))
                {
                    JsonElement root = doc.RootElement;
                    // Input that fails to parse throws into the catch below. A missing, non-array
                    // or empty list returns early, so today's file is left untouched.
                    if (!root.TryGetProperty("itemAnalysisList", out JsonElement itemList) ||
                        itemList.ValueKind != JsonValueKind.Array || itemList.GetArrayLength() == 0)
                    {
                        // No item analysis data to save
                        return;
                    }

                    // Parse new items and store them keyed by itemName
                    var newItemsByName = new Dictionary<string, string>();
                    foreach (JsonElement item in itemList.EnumerateArray())
                    {
                        // Entries without a string itemName are dropped. Each kept entry is copied
                        // out as its own JSON string so it no longer depends on its JsonDocument,
                        // since the existing file's document is disposed before writing. When a
                        // name repeats in the input, the last entry wins.
                        if (item.TryGetProperty("itemName", out JsonElement nameElement) &&
                            nameElement.ValueKind == JsonValueKind.String)
                        {
                            string itemName = nameElement.GetString();
                            using (var itemStream = new MemoryStream())
                            using (var itemWriter = new Utf8JsonWriter(itemStream))
                            {
                                item.WriteTo(itemWriter);
                                itemWriter.Flush();
                                newItemsByName[itemName] = System.Text.Encoding.UTF8.GetString(itemStream.ToArray());
                            }
                        }
                    }

                    // Load existing items if file exists
                    if (File.Exists(filepath))
                    {
                        // A corrupt existing file throws here, and nothing is written.
                        string existingJson = File.ReadAllText(filepath);
                        using (JsonDocument existingDoc = JsonDocument.Parse(existingJson))
                        {
                            JsonElement existingRoot = existingDoc.RootElement;
                            if (existingRoot.TryGetProperty("itemAnalysisList", out JsonElement existingList) &&
                                existingList.ValueKind == JsonValueKind.Array)
                            {
                                foreach (JsonElement existingItem in existingList.EnumerateArray())
                                {
                                    if (existingItem.TryGetProperty("itemName", out JsonElement nameElement) &&
                                        nameElement.ValueKind == JsonValueKind.String)
                                    {
                                        string itemName = nameElement.GetString();
                                        // Incoming entries win, so an old entry is kept only when
                                        // no new entry has its name, and among old duplicates the
                                        // first one read is kept. For example, new [A', B] over
                                        // old [A, C] yields A', B and C.
                                        if (!newItemsByName.ContainsKey(itemName))
                                        {
                                            // Keep existing item if name doesn't match any new item
                                            using (var itemStream = new MemoryStream())
                                            using (var itemWriter = new Utf8JsonWriter(itemStream))
                                            {
                                                existingItem.WriteTo(itemWriter);
                                                itemWriter.Flush();
                                                newItemsByName[itemName] = System.Text.Encoding.UTF8.GetString(itemStream.ToArray());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Write accumulated items back to file
                    using (var stream = new MemoryStream())
                    using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                    {
                        // The file is rebuilt as an object holding only itemAnalysisList, so other
                        // root properties and old entries without an itemName are not carried
                        // over; WriteAllBytes replaces the whole file.
                        writer.WriteStartObject();
                        writer.WritePropertyName("itemAnalysisList");
                        writer.WriteStartArray();

                        foreach (var itemJson in newItemsByName.Values)
                        {
                            using (var itemDoc = JsonDocument.Parse(itemJson))
                            {
                                itemDoc.RootElement.WriteTo(writer);
                            }
                        }

                        writer.WriteEndArray();
                        writer.WriteEndObject();
                        writer.Flush();

                        File.WriteAllBytes(filepath, stream.ToArray());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public List<string> GetAvailableFiles()
        {
            try
            {
                // Only names of the form two digits, dash, two digits, dash, four digits count,
                // and other JSON files in the folder are ignored.
                var files = Directory.GetFiles(resourcesFolder, "*.json")
                    .Where(f => System.Text.RegularExpressions.Regex.IsMatch(
                        Path.GetFileNameWithoutExtension(f), @"^\d{2}-\d{2}-\d{4}$"))
                    .Select(Path.GetFileName)
                    .ToList();

                // Orders the newest date first. A name that fits the pattern but is not a real
                // date, such as month 13, fails to parse and is ordered by a descending string
                // comparison instead.
                files.Sort((a, b) =>
                {
                    if (TryParseDateFromFilename(a, out DateTime dateA) &&
                        TryParseDateFromFilename(b, out DateTime dateB))
                    {
                        return dateB.CompareTo(dateA);
                    }
                    return string.Compare(b, a);
                });

                return files;
            }
            catch (Exception)
            {
                // A folder that cannot be read gives an empty list rather than an exception.
                return new List<string>();
            }
        }

        /// <summary>
        /// Splits the name on dashes and reads day, month and year in that order. The DateTime
        /// constructor throws for impossible combinations, and the catch turns that into false with
        /// date left at MinValue.
        /// </summary>
        private bool TryParseDateFromFilename(string filename, out DateTime date)
        {
            date = DateTime.MinValue;
            try
            {
                string nameWithoutExtension = Path.GetFileNameWithoutExtension(filename);
                string[] parts = nameWithoutExtension.Split('-');
                if (parts.Length == 3 &&
                    int.TryParse(parts[0], out int day) &&
                    int.TryParse(parts[1], out int month) &&
                    int.TryParse(parts[2], out int year))
                {
                    date = new DateTime(year, month, day);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the file text unchanged once it parses as JSON. A missing file, a read error or
        /// invalid JSON all give null, so callers must handle null.
        /// </summary>
        public string LoadAnalysisData(string filename)
        {
            string filepath = GetFullPath(filename);
            try
            {
                if (File.Exists(filepath))
                {
                    string jsonContent = File.ReadAllText(filepath);
                    // Validate JSON and return raw string
                    using (JsonDocument doc = JsonDocument.Parse(jsonContent))
                    {
                        return jsonContent;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
