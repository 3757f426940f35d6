/*
 * Runs the ranking client end to end against a ranking server started locally on a free loopback
 * port. xUnit builds a new instance for each test, so every test gets its own server from the
 * constructor, and Dispose closes it. AppSettings is static, so each test sets ApiToken itself
 * before calling RankItemsAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using PoECompanionClient;
using Xunit;

namespace AffixAppraiser.Tests
{
    // Against the stand-in ranking server, started on 127.0.0.1 inside the test
    public class RankingApiClientTests : IDisposable
    {
        private readonly HttpListener server;

        public RankingApiClientTests()
        {
            // Port 0 lets the OS pick a free port. The listener only reads that number and is
            // stopped, so the server can bind the port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            server = RankServer.Program.Start(port, "test-token");
            AppSettings.ApiUrl = $"http://127.0.0.1:{port}/rank";
        }

        public void Dispose()
        {
            server.Close();
        }

        [Fact]
        public async Task AnalyzedItemIsSavedInTodaysFile()
        {
            AppSettings.ApiToken = "test-token";
            ItemData item = ItemTextParser.Parse(ItemTextParserTests.RareArmour);

            string answer = await RankingApiClient.RankItemsAsync(new List<ItemData> { item });
            // A fresh temporary directory keeps earlier runs from mixing into today's file, so the
            // saved item is at index 0.
            var manager = new AnalysisDataManager(Directory.CreateTempSubdirectory().FullName);
            manager.SaveAnalysisData(answer);

            JsonElement saved = JsonDocument.Parse(manager.LoadAnalysisData(manager.GetCurrentDateFilename()))
                .RootElement.GetProperty("itemAnalysisList")[0];
            Assert.Equal("Carrion Shell", saved.GetProperty("itemName").GetString());
            Assert.Equal(79, saved.GetProperty("itemLevel").GetInt32());
            Assert.Equal(127, saved.GetProperty("totalRank").GetDouble());
        }

        [Fact]
        public async Task WrongTokenIsAnError()
        {
            AppSettings.ApiToken = "other-token";

            // The token differs from the one the server was started with, so the request fails.
            // Its message must carry both the status code and the server's reason.
            var error = await Assert.ThrowsAsync<HttpRequestException>(
                () => RankingApiClient.RankItemsAsync(new List<ItemData> { new ItemData() }));
            Assert.Contains("401", error.Message);
            Assert.Contains("Invalid token", error.Message);
        }
    }
}
