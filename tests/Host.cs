/*
 * Builds a container with every plug-in loaded through the Acrobat assembly, and looks up one
 * registered document retriever by type.
 */
using System.Linq;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

/// <summary>Loads the plug-ins as the example does.</summary>
public static class Host
{
    public static ServiceContainer Load()
    {
        var host = new ServiceContainer();
        host.LoadPlugins(typeof(Plugins.Acrobat.PluginRegistrator).Assembly);
        return host;
    }

    /// <summary>
    /// Single throws unless exactly one retriever of type T is registered.
    /// </summary>
    public static T Retriever<T>(this ServiceContainer host) =>
        host.GetAllInstances<IDocumentRetreiver>().OfType<T>().Single();
}
