using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PoECompanionClient
{
    // Posts items to the ranking API at AppSettings.ApiUrl and returns its answer, an itemAnalysisList
    public static class RankingApiClient
    {
        private static readonly HttpClient httpClient = new HttpClient();

        public static async Task<string> RankItemsAsync(List<ItemData> items)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, AppSettings.ApiUrl))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AppSettings.ApiToken);
                request.Content = new StringContent(JsonSerializer.Serialize(items), Encoding.UTF8, "application/json");

                using (HttpResponseMessage response = await httpClient.SendAsync(request))
                {
                    string answer = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"Ranking API error {(int)response.StatusCode} {response.ReasonPhrase}: {answer}");
                    return answer;
                }
            }
        }
    }
}
