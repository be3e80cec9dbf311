/*
 * Holds the groups for one import plus a replaceable default group. GetEvents adds the category
 * groups first and then each calendar's group through SetDefaultGroup. GetGroup resolves an item's
 * category string to a group, falling back to the default. MapOutlookColorToColor converts a
 * category color index to a color built from ConstantData values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookGroups : List<Group>
{
	/// <summary>
	/// Stays null until SetDefaultGroup is called, and GetGroup throws while it is null.
	/// </summary>
	public Group DefaultGroup { get; private set; }

	public void SetDefaultGroup(Group defaultGroup)
	{
		// Removes the previous default so that only the latest calendar group stays in the list.
		// Category groups are not affected.
		if (Contains(DefaultGroup))
		{
			Remove(DefaultGroup);
		}
		DefaultGroup = defaultGroup;
		Add(DefaultGroup);
	}

	public static int MapOutlookColorToColor(int outlookColor)
	{
		// Each index from 0 to 25 maps to red, green and blue components read from ConstantData,
		// cast to bytes.
		switch (outlookColor)
		{
		case 0:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(4), (byte)ConstantData.GetInt(5), (byte)ConstantData.GetInt(6));
		case 1:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(7), (byte)ConstantData.GetInt(8), (byte)ConstantData.GetInt(9));
		case 2:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(10), (byte)ConstantData.GetInt(11), (byte)ConstantData.GetInt(12));
		case 3:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(13), (byte)ConstantData.GetInt(14), (byte)ConstantData.GetInt(15));
		case 4:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(16), (byte)ConstantData.GetInt(17), (byte)ConstantData.GetInt(18));
		case 5:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(19), (byte)ConstantData.GetInt(20), (byte)ConstantData.GetInt(21));
		case 6:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(22), (byte)ConstantData.GetInt(23), (byte)ConstantData.GetInt(24));
		case 7:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(25), (byte)ConstantData.GetInt(26), (byte)ConstantData.GetInt(27));
		case 8:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(28), (byte)ConstantData.GetInt(29), (byte)ConstantData.GetInt(30));
		case 9:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(31), (byte)ConstantData.GetInt(8), (byte)ConstantData.GetInt(32));
		case 10:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(33), (byte)ConstantData.GetInt(34), (byte)ConstantData.GetInt(35));
		case 11:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(33), (byte)ConstantData.GetInt(36), (byte)ConstantData.GetInt(23));
		case 12:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(37), (byte)ConstantData.GetInt(38), (byte)ConstantData.GetInt(39));
		case 13:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(40), (byte)ConstantData.GetInt(40), (byte)ConstantData.GetInt(40));
		case 14:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(41), (byte)ConstantData.GetInt(41), (byte)ConstantData.GetInt(41));
		case 15:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(42), (byte)ConstantData.GetInt(42), (byte)ConstantData.GetInt(42));
		case 16:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(43), (byte)ConstantData.GetInt(44), (byte)ConstantData.GetInt(45));
		case 17:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(32), (byte)ConstantData.GetInt(46), (byte)ConstantData.GetInt(47));
		case 18:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(48), (byte)ConstantData.GetInt(49), (byte)ConstantData.GetInt(50));
		case 19:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(51), (byte)ConstantData.GetInt(52), 0);
		case 20:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(53), (byte)ConstantData.GetInt(15), (byte)ConstantData.GetInt(54));
		case 21:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(55), (byte)ConstantData.GetInt(56), (byte)ConstantData.GetInt(57));
		case 22:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(58), (byte)ConstantData.GetInt(59), (byte)ConstantData.GetInt(60));
		case 23:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(61), (byte)ConstantData.GetInt(62), (byte)ConstantData.GetInt(63));
		case 24:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(64), (byte)ConstantData.GetInt(65), (byte)ConstantData.GetInt(66));
		case 25:
			return ColorHelper.RgbValuesToColor((byte)ConstantData.GetInt(67), (byte)ConstantData.GetInt(68), (byte)ConstantData.GetInt(37));
		default:
			// Any other index is rejected, so callers must pass an index within 0..25.
			throw new ArgumentOutOfRangeException(nameof(outlookColor));
		}
	}

	public Group GetGroup(string categories)
	{
		if (DefaultGroup == null)
		{
			throw new Exception("Default group is not set");
		}
		if (string.IsNullOrEmpty(categories))
		{
			return DefaultGroup;
		}
		// Only the first comma-separated category counts, trimmed of spaces. Example: "Work,
		// Travel" looks up "Work".
		string categoryName = categories.Split(',').First().Trim();
		// The match is exact and case-sensitive, and the first match in list order wins. Category
		// groups were added before the default group, so a category wins when it shares the
		// calendar's name.
		Group result = this.FirstOrDefault(g => g.DisplayName == categoryName);
		if (result == null)
		{
			// An unknown category name falls back to the calendar's default group.
			result = DefaultGroup;
		}
		return result;
	}
}
