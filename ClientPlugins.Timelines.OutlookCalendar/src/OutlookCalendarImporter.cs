/*
 * Reads calendar items from Outlook through late-bound COM calls and turns them into Activity
 * objects, and lists the calendar folders that can be chosen. GetEvents first loads Outlook's
 * categories into an OutlookGroups list. Then, for each requested calendar, it makes that
 * calendar's group the default, walks the filtered items with Find and FindNext, and clips each
 * item to the from–to window. GetAllCalendarFolders walks the folder tree through
 * AddCalendarFoldersRecursively. Every COM call goes through the private CallMethod extension, and
 * the application object is released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
	public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
	{
		// Declared outside the try so the finally block can release the application whenever it
		// was obtained, even if a later call throws.
		object application = null;
		try
		{
			try
			{
				try
				{
					application = MarshalEx.GetActiveObject("Outlook.Application");
				}
				catch (FileNotFoundException ex)
				{
					// Only a FileNotFoundException whose message contains this code is logged and
					// retried once. Any other is rethrown. A COMException from the retry still
					// reaches the outer catch below.
					if (!ex.Message.Contains("80040154"))
					{
						throw;
					}
					ApplicationLog.WriteError(ex);
					application = MarshalEx.GetActiveObject("Outlook.Application");
				}
			}
			catch (COMException ex2)
			{
				ApplicationLog.WriteError(ex2);
				// No running instance could be reached, so a new Outlook instance is created from
				// its ProgID.
				application = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
			}
			object session = application.CallMethod(StringResources.GetString(21542), BindingFlags.GetProperty, Array.Empty<object>());
			List<Activity> list = new List<Activity>();
			OutlookGroups outlookGroups = new OutlookGroups();
			object mapiNamespace = application.CallMethod("GetNamespace", BindingFlags.InvokeMethod, "MAPI");
			try
			{
				// Loading categories is best-effort. A COMException keeps the groups added before
				// the failure, and the import continues.
				System.Collections.IEnumerable categories = (System.Collections.IEnumerable)mapiNamespace.CallMethod("Categories", BindingFlags.GetProperty, Array.Empty<object>());
				foreach (object category in categories)
				{
					Group group = getNewGroup();
					group.DisplayName = category.CallMethod("Name", BindingFlags.GetProperty, Array.Empty<object>()).ToString();
					group.DisplayKey = group.DisplayName;
					// An index outside 0..25 makes MapOutlookColorToColor throw
					// ArgumentOutOfRangeException. Only COMException is caught here, so that
					// exception leaves GetEvents.
					group.Color = OutlookGroups.MapOutlookColorToColor((int)category.CallMethod("Color", BindingFlags.GetProperty, Array.Empty<object>()));
					// DisplayName, DisplayKey and SourceId all hold the category name, because
					// GetGroup later matches items to groups by DisplayName.
					group.SourceId = group.DisplayName;
					outlookGroups.Add(group);
				}
				Marshal.ReleaseComObject(categories);
			}
			catch (COMException)
			{
			}
			// The filter keeps items that overlap the window, with dates formatted in the
			// culture's short "g" pattern. Example: with from 09:00 and to 17:00, an item from
			// 08:00 to 09:30 matches, but one from 17:00 to 18:00 does not, since its start is not
			// before to.
			string filter = "[Start] < \"" + to.ToString("g") + "\" And [EndTime] > \"" + from.ToString("g") + "\"";
			foreach (OutlookCalendar outlookCalendar in outlookCalendars)
			{
				object folder;
				// A calendar with a null id reads the namespace's default folder.
				if (outlookCalendar.OutlookCalendarId == null)
				{
					folder = mapiNamespace.CallMethod("GetDefaultFolder", BindingFlags.InvokeMethod, 9);
				}
				else
				{
					folder = session.CallMethod("Folders", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
				}
				object items = folder.CallMethod("Items", BindingFlags.InvokeMethod, null);
				Group calendarGroup = getNewGroup();
				calendarGroup.Color = outlookCalendar.Color;
				calendarGroup.DisplayName = outlookCalendar.Name;
				calendarGroup.DisplayKey = calendarGroup.DisplayName;
				calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
				// Replaces the previous calendar's default group, so items without a matching
				// category fall back to the current calendar's group.
				outlookGroups.SetDefaultGroup(calendarGroup);
				// Items are sorted by Start before IncludeRecurrences is set, so that recurring
				// items are expanded into their occurrences when Find runs.
				items.CallMethod("Sort", BindingFlags.InvokeMethod, "[Start]", false);
				items.CallMethod("IncludeRecurrences", BindingFlags.SetProperty, true);
				object foundItems = items.CallMethod("Find", BindingFlags.InvokeMethod, filter);
				object appointment = foundItems.CallMethod(StringResources.GetString(22353), BindingFlags.InvokeMethod, null);
				// Created again for each calendar and keyed by lower-cased organizer, so names
				// that differ only in case share a group within one calendar.
				Dictionary<string, Group> groupsByName = new Dictionary<string, Group>();
				while (appointment != null)
				{
					DateTime start = (DateTime)appointment.CallMethod("Start", BindingFlags.GetProperty, null);
					DateTime end = (DateTime)appointment.CallMethod("EndTime", BindingFlags.GetProperty, null);
					bool allDayEvent = (bool)appointment.CallMethod("AllDayEvent", BindingFlags.GetProperty, null);
					// A timed item is kept when it overlaps the window and has positive length. An
					// all-day item is kept when its unshifted start is on or before the start date
					// of from under dayStartShift.
					bool inRange = !allDayEvent && start <= to && end >= from && start < end;
					if (inRange || (allDayEvent && start.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
					{
						string organizer = appointment.CallMethod("Organizer", BindingFlags.GetProperty, null).ToString();
						string subject = appointment.CallMethod(StringResources.GetString(22290), BindingFlags.GetProperty, null).ToString();
						string body = appointment.CallMethod("Body", BindingFlags.GetProperty, null).ToString();
						string sourceId = appointment.CallMethod(StringResources.GetString(22298), BindingFlags.GetProperty, null).ToString();
						string requiredAttendees = appointment.CallMethod("RequiredAttendees", BindingFlags.GetProperty, null).ToString();
						Activity activity = getNewActivity();
						activity.SourceId = sourceId;
						// Example: organizer "A" with body "B" gives "A (B)". With an empty body
						// it gives just "A".
						activity.DisplayName = organizer + ((!string.IsNullOrEmpty(body)) ? (" (" + body + ")") : "");
						string categories = appointment.CallMethod("Categories", BindingFlags.GetProperty, null).ToString();
						if (useCategories)
						{
							// Only the first listed category picks the group. When there is no
							// match, the calendar's default group is used.
							activity.Group = outlookGroups.GetGroup(categories);
						}
						else
						{
							string categoryName = organizer;
							if (!groupsByName.ContainsKey(categoryName.ToLower()))
							{
								Group group = getNewGroup();
								group.DisplayName = categoryName;
								group.DisplayKey = group.DisplayName;
								// The group's color comes from the organizer name through
								// RandomColorGenerator.
								group.Color = RandomColorGenerator.GetRandomColor(categoryName);
								group.SourceId = categoryName;
								groupsByName.Add(categoryName.ToLower(), group);
							}
							activity.Group = groupsByName[categoryName.ToLower()];
						}
						string description;
						// Subject "X" with attendees "Y" gives "Subject: X", a newline, then "Y".
						// Attendees alone give "Y", and neither gives an empty string.
						if (!string.IsNullOrEmpty(subject) || !string.IsNullOrEmpty(requiredAttendees))
						{
							if (!string.IsNullOrEmpty(subject) && !string.IsNullOrEmpty(requiredAttendees))
							{
								description = "Subject: " + subject + Environment.NewLine + requiredAttendees;
							}
							else if (!string.IsNullOrEmpty(subject))
							{
								description = "Subject: " + subject;
							}
							else
							{
								description = requiredAttendees;
							}
						}
						else
						{
							description = "";
						}
						activity.TooltipDescription = description;
						activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
						activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
						// An all-day item spans the whole window and is marked inactive. A timed
						// item is clipped to the window. Example: an item from 08:00 to 10:00 in a
						// 09:00–17:00 window becomes 09:00–10:00.
						if (allDayEvent)
						{
							activity.StartTime = from;
							activity.EndTime = to;
							activity.IsActive = false;
						}
						else
						{
							activity.StartTime = ((from > start) ? from : start);
							activity.EndTime = ((to < end) ? to : end);
						}
						list.Add(activity);
					}
					// Each item is released before the next one is fetched, so items are freed
					// during the loop.
					Marshal.ReleaseComObject(appointment);
					appointment = foundItems.CallMethod("FindNext", BindingFlags.InvokeMethod, null);
				}
				Marshal.ReleaseComObject(items);
				Marshal.ReleaseComObject(folder);
			}
			Marshal.ReleaseComObject(mapiNamespace);
			Marshal.ReleaseComObject(session);
			return list.ToArray();
		}
		finally
		{
			if (application != null)
			{
				Marshal.ReleaseComObject(application);
			}
		}
	}

	public static List<OutlookCalendarFolder> GetAllCalendarFolders()
	{
		object application = null;
		try
		{
			// Always creates a new instance rather than attaching to a running one. A null type
			// means the ProgID cannot be resolved.
			Type typeFromProgID = Type.GetTypeFromProgID("Outlook.Application");
			if (typeFromProgID == null)
			{
				throw new InvalidOperationException("Failed to get Outlook.Application type");
			}
			application = Activator.CreateInstance(typeFromProgID);
			object session = application.CallMethod(StringResources.GetString(20752), BindingFlags.GetProperty, Array.Empty<object>());
			object folders = session.CallMethod("Folders", BindingFlags.GetProperty, Array.Empty<object>());
			List<OutlookCalendarFolder> list = new List<OutlookCalendarFolder>();
			// The walk starts at the root collection with an empty path and depth 0.
			AddCalendarFoldersRecursively(list, "", folders, 0);
			Marshal.ReleaseComObject(session);
			Marshal.ReleaseComObject(folders);
			return list;
		}
		finally
		{
			if (application != null)
			{
				Marshal.ReleaseComObject(application);
			}
		}
	}

	/// <summary>
	/// Enumerates a folder collection with first/next calls. Folders whose Count is 1 are added
	/// with a slash-joined path such as "Store/Calendar" and their EntryID. An error on one folder
	/// is logged, and the finally block still releases the folder and advances, so the walk goes
	/// on.
	/// </summary>
	private static void AddCalendarFoldersRecursively(List<OutlookCalendarFolder> folders, string parentName, object folderCollection, int depth)
	{
		object folder = folderCollection.CallMethod(StringResources.GetString(20744), BindingFlags.InvokeMethod, null);
		while (folder != null)
		{
			try
			{
				object count = folder.CallMethod("Count", BindingFlags.GetProperty, Array.Empty<object>());
				object name = folder.CallMethod("Name", BindingFlags.GetProperty, Array.Empty<object>());
				if ((int)count == 1)
				{
					object entryId = folder.CallMethod("EntryID", BindingFlags.GetProperty, Array.Empty<object>());
					folders.Add(new OutlookCalendarFolder
					{
						Name = (string.IsNullOrEmpty(parentName) ? name.ToString() : (parentName + "/" + name)),
						Id = entryId.ToString()
					});
				}
				object subFolders = folder.CallMethod("Folders", BindingFlags.GetProperty, Array.Empty<object>());
				// Descends into folders whose Count is 1, and into every folder at depth 0 or 1.
				// Example: a depth-2 folder with a different Count is listed neither by itself nor
				// by its children.
				if ((int)count == 1 || depth <= 1)
				{
					AddCalendarFoldersRecursively(folders, (string.IsNullOrEmpty(parentName) ? name.ToString() : (parentName + "/" + name)), subFolders, depth + 1);
				}
				Marshal.ReleaseComObject(subFolders);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
			finally
			{
				Marshal.ReleaseComObject(folder);
				folder = folderCollection.CallMethod(StringResources.GetString(20698), BindingFlags.InvokeMethod, null);
			}
		}
	}

	private static object CallMethod(this object source, string methodName, BindingFlags flags, params object[] parameters)
	{
		// Reflection InvokeMember performs the late-bound call. The flags choose between a
		// property get, a property set and a method invocation.
		return source.GetType().InvokeMember(methodName, flags, null, source, parameters);
	}
}
