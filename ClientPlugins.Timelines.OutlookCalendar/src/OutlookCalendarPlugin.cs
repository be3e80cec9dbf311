using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// All registration happens in the constructor; the host supplies the arguments.
    /// </summary>
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// Every registration below is keyed by TimelineTypeName. SourceTypeName is only handed to
        /// the timeline, so the two strings can differ without breaking the lookups.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
        /// <summary>
        /// This is a translation key; the translator turns it into the shown name.
        /// </summary>
        private const string OutlookCalendarName = "OutlookCalendar_CommonTimelineName";

        public OutlookCalendarPlugin(ITranslator translator,
                                     ITimelineTypeRegistry timelineTypeRegistry,
                                     ISourceTypeRegistry sourceTypeRegistry,
                                     PluginContext pluginContext,
                                     OutlookCalendarDayViewLoader loader,
                                     Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
                                     OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Multiple instances let the user add more than one Outlook calendar timeline.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(OutlookCalendarName))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // A new timeline is named from its type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName, () =>
                new OutlookCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, tl => tl.TimelineType.GetDefaultDisplayName()));
            // Entities of this timeline are created as single-group activities.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterSourceType(new SourceType(TimelineTypeName, () => translator.GetTranslation(OutlookCalendarName), 5)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
        }
    }
}
