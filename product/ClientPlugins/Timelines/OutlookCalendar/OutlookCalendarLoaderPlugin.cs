/*
 * Registers the Outlook calendar timeline with the host when the plugin is constructed, including
 * the timeline type and factory, an entity factory, an activity fetcher, a day-view loader, the
 * add-timeline wizard view model, and a source type with help topic, icon and description. Every
 * registration uses the same type name as its key, which ties these pieces together. Names and
 * descriptions are passed as lambdas, so translations are looked up when they are shown.
 */
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Shared.ObjectBuilding;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarLoaderPlugin
{
    private const string TranslationResourceName = "ManicTime.Plugin.OutlookCalendar.Name";
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    private readonly ITranslator _translator;

    public OutlookCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder,
        PluginContext pluginContext)
    {
        // This is declared before the factory so the lambda can capture it. The factory runs only
        // later, after the assignment below, so created timelines receive the real type rather
        // than null.
        TimelineType timelineType = null;

        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType,
            TimelineTypeName, TimelineTypeName,
            t => t.TimelineType.GetDefaultDisplayName()));

        var dayViewLoader = objectBuilder.Build<OutlookCalendarDayViewLoader>();

        // The display-name lambda reads the _translator field when it is called. The type is
        // marked as not allowing multiple instances.
        timelineType =
            new TimelineType(pluginContext.Spec, TimelineTypeName, () => _translator.GetTranslation(TranslationResourceName))
                .WithAllowMultipleInstances(false);

        // The lambdas above that read this field only do so when invoked, so assigning it after
        // creating them still works.
        _translator = translator;

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each entity on this timeline is created as a SingleGroupActivity.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName,
            objectBuilder.Build<OutlookCalendarActivityFetcher>());
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, dayViewLoader);

        // The factory is a method group, so a view model is resolved from the service locator each
        // time one is requested.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, serviceLocator.GetInstance<AddOutlookCalendarSourceTimelineViewModel>);

        sourceTypeRegistry.RegisterSourceType(new SourceType(
                TimelineTypeName,
                () => _translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Name"),
                timelineType).
            WithHelpTopic(WebTopics.HelpAddOutlookTimeline).
            WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.OutlookCalendar;component/Images/calendar.png").
            WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Description")));

    }
}
