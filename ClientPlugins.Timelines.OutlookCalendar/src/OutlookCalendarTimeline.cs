using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Timeline whose calendars and category setting live in the inherited Properties bag.
    /// </summary>
    public class OutlookCalendarTimeline : Timeline
    {
        /// <summary>
        /// The short name the wizard creates the timeline and its source by.
        /// </summary>
        public const string OutlookCalendarSourceId = "OutlookCalendar";

        public List<OutlookCalendar> OutlookCalendars
        {
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
            set => Properties[nameof(OutlookCalendars)] = value;
        }

        public bool UseCategories
        {
            get => GetPropertyValueOrDefault<bool>(nameof(UseCategories));
            set => Properties[nameof(UseCategories)] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }

    /// <summary>
    /// A calendar chosen for the timeline; a null id stands for the default calendar folder.
    /// </summary>
    public class OutlookCalendar
    {
        public string Name { get; set; }

        public string OutlookCalendarId { get; set; }

        public int Color { get; set; }
    }

    /// <summary>
    /// A calendar folder in the wizard's list, checked when it is chosen.
    /// </summary>
    public class OutlookCalendarModelItem
    {
        public OutlookCalendarFolder OutlookCalendarFolder { get; set; }

        public bool IsChecked { get; set; }
    }
}
