/*
 * Registers Google Calendar with the host entirely inside the constructor, so creating the plugin
 * is what makes the type available. It registers one timeline type, along with factories for its
 * timelines and entities, and a source type whose display name comes from the same translation.
 * The injected day view loader, add-timeline view model factory and activity fetcher are all keyed
 * by TimelineTypeName.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    ///     Defines the Google Calendar source and timeline types.
    /// </summary>
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// The source and timeline types share this name, so both are identified by the same
        /// string.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";

        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        /// <summary>
        /// Translation key shared by the timeline type and the source type, so both show the same
        /// localized name.
        /// </summary>
        private const string ResourceKey = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(ITranslator translator,
                                    ITimelineTypeRegistry timelineTypeRegistry,
                                    ISourceTypeRegistry sourceTypeRegistry,
                                    PluginContext pluginContext,
                                    GoogleCalendarDayViewLoader loader,
                                    Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
                                    GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(ResourceKey))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each timeline built by this factory reuses the timelineType instance created above,
            // and its display name falls back to that type's default.
            timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName, () =>
                new GoogleCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, tl => tl.TimelineType.GetDefaultDisplayName()));
            // Entities of this timeline are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(ResourceKey), 3)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
            // Keyed by TimelineTypeName rather than SourceTypeName, although the two strings are
            // currently equal.
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        }
    }
}
