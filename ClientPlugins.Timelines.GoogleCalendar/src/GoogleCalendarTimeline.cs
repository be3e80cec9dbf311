/*
 * Timeline subclass whose two settings, a group color and a string array of calendars to show,
 * live in the base class's Properties store, keyed by each property's own name.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarTimeline : Timeline
	{
		public int GroupColor
		{
			// The getter reads with the same key the setter writes, so both stay on one entry; an
			// unset value comes from the base lookup.
			get { return GetPropertyValueOrDefault<int>(nameof(GroupColor)); }
			set { Properties[nameof(GroupColor)] = value; }
		}

		public string[] CalendarsToShow
		{
			get { return GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow)); }
			set { Properties[nameof(CalendarsToShow)] = value; }
		}

		/// <summary>
		/// All arguments go unchanged to the base constructor; nothing else is set up here.
		/// </summary>
		public GoogleCalendarTimeline(
			TimelineType timelineType,
			string typeName,
			string genericTypeName,
			Func<Timeline, string> getDefaultDisplayName)
			: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
