/*
 * Registers the Exchange calendar timeline kind with the host when the plugin is constructed. The
 * constructor first adds the Office 365 authentication, credentials and calendar services to the
 * service registry. It then registers the timeline type and a factory that builds each
 * ExchangeCalendarTimeline and adds it to the shared credentials' tracked calendars. Single-group
 * activities are registered as entities, along with the source type, its add-timeline view model,
 * day-view loader and activity fetcher, all keyed by one type name. ExchangeCalendarTimeline keeps
 * its connection data in the timeline's Properties dictionary.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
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
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarLoaderPlugin
    {
        /// <summary>
        /// Read by the display-name callbacks, so translations are looked up whenever those
        /// callbacks run, not once at registration.
        /// </summary>
        private readonly ITranslator _translator;

        /// <summary>
        /// A translation key for the timeline type name, not the displayed name itself.
        /// </summary>
        private const string Name = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarLoaderPlugin(
            IServiceLocator serviceLocator,
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            IObjectBuilder objectBuilder,
            PluginContext pluginContext,
            IServiceRegistry serviceRegistry)
        {
            // Assigned inside the RegisterTimeline call below and captured by the factory lambda,
            // which therefore relies on that assignment having happened first.
            TimelineType timelineType = null;
            _translator = translator;
            var dayViewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();
            serviceRegistry.RegisterInstance<Office365Authentication>();
            serviceRegistry.RegisterInstance<Office365Credentials>();
            // These services are registered before the locator is asked for the credentials below,
            // so that lookup can resolve them.
            serviceRegistry.RegisterInstance<Office365CalendarService>();

            timelineTypeRegistry.RegisterTimeline(timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => _translator.GetTranslation(Name)).WithAllowMultipleInstances());

            // Every timeline the host creates here, stored or new, is tracked by the shared
            // credentials.
            var credentials = serviceLocator.GetInstance<Office365Credentials>();
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () =>
                {
                    var created = new ExchangeCalendarTimeline(
                        timelineType,
                        ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                        ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                        timeline => timeline.TimelineType.GetDefaultDisplayName());
                    credentials.TrackedCalendars.Add(created);
                    return created;
                });
            
            // Entities are SingleGroupActivity, which fits the importer placing every activity in
            // one group.
            timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
            
            // The display name and description are supplied as callbacks and translated when the
            // host asks for them.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => _translator.GetTranslation("ManicTime/ExchangeCalendar/SourceTypeDisplayName"), 7)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path(@"Resources/Exchange.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime/ExchangeCalendar/SourceTypeDescription")));
            // Passed as a method group, so the locator is asked for a view model each time the
            // host invokes this factory.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, serviceLocator.GetInstance<AddExchangeCalendarSourceTimelineViewModel>);

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, dayViewLoader);

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                objectBuilder.Build<ExchangeCalendarActivityFetcher>());
        }
    }

    public class ExchangeCalendarLoaderPluginConstants
    {
        /// <summary>
        /// Both constants hold the same string; every registry entry above is keyed by
        /// TimelineTypeName, while SourceTypeName is passed to each new timeline as its type name.
        /// </summary>
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }

    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>
        /// Each property reads and writes the Properties dictionary. The getter's key comes from
        /// nameof and the setter's key is a literal, so the two must stay identical or written
        /// values won't be read back.
        /// </summary>
        public int Color
        {
            get => GetPropertyValueOrDefault<int>(nameof(Color));
            set => Properties["Color"] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
            set => Properties["AccessToken"] = value;
        }

        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
            set => Properties["SerializedTokenCache"] = value;
        }

        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
            set => Properties["ValidUntilUtc"] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
            set => Properties["SerializedTokenCacheFormat"] = value;
        }
        
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
            set => Properties["ExchangeCalendarId"] = value;
        }

        /// <summary>
        /// True when ExchangeCalendarImporter.GetEvents can read it: an access token, or a
        /// protected password with an e-mail.
        /// </summary>
        public bool IsValid()
        {
            // Checks the access token first, while GetEvents tries the password path first, so a
            // timeline holding both is read through the password.
            return AccessToken != null || (Properties.ContainsKey("PasswordProtected") && Properties.ContainsKey("Email"));
        }

        /// <summary>
        /// Hands everything to Timeline; the plugin's factory supplies the type, names and default
        /// display name callback.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
