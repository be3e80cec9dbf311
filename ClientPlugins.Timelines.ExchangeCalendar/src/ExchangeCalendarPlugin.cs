/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed, wiring up
 * the timeline type, its timeline and activity factories, the day view loader, the source type
 * offered when adding a timeline, the add-timeline view model factory and the activity fetcher.
 * Every registration is keyed by the same timeline type name, so they all refer to one timeline
 * kind.
 */
using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string ExchangeCalendarName = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(ITranslator translator, 
                                         ITimelineTypeRegistry timelineTypeRegistry, 
                                         ISourceTypeRegistry sourceTypeRegistry, 
                                         PluginContext pluginContext,
                                         ExchangeCalendarDayViewLoader loader,
                                         Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
                                         ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so more than one timeline of this type can exist;
            // the display name is fetched from the translator each time it is asked for.
            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(ExchangeCalendarName))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // New timelines take the type's default display name, and each activity entity of this
            // type is created as a SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
                new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, tl => tl.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
            // The source type's name and description are looked up through the translator when
            // needed; it also carries the help topic and the 32-pixel icon path.
            sourceTypeRegistry.RegisterSourceType(new SourceType(
                    ExchangeCalendarLoaderPluginConstants.TimelineTypeName, 
                    () => translator.GetTranslation("OfflineCalendars.Timelines.Exchange.Name"), 
                    4)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("Resources/Icons/BlackIcons/ExchangeCalendar_32.png")
                .WithGetDescription(() => translator.GetTranslation("OfflineCalendars.Timelines.Exchangecalendar.AddTimeline.Description")));

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
            
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
