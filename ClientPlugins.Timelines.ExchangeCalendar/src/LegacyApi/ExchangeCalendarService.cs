/*
 * Fetches calendar items in a date range from an Exchange Web Services endpoint, using basic
 * credentials over HTTPS. The public method builds the WCF binding and client, then passes them
 * and the calendar view to the private overload. That overload sends one FindItem request for the
 * calendar folder and unpacks the first response message. The client is closed on success, or
 * aborted and the exception rethrown on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
    public static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        var binding = new BasicHttpBinding();
        // Transport security makes the binding reject any non-https endpoint address.
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

        // An unset EWS_URL falls back to the built-in address; a malformed value throws before any
        // client exists.
        var endpointAddress = new EndpointAddress(new Uri(Environment.GetEnvironmentVariable("EWS_URL") ?? "https://exchange.corp.example/EWS/Exchange.asmx"));
        var service = new Exchange365WS.ExchangeServicePortTypeClient(binding, endpointAddress);
        service.ClientCredentials.UserName.UserName = username;
        service.ClientCredentials.UserName.Password = password;

        // The Specified flag must be true, or the serializer omits the 1000-item limit from the
        // request.
        var calendarView = new Exchange365WS.CalendarViewType
        {
            StartDate = from,
            EndDate = to,
            MaxEntriesReturned = 1000,
            MaxEntriesReturnedSpecified = true,
        };

        try
        {
            var items = GetCalendarItems(service, calendarView);
            service.Close();
            return items;
        }
        catch
        {
            // Abort rather than Close, because Close on a faulted channel can throw and hide the
            // original exception.
            service.Abort();
            throw;
        }
    }

    private static IEnumerable<Exchange365WS.CalendarItemType> GetCalendarItems(Exchange365WS.ExchangeServicePortTypeClient service, Exchange365WS.CalendarViewType calendarView)
    {
        Exchange365WS.FindItemResponse findItemResponse;

        var itemRequest = new Exchange365WS.FindItemType
        {
            ItemShape = new Exchange365WS.ItemResponseShapeType()
            {
                BaseShape = Exchange365WS.DefaultShapeNamesType.Default,
            },
            Traversal = Exchange365WS.ItemQueryTraversalType.Shallow,
            Item = calendarView,
            ParentFolderIds = new[] { new Exchange365WS.DistinguishedFolderIdType() },
        };
        ((Exchange365WS.DistinguishedFolderIdType)itemRequest.ParentFolderIds[0]).Id = Exchange365WS.DistinguishedFolderIdNameType.calendar;

        findItemResponse = service.FindItem(new Exchange365WS.FindItemRequest(null, null, null, null, Exchange365WS.DateTimePrecisionType.Seconds, null, itemRequest));

        // One parent folder yields one response message, so only Items[0] is checked.
        if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != Exchange365WS.ResponseClassType.Success)
            throw new Exception($"Invalid response code: '{findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode}' with message '{findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText}'");

        var result = (Exchange365WS.ArrayOfRealItemsType)((Exchange365WS.FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

        // Items is null when the range holds no entries, so an empty sequence is returned instead.
        if (result.Items == null)
            return Enumerable.Empty<Exchange365WS.CalendarItemType>();

        // Cast is deferred, so each element is converted only when the caller enumerates, after
        // the client is closed.
        return result.Items.Cast<Exchange365WS.CalendarItemType>();
    }
}
