// Stand-in for the host program's timelines: timelines and their entities, the registries the
// plug-ins fill, and the one host object that keeps what they register.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(string spec, string name, Func<string> getDisplayName)
        {
            Spec = spec;
            Name = name;
            this.getDisplayName = getDisplayName;
        }

        public string Spec { get; }
        public string Name { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow = true)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public Dictionary<string, object> Properties { get; } = new();
        public string DisplayName { get => displayName ?? getDefaultDisplayName(this); set => displayName = value; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceAddress { get; set; }
        public string SourceTypeName { get; set; }
        public long Timestamp { get; set; }

        /// <summary>A stored value as T; values read from JSON are converted.</summary>
        public T GetPropertyValueOrDefault<T>(string name) => Properties.GetValueOrDefault(name) switch
        {
            T value => value,
            JsonElement json => json.Deserialize<T>(),
            _ => default
        };
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string genericTypeName);
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public Timeline Timeline { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; }
        public Group Group { get; set; }
        public string AdditionalData { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public Timeline Timeline { get; set; }
        public int Color { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Folders;

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp = null)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, object options)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Options = options;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public object Options { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<object> create);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

    /// <summary>The host's side of the registries: what the plug-ins registered, by timeline type.</summary>
    public class TimelineHost : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<object>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline =>
            TimelineFactories[timelineTypeName] = create;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) =>
            EntityFactories[timelineTypeName] = () => create();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;

        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<object> create) =>
            AddTimelineViewModelFactories[timelineTypeName] = create;

        /// <summary>The registered type's full name from itself or the part after its slash (the example's argument).</summary>
        public string FindTimelineTypeName(string name) => TimelineFactories.Keys.FirstOrDefault(key =>
            key == name || key.EndsWith("/" + name))
            ?? throw new ArgumentException($"No timeline type {name} is registered.");

        public Timeline Create(string timelineTypeName, string genericTypeName) =>
            TimelineFactories[timelineTypeName]();

        public T Create<T>(Timeline timeline)
        {
            if (typeof(T) == typeof(Group))
                return (T)(object)new Group { Timeline = timeline };
            var entity = EntityFactories[timeline.TypeName]();
            if (entity is Activity activity)
                activity.Timeline = timeline;
            return (T)entity;
        }
    }
}
