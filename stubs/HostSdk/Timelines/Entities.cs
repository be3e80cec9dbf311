// Stand-in for the host's timeline types: timelines, their types and entities, the members the parts call.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;

    public class TimelineEntity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
    }

    public interface ITimelineEntityFactory
    {
        /// <summary>A new entity for the timeline, of the type registered for its timeline type.</summary>
        T Create<T>(Timeline timeline) where T : TimelineEntity;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : Finkit.ManicTime.Plugins.TimelineEntity
    {
        public string GroupId { get; } = Guid.NewGuid().ToString("N");
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : Finkit.ManicTime.Plugins.TimelineEntity
    {
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Finkit.ManicTime.Plugins.Groups.Group Group { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    /// <summary>An activity that belongs to exactly one group.</summary>
    public class SingleGroupActivity : Finkit.ManicTime.Plugins.Activities.Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder : Finkit.ManicTime.Plugins.TimelineEntity
    {
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Finkit.ManicTime.Plugins.Timelines.Timeline Create(string timelineTypeName, string displayName);
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(object spec, string name, Func<string> getDisplayName)
    {
        public string Name { get; } = name;

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances) => this;

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        private string displayName;

        public TimelineType TimelineType { get; } = timelineType;
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string SourceAddress { get; set; }
        public string SourceTypeName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        /// <summary>The timeline's stored properties; values read from JSON stay JSON until they are read.</summary>
        public ConcurrentDictionary<string, object> Properties { get; } = new();

        public T GetPropertyValueOrDefault<T>(string key) =>
            !Properties.TryGetValue(key, out var value) ? default
            : value is JsonElement json ? json.Deserialize<T>()
            : (T)value;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : Finkit.ManicTime.Plugins.TimelineEntity;
    }
}
