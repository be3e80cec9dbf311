using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;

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
        private const string ResourceKey = "ManicTime.Plugin.GoogleCalendar.Name";
    }
}
