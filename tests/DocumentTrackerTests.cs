/*
 * Checks that loading the plug-ins registers every expected plug-in type and document retriever.
 * It also checks that the COM-backed retrievers answer null for other processes and try COM only
 * for their own. Each test builds its own container or retriever, so tests share no state.
 */
using System;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.AutoCAD;
using Plugins.AutoDeskInventor;
using Plugins.MsProject;
using Xunit;

namespace Tests;

public class DocumentTrackerTests
{
    [Fact]
    public void EveryPluginLoadsAndTheDocumentPluginsRegisterTheirRetrievers()
    {
        var host = new Finkit.ManicTime.Shared.Plugins.ServiceContainer();
        // One LoadPlugins call on the Acrobat assembly returns the plug-in types it loaded, and
        // comparing full names checks the document and calendar plug-ins alike.
        var loaded = host.LoadPlugins(typeof(Plugins.Acrobat.PluginRegistrator).Assembly).Select(t => t.FullName).ToArray();

        Assert.Contains("Plugins.Acrobat.PluginRegistrator", loaded);
        Assert.Contains("Plugins.BluebeamRevu.PluginRegistrator", loaded);
        Assert.Contains("Plugins.AutoDeskInventor.PluginRegistrator", loaded);
        Assert.Contains("Plugins.Visio.PluginRegistrator", loaded);
        Assert.Contains("Plugins.AutoCAD.PluginRegistrator", loaded);
        Assert.Contains("ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarLoaderPlugin", loaded);
        Assert.Contains("ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarLoaderPlugin", loaded);
        Assert.Contains("ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarLoaderPlugin", loaded);
        // Retrievers are matched by class name as spelled, so renaming a retriever class fails
        // this check.
        var retrievers = host.GetAllInstances<IDocumentRetreiver>().Select(r => r.GetType().Name).ToArray();
        Assert.Contains("AcrobatRetreiver", retrievers);
        Assert.Contains("BluebeamRevuRetriever", retrievers);
        Assert.Contains("InventorRetriever", retrievers);
        Assert.Contains("MsProjectRetriever", retrievers);
        Assert.Contains("RobotStructuralAnalysisRetriever", retrievers);
    }

    [Theory]
    [InlineData(typeof(InventorRetriever), "INVENTOR")]
    [InlineData(typeof(MsProjectRetriever), "winproj")]
    [InlineData(typeof(RobotStructuralAnalysisRetriever), "Robot")]
    public void ComTrackersAskComOnlyForTheirOwnProcess(Type type, string processName)
    {
        // Built with its parameterless constructor outside any container, so nothing but the
        // retriever itself takes part.
        var retriever = (IDocumentRetreiver)Activator.CreateInstance(type);

        // A foreign process name is turned away with null without throwing, so no COM read is
        // attempted for it.
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "x" }));
        // Past the process check the COM read runs, and COM is not on this machine.
        Assert.ThrowsAny<Exception>(() => retriever.GetDocument(new ApplicationInfo { ProcessName = processName, WindowTitle = "x" }));
    }
}
