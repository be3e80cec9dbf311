/*
 * Exposes a calendar timeline's settings and its cached sign-in state as typed properties. Each
 * getter reads a string key from the base Timeline's Properties through GetPropertyValueOrDefault,
 * and each setter writes that key directly.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    public int Color
    {
        get => GetPropertyValueOrDefault<int>("Color");
        set => Properties["Color"] = value;
    }
    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>("AccessToken");
        set => Properties["AccessToken"] = value;
    }
    /// <summary>
    /// Kept as an int array, while Office365Authentication handles its cache as the byte array MSAL
    /// produces, so callers convert between the two.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>("SerializedTokenCache");
        set => Properties["SerializedTokenCache"] = value;
    }
    /// <summary>
    /// Kept as a string, so callers format and parse the expiry themselves.
    /// </summary>
    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>("ValidUntilUtc");
        set => Properties["ValidUntilUtc"] = value;
    }
    /// <summary>
    /// Office365Authentication tags the caches it produces with the label MsalV3.
    /// </summary>
    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
        set => Properties["SerializedTokenCacheFormat"] = value;
    }
    public string ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>("ExchangeCalendarId");
        set => Properties["ExchangeCalendarId"] = value;
    }
    
    public string[] SelectedCalendars
    {
        get => GetPropertyValueOrDefault<string[]>("SelectedCalendars");
        set => Properties["SelectedCalendars"] = value;
    }

    /// <summary>
    /// Adds no state of its own and forwards every argument to the base Timeline.
    /// </summary>
    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
        getDefaultDisplayName)
    {
    }
}
