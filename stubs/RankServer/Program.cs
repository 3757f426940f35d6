// Stand-in for the ranking server behind AppSettings.ApiUrl, which can't be had here.
// It listens on 127.0.0.1 only and ranks the posted items with plain arithmetic:
// each explicit modifier's rank is the sum of the numbers in it.
// Run: dotnet run --project stubs/RankServer -- <port> <token>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RankServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 3000;
            string token = args.Length > 1 ? args[1] : string.Empty;
            Start(port, token);
            Console.WriteLine($"Stand-in ranking server on http://127.0.0.1:{port}/rank");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string token)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                    Answer(await listener.GetContextAsync(), token);
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, string token)
        {
            int status = 200;
            object answer;
            try
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/rank")
                {
                    status = 404;
                    answer = new { error = "Not found" };
                }
                else if (context.Request.Headers["Authorization"] != "Bearer " + token)
                {
                    status = 401;
                    answer = new { error = "Invalid token" };
                }
                else
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                    using (JsonDocument items = JsonDocument.Parse(reader.ReadToEnd()))
                    {
                        answer = new { itemAnalysisList = items.RootElement.EnumerateArray().Select(Rank).ToList() };
                    }
                }
            }
            catch (Exception ex)
            {
                status = 400;
                answer = new { error = ex.Message };
            }

            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }

        private static object Rank(JsonElement item)
        {
            var modifiers = item.GetProperty("explicit_modifiers").EnumerateArray()
                .Select(m => m.GetString())
                .Select(m => new
                {
                    modifier = m,
                    rank = Regex.Matches(m, @"\d+(\.\d+)?").Sum(n => double.Parse(n.Value, System.Globalization.CultureInfo.InvariantCulture))
                })
                .ToList();
            string name = item.GetProperty("name").GetString();
            return new
            {
                itemName = string.IsNullOrEmpty(name) ? item.GetProperty("base_type").GetString() : name,
                itemClass = item.GetProperty("item_class").GetString(),
                itemLevel = item.GetProperty("item_level").GetInt32(),
                modifiers,
                totalRank = modifiers.Sum(m => m.rank)
            };
        }
    }
}
