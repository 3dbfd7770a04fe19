/*
 * Registers with the host everything needed to show Google Calendar events as ManicTime timelines.
 * When the plugin is constructed, it registers a shared GoogleCalendarService rooted at the
 * plugin's content directory, the timeline type and factories for timelines and their
 * SingleGroupActivity entities, and a source type. It then attaches an activity fetcher, a factory
 * for the add-timeline view model, and a day view loader to that source type. All of these are
 * keyed on the same type name string.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Plugin to import Google Calendar events into ManicTime
/// </summary>
[Plugin]
public class GoogleCalendarLoaderPlugin
{
	public const string SourceTypeName = "ManicTime/GoogleCalendar";

	/// <summary>
	/// Same value as SourceTypeName; the registrations below key both the timeline and the source
	/// type on this constant.
	/// </summary>
	public const string TimelineTypeName = "ManicTime/GoogleCalendar";
	
	private const string NamePhrase = "ManicTime.Plugin.GoogleCalendar.Name";

	public GoogleCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
	{
		serviceRegistry.RegisterInstance<GoogleCalendarImporter>();
                
		// One service instance is created here and registered, so it is built only once, with the
		// plugin's content directory.
		var service = new GoogleCalendarService(pluginContext.ContentDir);                 
		serviceRegistry.RegisterInstance<GoogleCalendarService>(service);
                
		// The name lambda calls the translator each time it runs, not once at construction.
		var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
			() => translator.GetTranslation(NamePhrase))
			.WithAllowMultipleInstances();
		timelineTypeRegistry.RegisterTimeline(timelineType);
		// Each new timeline reuses the single timelineType registered above and takes its default
		// display name from that type.
		timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "ManicTime/SingleGroupActivity", (t => t.TimelineType.GetDefaultDisplayName())));
		timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
                
		sourceTypeRegistry.RegisterSourceType(
			new SourceType(TimelineTypeName, () => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.SourceTypeDescription"), false)
				.WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
				.WithIcon32Path("ClientPlugins/Timelines/GoogleCalendar/started.png")
				.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.SourceTypeText")));
				
		sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
		// Passed as a method group, so the service locator is asked for a view model each time the
		// factory is invoked.
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>);
		
		var dayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();
		sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, dayViewLoader);
	}
}
