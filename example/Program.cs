// The host's part, in short: builds every [Plugin] class through the host stand-in, then runs
// one job from the command line and prints what comes back.
using System;
using System.Linq;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var host = new ServiceContainer();
foreach (var plugin in host.LoadPlugins(typeof(Plugins.Acrobat.PluginRegistrator).Assembly))
    Console.WriteLine($"loaded {plugin.FullName}");

switch (args.FirstOrDefault())
{
    case "document" when args.Length >= 3:
        var application = new ApplicationInfo
        {
            ProcessName = args[1],
            WindowTitle = args[2],
            ProductMajorPart = args.Length > 3 ? int.Parse(args[3]) : null,
            ProcessId = args.Length > 4 ? int.Parse(args[4]) : null
        };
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
                Console.WriteLine($"{retriever.GetType().Name} failed: {(e is TypeInitializationException { InnerException: { } inner } ? inner : e).Message.Split('\n')[0]}");
            }
        }
        Console.WriteLine("no document found");
        return 0;
    default:
        Console.WriteLine("usage: document <process> \"<window title>\" [product major version] [process id]");
        return 2;
}
