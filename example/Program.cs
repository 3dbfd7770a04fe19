// The host's part, in short: builds every [Plugin] class through the host stand-in, then runs
// one job from the command line and prints what comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Extensions;
using Finkit.ManicTime.Shared.Plugins;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var host = new ServiceContainer();
// Every plug-in in the assembly that holds the Acrobat registrator is loaded, and each is listed
// before the job runs.
foreach (var plugin in host.LoadPlugins(typeof(Plugins.Acrobat.PluginRegistrator).Assembly))
    Console.WriteLine($"loaded {plugin.FullName}");

// When no arguments are given, FirstOrDefault returns null, so the default branch prints the usage
// and exits with 2.
switch (args.FirstOrDefault())
{
    case "document" when args.Length >= 3:
        // The optional version and process id go through int.Parse, so text that is not a number
        // throws before any retriever runs.
        var application = new ApplicationInfo
        {
            ProcessName = args[1],
            WindowTitle = args[2],
            ProductMajorPart = args.Length > 3 ? int.Parse(args[3]) : null,
            ProcessId = args.Length > 4 ? int.Parse(args[4]) : null
        };
        // Retrievers are asked in the container's order, and the first non-null document ends the
        // run with 0. A retriever that throws is reported and the next one is asked. Finding no
        // document also exits with 0.
        foreach (var retriever in host.GetAllInstances<IDocumentRetreiver>())
        {
            try
            {
                if (retriever.GetDocument(application) is { } document)
                {
                    Console.WriteLine($"document: {document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType}");
                    return 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"{retriever.GetType().Name} failed: {Short(e)}");
            }
        }
        Console.WriteLine("no document found");
        return 0;
    case "day" when args.Length == 4:
    {
        var (typeName, timeline) = OpenTimeline(args[1], args[2]);
        // The day's window starts at the day's start with this shift applied and ends exactly one
        // day later.
        var shift = (TimeSpan)host.GetInstance<GlobalAppSettings>().GetDayStartShift();
        var from = DateTime.Parse(args[3]).ToLocalDayStamp().AsStartDateTime(shift);
        // BeginLoad reports through a callback. The TaskCompletionSource turns that callback into
        // a value, and .Result blocks until the callback has run; a second callback is ignored by
        // TrySetResult.
        var loaded = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        host.Timelines.DayViewLoaders[typeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, from.AddDays(1),
            (results, error) => loaded.TrySetResult((results.GetValueOrDefault(timeline), error)));
        // When the loader returns no entry for the timeline, result is null and an empty list is
        // printed.
        var (result, loadError) = loaded.Task.Result;
        if (loadError != null)
            Console.WriteLine($"error: {Short(loadError)}");
        Print(result?.Activities ?? Array.Empty<Activity>());
        // Any activities are printed even after an error, but the exit code still shows the
        // failure.
        return loadError == null ? 0 : 1;
    }
    case "search" when args.Length is 5 or 6:
    {
        var (typeName, timeline) = OpenTimeline(args[1], args[2]);
        try
        {
            // ToArray runs the fetch to completion inside the try, so an error thrown during lazy
            // enumeration is caught and reported here.
            Print(host.Timelines.ActivityFetchers[typeName].Enumerate(timeline, DateTime.Parse(args[3]).ToLocalDayStamp(),
                DateTime.Parse(args[4]).ToLocalDayStamp(), args.Length == 6 ? args[5] : "", false).ToArray());
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine($"error: {Short(e)}");
            return 1;
        }
    }
    default:
        Console.WriteLine("usage: document <process> \"<window title>\" [product major version] [process id]");
        Console.WriteLine("       day <timeline type> <timeline.json> <yyyy-MM-dd>");
        Console.WriteLine("       search <timeline type> <timeline.json> <from> <to> [query]");
        return 2;
}

// A timeline from the plug-in's registered factory, its properties read from the JSON file.
(string, Timeline) OpenTimeline(string type, string file)
{
    // The resolved type name is passed as both arguments to Create.
    var typeName = host.Timelines.FindTimelineTypeName(type);
    var timeline = host.Timelines.Create(typeName, typeName);
    // String values are stored as .NET strings; numbers, objects and other kinds are stored as
    // their JsonElement.
    foreach (var (name, value) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
        timeline.Properties[name] = value.ValueKind == JsonValueKind.String ? value.GetString() : value;
    // Google's sign-in answers from the token stored for the timeline's key while it is fresh.
    if (timeline.GetPropertyValueOrDefault<string>("TimelineKey") is { } key)
        new FileDataStore(host.GetInstance<PluginContext>().ContentDir, true).StoreAsync(key,
            new TokenResponse { AccessToken = "example", TokenType = "Bearer", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
    // The token is written before the timeline is returned, and its IssuedUtc of now with 3600
    // seconds keeps it fresh for one hour.
    return (typeName, timeline);
}

void Print(IEnumerable<Activity> activities)
{
    // A null Group prints empty brackets.
    foreach (var a in activities)
        Console.WriteLine($"{a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  {a.DisplayName}  [{a.Group?.DisplayName}]");
}

// Takes the innermost exception's message and keeps only its first line; a one-line message is
// kept whole.
static string Short(Exception e) => e.GetBaseException().Message.Split('\n')[0];
