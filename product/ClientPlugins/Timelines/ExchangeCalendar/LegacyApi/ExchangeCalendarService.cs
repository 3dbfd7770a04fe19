/*
 * Fetches calendar items from the Office 365 Exchange Web Services endpoint over SOAP. The public
 * method builds an HTTPS client with basic credentials and a calendar view for the requested
 * range. It passes both to the private overload, which sends a FindItem request on the calendar
 * folder and unpacks the response. The public method then closes the client, or aborts it if
 * anything fails.
 */
using Exchange365WS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        /// <summary>
        /// The range is sent as a calendar view capped at 1000 entries. Any failure, including a
        /// non-success response from the server, is rethrown to the caller after the client is
        /// aborted.
        /// </summary>
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            Uri address = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
            BasicHttpBinding binding = new BasicHttpBinding();

            // Transport mode means HTTPS, and the username and password set below are sent as a
            // Basic authentication header.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

            EndpointAddress endpoint = new EndpointAddress(address);
            ExchangeServicePortTypeClient client = new ExchangeServicePortTypeClient(binding, endpoint);

            client.ClientCredentials.UserName.UserName = username;
            client.ClientCredentials.UserName.Password = password;

            // MaxEntriesReturnedSpecified must be true, or the serializer leaves
            // MaxEntriesReturned out of the request.
            CalendarViewType cvt = new CalendarViewType
            {
                StartDate = from,
                EndDate = to,
                MaxEntriesReturned = 1000,
                MaxEntriesReturnedSpecified = true
            };

            // The channel is closed after the call, or aborted when the call or the close fails,
            // so no connection is left open.
            try
            {
                var items = GetCalendarItems(client, cvt);
                client.Close();
                // The Cast in the overload is deferred, but it only wraps the array that was
                // already deserialized, so enumerating after Close reads data held in memory.
                return items;
            }
            catch
            {
                client.Abort();
                throw;
            }
        }

        static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
        {
            // Define a FindItem with a distinguished folder ID of "calendar"
            // and shallow traversal.
            FindItemType findCalendarItemRequest = new FindItemType();
            findCalendarItemRequest.ParentFolderIds =
                  new DistinguishedFolderIdType[] { new DistinguishedFolderIdType() };
            ((DistinguishedFolderIdType)findCalendarItemRequest.ParentFolderIds[0])
                .Id = DistinguishedFolderIdNameType.calendar;
            findCalendarItemRequest.Traversal = ItemQueryTraversalType.Shallow;
            ItemResponseShapeType itemShape = new ItemResponseShapeType();
            itemShape.BaseShape = DefaultShapeNamesType.AllProperties;
            findCalendarItemRequest.ItemShape = itemShape;
            findCalendarItemRequest.Item = calendarView;

            // Call the service.
            FindItemResponse response = client.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findCalendarItemRequest));
            // A single FindItem request yields one response message, so only the first one is
            // read.
            ResponseMessageType rm = response.FindItemResponse1.ResponseMessages.Items[0];

            // Warning and Error responses both become an exception carrying the response code and
            // the message text.
            if (rm.ResponseClass != ResponseClassType.Success)
            {
                throw new Exception($"Failed to fetch calendar items. Error: {rm.ResponseCode} Message: {rm.MessageText}");
            }

            FindItemResponseMessageType firm = (FindItemResponseMessageType)rm;
            ArrayOfRealItemsType calendarItems;

            // Receive CalendarView items.
            calendarItems = (ArrayOfRealItemsType)firm.RootFolder.Item;
            // Items is null when the range has no entries, and that case returns an empty array
            // instead of null.
            if (calendarItems.Items != null)
            {
                return calendarItems.Items.Cast<CalendarItemType>();
            }

            return new CalendarItemType[] {};
        }
    }
}
