// Replacement of the site's web API, which cannot be had here: the endpoints the app's core calls,
// with the paths and field names of the core's default configuration, over the files in data/.
// The transaction endpoint stands in for the store's purchase validation: it answers unpaid unless
// a test's own call (SiteServer.MarkPaid) marked the purchase paid. Sign-in is a stand-in: the
// user whose session cookie matches data/users.json is the signed-in user.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTo.Server
{
    public static class SiteServer
    {
        static string DataFolder => Path.Combine(AppContext.BaseDirectory, "data");
        static JToken Data(string file) => JToken.Parse(File.ReadAllText(Path.Combine(DataFolder, file)));

        /// <summary>Receipts sent to the transaction API, by transaction id.</summary>
        public static ConcurrentDictionary<string, JObject> Transactions { get; } = new ConcurrentDictionary<string, JObject>();

        /// <summary>Logs posted to the log API.</summary>
        public static ConcurrentQueue<JObject> Logs { get; } = new ConcurrentQueue<JObject>();

        /// <summary>Notification tokens posted to the user API, by user guid.</summary>
        public static ConcurrentDictionary<string, string> NotificationTokens { get; } = new ConcurrentDictionary<string, string>();

        static readonly ConcurrentDictionary<string, bool> _paid = new ConcurrentDictionary<string, bool>();

        /// <summary>Test hook: the store says this purchase was paid.</summary>
        public static void MarkPaid(string transactionId) => _paid[transactionId] = true;

        public static void Main(string[] args) => Build(args).Run();

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var config = (JObject)Data("config.json");
            var sessionCookie = (string)config["cookieNames"]["userSession"];

            app.MapGet("/api/config/dcuber/", () => Json(config));
            app.MapGet("/api/search/", (string q) => Json(Search(q ?? "")));
            app.MapGet("/api/location/pharmacy/", (string z, string l) => Json(Pharmacies(z, l)));
            app.MapPost("/api/transaction/", async (HttpRequest request) => Json(Transaction(await Body(request))));
            app.MapPost("/api/log/", async (HttpRequest request) =>
            {
                var log = await Body(request);
                var ok = !string.IsNullOrEmpty((string)log["data"]);
                if (ok) Logs.Enqueue(log);
                return Json(new JObject { ["ok"] = ok });
            });
            app.MapGet("/api/user/", (HttpRequest request) => Json(User(request.Cookies[sessionCookie])));
            app.MapPost("/api/user/", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var guid = (string)body["userguid"];
                var token = (string)body["notificationToken"];
                if (!string.IsNullOrEmpty(guid) && !string.IsNullOrEmpty(token)) NotificationTokens[guid] = token;
                return Json(User(request.Cookies[sessionCookie]));
            });
            return app;
        }

        static IResult Json(JToken json) => Results.Content(json.ToString(Formatting.None), "application/json");

        static async Task<JObject> Body(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync();
            try { return JObject.Parse(text); } catch (JsonException) { return new JObject(); }
        }

        /// <summary>The entries whose title has the term, under their section's heading.</summary>
        static JObject Search(string term)
        {
            var matches = Data("search.json").Where(e => ((string)e["title"]).IndexOf(term.Trim(), StringComparison.OrdinalIgnoreCase) >= 0 && term.Trim().Length > 0).ToList();
            var sections = matches.GroupBy(e => (string)e["section"]).Select(g => new JObject
            {
                ["heading"] = g.Key,
                ["items"] = new JArray(g.Select(e => new JObject
                {
                    ["title"] = e["title"], ["subtitle"] = e["subtitle"], ["url"] = e["url"],
                    ["auxiliary"] = e["auxiliary"], ["sectionId"] = e["sectionId"]
                }))
            });
            return new JObject { ["query"] = term, ["resultCount"] = matches.Count, ["results"] = new JArray(sections) };
        }

        /// <summary>The pharmacies within the radius of the zip's place or of the point, nearest first.</summary>
        static JObject Pharmacies(string zip, string point)
        {
            var data = Data("pharmacies.json");
            var radius = (double)data["radius"];
            double latitude, longitude;
            if (!string.IsNullOrEmpty(zip) && int.TryParse(zip, out var number) && data["zips"][number.ToString("00000")] is JObject place)
            {
                latitude = (double)place["latitude"];
                longitude = (double)place["longitude"];
            }
            else if (!string.IsNullOrEmpty(point) && point.Split(',') is var parts && parts.Length == 2
                     && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                     && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
            {
            }
            else
            {
                return new JObject { ["pharmacies"] = new JArray() };
            }

            var found = data["pharmacies"].Select(p =>
            {
                var pharmacy = (JObject)p.DeepClone();
                pharmacy["distance"] = Math.Round(Kilometres(latitude, longitude, (double)p["latitude"], (double)p["longitude"]), 2);
                return pharmacy;
            }).Where(p => (double)p["distance"] <= radius).OrderBy(p => (double)p["distance"]);
            return new JObject
            {
                ["pharmacies"] = new JArray(found),
                ["location"] = new JObject { ["latitude"] = latitude, ["longitude"] = longitude, ["radius"] = radius }
            };
        }

        static double Kilometres(double lat1, double lon1, double lat2, double lon2)
        {
            double Radians(double degrees) => degrees * Math.PI / 180;
            var a = Math.Pow(Math.Sin(Radians(lat2 - lat1) / 2), 2)
                    + Math.Cos(Radians(lat1)) * Math.Cos(Radians(lat2)) * Math.Pow(Math.Sin(Radians(lon2 - lon1) / 2), 2);
            return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>
        /// Receipts are stored and validated (paid or not); a request with only a user guid gets
        /// that guid's stored receipts back.
        /// </summary>
        static JObject Transaction(JObject body)
        {
            if (body["transactions"] is JArray receipts)
            {
                var saved = new JArray();
                var valid = new JArray();
                var invalid = new JArray();
                foreach (var receipt in receipts.OfType<JObject>())
                {
                    var id = (string)receipt["transactionId"];
                    if (string.IsNullOrEmpty(id)) continue;
                    var paid = _paid.ContainsKey(id);
                    receipt["isValid"] = paid;
                    receipt["os"] = body["os"];
                    Transactions[id] = receipt;
                    saved.Add(id);
                    (paid ? valid : invalid).Add(id);
                }
                return new JObject { ["transactionsSaved"] = saved, ["transactionsValid"] = valid, ["transactionsInvalid"] = invalid, ["duplicates"] = new JArray() };
            }

            var guid = (string)body["userguid"];
            var restored = Transactions.Values.Where(r => !string.IsNullOrEmpty(guid) && (string)r["userGuid"] == guid);
            return new JObject { ["user"] = new JObject { ["transactions"] = new JArray(restored) } };
        }

        /// <summary>The user whose session cookie this is, with details and receipts, or no user.</summary>
        static JObject User(string session)
        {
            var user = string.IsNullOrEmpty(session) ? null : Data("users.json").FirstOrDefault(u => (string)u["session"] == session);
            if (user == null) return new JObject { ["user"] = null };
            var id = (int)user["userid"];
            return new JObject
            {
                ["user"] = new JObject
                {
                    ["userid"] = id,
                    ["details"] = user["details"],
                    ["transactions"] = new JArray(Transactions.Values.Where(r => (int?)r["userId"] == id))
                }
            };
        }
    }
}
