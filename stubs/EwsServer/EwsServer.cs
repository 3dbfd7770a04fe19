// Stand-in for the Exchange web service (EWS) server: on https://outlook.office365.com/EWS/Exchange.asmx
// (this machine, see setup.sh) it checks the Basic credentials against its data file and answers
// FindItem with that account's calendar items that overlap the requested CalendarView:
// { "accounts": [ { "email", "password", "items": [ { "id", "subject", "location", "categories": [ … ],
//   "start", "end", "isAllDay" } ] } ] }   (times in ISO 8601; without an offset they are local)
// Usage: EwsServer <data.json> [certificate.pem, default $SSL_CERT_FILE]; the key is beside it, .key.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

public static class EwsServer
{
    private const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void Main(string[] args)
    {
        var server = Start(args[0], args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
        Console.WriteLine("EWS stand-in listening on https://outlook.office365.com/EWS/Exchange.asmx");
        server.WaitForShutdownAsync().Wait();
    }

    public static WebApplication Start(string dataFile, string certificateFile, int port = 443)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = X509Certificate2.CreateFromPemFile(certificateFile, Path.ChangeExtension(certificateFile, ".key"));
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.MapPost("/EWS/Exchange.asmx", async context =>
        {
            var account = Account(JsonNode.Parse(File.ReadAllText(dataFile))!, context.Request.Headers.Authorization.ToString());
            if (account == null)
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return;
            }
            // Only the CalendarView dates are read. ItemShape, Traversal, ParentFolderIds and
            // MaxEntriesReturned are ignored, so every overlapping item comes back, whereas EWS
            // stops at MaxEntriesReturned and then reports IncludesLastItemInRange as false.
            var view = (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, default)).Descendants(XName.Get("CalendarView", Messages)).Single();
            var from = DateTimeOffset.Parse(view.Attribute("StartDate")!.Value);
            var to = DateTimeOffset.Parse(view.Attribute("EndDate")!.Value);
            var items = account["items"]!.AsArray()
                .Where(item => Time(item!["start"]) < to && Time(item!["end"]) > from)
                .Select(item => CalendarItem(item!));
            context.Response.ContentType = "text/xml; charset=utf-8";
            await context.Response.WriteAsync(Envelope(items).ToString(), Encoding.UTF8);
        });
        app.StartAsync().Wait();
        return app;
    }

    /// <summary>The account whose e-mail and password the Basic header carries, or null.</summary>
    private static JsonNode Account(JsonNode data, string authorization)
    {
        if (!authorization.StartsWith("Basic "))
            return null;
        var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization["Basic ".Length..])).Split(':', 2);
        return data["accounts"]!.AsArray().FirstOrDefault(a =>
            (string)a!["email"] == credentials[0] && (string)a["password"] == credentials.ElementAtOrDefault(1));
    }

    private static DateTimeOffset Time(JsonNode time) => DateTimeOffset.Parse((string)time!);

    private static string Utc(JsonNode time) => Time(time).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static XElement CalendarItem(JsonNode item)
    {
        XNamespace t = Types;
        return new XElement(t + "CalendarItem",
            new XElement(t + "ItemId", new XAttribute("Id", (string)item["id"]!), new XAttribute("ChangeKey", "1")),
            new XElement(t + "Subject", (string)item["subject"]),
            item["categories"] is JsonArray categories
                ? new XElement(t + "Categories", categories.Select(c => new XElement(t + "String", (string)c)))
                : null,
            new XElement(t + "Start", Utc(item["start"])),
            new XElement(t + "End", Utc(item["end"])),
            new XElement(t + "IsAllDayEvent", ((bool?)item["isAllDay"] ?? false) ? "true" : "false"),
            new XElement(t + "Location", (string)item["location"] ?? ""));
    }

    private static XDocument Envelope(System.Collections.Generic.IEnumerable<XElement> items)
    {
        XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/", m = Messages, t = Types;
        return new XDocument(new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s),
            new XElement(s + "Body",
                new XElement(m + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", m), new XAttribute(XNamespace.Xmlns + "t", t),
                    new XElement(m + "ResponseMessages",
                        new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                            new XElement(m + "ResponseCode", "NoError"),
                            new XElement(m + "RootFolder", new XAttribute("IncludesLastItemInRange", "true"),
                                new XElement(t + "Items", items))))))));
    }
}
