// Stand-in for the host's registries: they keep what the parts register, by timeline type name.
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Plugins
{
    public class TimelineRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory, ISourceTypeRegistry
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = [];
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = [];
        public Dictionary<string, Func<TimelineEntity>> EntityFactories { get; } = [];
        public Dictionary<string, SourceType> SourceTypes { get; } = [];
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = [];
        public Dictionary<string, Delegate> AddTimelineViewModelFactories { get; } = [];
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = [];

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline => TimelineFactories[timelineTypeName] = create;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : TimelineEntity => EntityFactories[timelineTypeName] = create;

        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> create) => AddTimelineViewModelFactories[timelineTypeName] = create;

        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;

        /// <summary>Callers name a type by its registered name ("Vendor/Name") or by its short name ("Name").</summary>
        public Timeline Create(string timelineTypeName, string displayName)
        {
            var factory = TimelineFactories.Single(f => f.Key == timelineTypeName || f.Key.Split('/').Last() == timelineTypeName).Value;
            var timeline = factory();
            timeline.DisplayName = displayName;
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : TimelineEntity =>
            EntityFactories.TryGetValue(timeline.TimelineType.Name, out var create) && create() is T entity ? entity : Activator.CreateInstance<T>();
    }
}
