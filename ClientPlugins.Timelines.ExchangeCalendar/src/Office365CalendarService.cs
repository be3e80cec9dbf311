/*
 * Reads Office 365 calendars, their items and the mailbox time zone setting through the data
 * access API, refreshing the shared credentials object first whenever its token is close to
 * expiry. Each public method calls UpdateCredentials before reading the access token, so the API
 * calls use the token as it stands after any renewal. When a timeline is passed, renewed
 * credentials are copied onto it and saved through the message client, and the timeline takes back
 * the saved timestamp.
 */
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _authentication;
    private readonly Office365Credentials _credentials;
    private readonly TimelinesMessageClient _messageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(
        Office365Credentials credentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi
    )
    {
        _credentials = credentials;
        _authentication = authentication;
        _messageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// Calendars are fetched lazily, one at a time, as the caller enumerates. Each calendar's items
    /// are collected in full before that calendar is yielded.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
        DateTime from,
        DateTime to,
        ExchangeCalendarTimeline? timeline = null
    )
    {
        await UpdateCredentials(timeline).ConfigureAwait(false);
        var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken!).ConfigureAwait(false);

        var selectedCalendarIds = timeline?.SelectedCalendars;

        // With no selected IDs (null or empty), only calendars flagged as default are used.
        // Otherwise, selected IDs that match no returned calendar are dropped without notice.
        var onlySelectedCalendars = selectedCalendarIds.IsNullOrEmpty()
            ? calendars.Where(c => c.IsDefault).ToList()
            : calendars.Where(c => selectedCalendarIds!.Contains(c.Id)).ToList();

        foreach (var calendar in onlySelectedCalendars)
        {
            var calendarItems = await _dataAccessApi
                .GetCalendarItemsForCalendar(
                    _credentials.AccessToken!,
                    calendar.Id,
                    from,
                    to
                )
                .ToArrayAsync();

            yield return new CalendarWithItems(calendar, calendarItems);
        }
    }

    public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await UpdateCredentials(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendars(_credentials.AccessToken!).ConfigureAwait(false);
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        // No timeline is passed here, so renewed credentials are not saved. Calendars without a
        // color get the default calendar color, and every item starts unchecked.
        return (await GetCalendars().ConfigureAwait(false)).Select(calendarSpec => new Office365CalendarViewModelItem
        {
            Id = calendarSpec.Id,
            Name = calendarSpec.Name,
            IsChecked = false,
            CalendarColor = calendarSpec.Color.IsNullOrEmpty()
                ? ClientColorHelper.FromArgb(Office365DefaultCalendarColor.Get())
                : ClientColorHelper.FromArgb(calendarSpec.Color.ToArgb())
        }).ToArray();
    }

    public async Task<Office365TimeZone?> GetTimezoneSetting(
        ExchangeCalendarTimeline? timeline = null
    )
    {
        await UpdateCredentials(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken!).ConfigureAwait(false);
    }

    private async Task UpdateCredentials(
        ExchangeCalendarTimeline? timeline,
        CancellationToken cancellationToken = default
    )
    {
        // Renewal happens when fewer than ten minutes remain. For example, at 12:00 a token valid
        // until 12:05 is renewed, because 12:05 is earlier than 12:10.
        var expiringSoon = DateTimeOffset.UtcNow.AddMinutes(10);
        if (_credentials.ValidUntilUtc < expiringSoon)
        {
            // With no cached token, a full sign-in is run. Otherwise, a silent refresh is tried.
            if (_credentials.SerializedTokenCache == null)
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            else
                await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);

            if (timeline is not null)
            {
                SaveCredentials(timeline);
            }
        }
    }

    #region Settings

    /// <summary>
    /// Writes the current token, its expiry as ISO 8601 text, the token cache and its format onto
    /// the timeline, then saves the timeline.
    /// </summary>
    private void SaveCredentials(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _credentials.AccessToken;
        timeline.ValidUntilUtc =
            SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);

        // Each element of the token cache is cast to int before it is stored.
        timeline.SerializedTokenCache = _credentials.SerializedTokenCache!
            .Select(b => (int)b)
            .ToArray();

        timeline.SerializedTokenCacheFormat =
            _credentials.SerializedTokenCacheFormat!;

        // The save is awaited synchronously through Result.
        var savedTimeline =
            _messageClient.SaveTimeline(timeline, CancellationToken.None).Result;

        // The timestamp returned by the save is copied back, so the caller's timeline matches the
        // stored one.
        timeline.Timestamp = savedTimeline.Timestamp;
    }

    #endregion
}
