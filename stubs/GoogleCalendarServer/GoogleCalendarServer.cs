// Stand-in for the Google Calendar server: answers the calendar list, the colours and each
// calendar's events that overlap timeMin..timeMax, from a data file:
// { "colors": { "<id>": { "background": "#rrggbb", "foreground": "#rrggbb" } },
//   "calendars": [ { "id", "summary", "colorId", "backgroundColor", "events": [ { "id", "summary",
//     "location", "description", "start": { "dateTime" | "date" }, "end": { … } } ] } ] }
// Usage: GoogleCalendarServer <data.json> [prefix, default http://127.0.0.1:8089/]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

public static class GoogleCalendarServer
{
    public static void Main(string[] args)
    {
        var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8089/";
        Start(args[0], prefix);
        Console.WriteLine($"Google Calendar stand-in listening on {prefix}calendar/v3/");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    public static HttpListener Start(string dataFile, string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new System.Threading.Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                Answer(context, JsonNode.Parse(File.ReadAllText(dataFile)));
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Answer(HttpListenerContext context, JsonNode data)
    {
        var path = context.Request.Url!.AbsolutePath;
        var calendars = data["calendars"]!.AsArray();
        JsonNode reply;
        var status = 200;
        // Any Bearer token is accepted because only the header's scheme is checked, unlike
        // Google's server, which validates the token.
        if (context.Request.Headers["Authorization"]?.StartsWith("Bearer ") != true)
            (status, reply) = (401, new JsonObject { ["error"] = "not signed in" });
        else if (path.EndsWith("/users/me/calendarList"))
            reply = new JsonObject
            {
                ["items"] = new JsonArray(calendars.Select(c =>
                {
                    var entry = c!.DeepClone().AsObject();
                    entry.Remove("events");
                    return (JsonNode)entry;
                }).ToArray())
            };
        else if (path.EndsWith("/colors"))
            reply = new JsonObject { ["calendar"] = data["colors"]!.DeepClone() };
        else if (path.Split('/') is [.., "calendars", var id, "events"]
                 && calendars.FirstOrDefault(c => (string)c!["id"] == Uri.UnescapeDataString(id)) is { } calendar)
        {
            var from = DateTimeOffset.Parse(context.Request.QueryString["timeMin"]!);
            var to = DateTimeOffset.Parse(context.Request.QueryString["timeMax"]!);
            // pageToken, singleEvents and maxResults are ignored and no nextPageToken is sent, so
            // every overlapping event arrives in one reply, whereas Google pages the events it
            // returns.
            reply = new JsonObject
            {
                ["items"] = new JsonArray(calendar["events"]!.AsArray()
                    .Where(e => Time(e!["start"]!) < to && Time(e!["end"]!) > from)
                    .Select(e => e!.DeepClone()).ToArray())
            };
        }
        else
            (status, reply) = (404, new JsonObject { ["error"] = "not found" });

        var body = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    /// <summary>An event's start or end; an all-day date starts at local midnight.</summary>
    private static DateTimeOffset Time(JsonNode time) =>
        DateTimeOffset.Parse((string)time["dateTime"] ?? (string)time["date"]!);
}
