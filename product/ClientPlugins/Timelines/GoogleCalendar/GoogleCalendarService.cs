/*
 * Reads a user's Google calendars and events with read-only access, for the timeline key it is
 * given, and turns them into plugin groups and wizard list items. OAuth tokens are kept in a file
 * data store at the path passed to the constructor. GetCalendarEvents loads the calendar color
 * palette once into CalendarColors, filters the calendar list by the requested ids, then pages
 * through each calendar's events in the span. Every public call authorizes through
 * GetCredentialsAsync and builds its own CalendarService, which is disposed when that method
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using FileDataStore = Google.Apis.Util.Store.FileDataStore;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly string clientSecret;
        private readonly string clientId;

        private readonly FileDataStore dataStore;
        /// <summary>
        /// Cache of the calendar color palette, keyed by color id; null until GetColors runs or a
        /// caller sets it.
        /// </summary>
        private IDictionary<string, ColorDefinition> calendarColors;

        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get => calendarColors;
            set => calendarColors = value;
        }

        public GoogleCalendarService(string keyPath)
        {
            clientSecret = "YOUR_CLIENT_SECRET";
            clientId = "YOUR_CLIENT_ID";
            // keyPath is taken as a full folder path, so tokens are stored there rather than under
            // the user's application data folder.
            dataStore = new FileDataStore(keyPath, fullPath: true);
        }

        public async Task GetColors(string timelineKey)
        {
            using var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = await GetCredentialsAsync(timelineKey, CancellationToken.None),
                ApplicationName = "Google Calendar API for ManicTime",
            });

            // Only the calendar part of the palette is kept, and it replaces any earlier cache.
            CalendarColors = (await service.Colors.Get().ExecuteAsync()).Calendar;
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets()
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret
                };

                // The timeline key is the user name for the token store, so each timeline keeps
                // its own stored token; only the read-only calendar scope is requested.
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, new[] { CalendarService.Scope.CalendarReadonly }, timelineKey, cancellationToken, dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // The ArgumentException is replaced by a plain Exception carrying only this
                // message.
                throw new Exception("Google Calendar plugin is has a configuration error. There should not be any empty parameters.");
            }
        }

        public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // The palette is fetched once per instance; later calls reuse the cache.
            if (CalendarColors == null)
            {
                await GetColors(timelineKey);
            }

            using var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = await GetCredentialsAsync(timelineKey, CancellationToken.None),
                ApplicationName = "Google Calendar API for ManicTime",
            });

            // A null calendarIds keeps every calendar in the list; an empty array keeps none.
            var items = (await service.CalendarList.List().ExecuteAsync()).Items
                .Where(entry => calendarIds?.Contains(entry.Id) ?? true);
            var results = new List<CalendarGroup>();

            foreach (var item in items)
            {
                // Calendars are fetched one after another, each through the paging overload below.
                var events = await GetCalendarEvents(service, item.Id, from, to);
                var group =
                    new CalendarGroup()
                    {
                        Id = item.Id,
                        Title = item.Summary,
                        Color = CalendarColors[item.ColorId].Background.ToRgb(),
                        CalendarEvents = events.Items.Select(CalendarEvent.FromGoogleEvent).ToArray()
                    };

                results.Add(group);
            }

            return results.ToArray();
        }

        public async Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime from, DateTime to)
        {
            var eventRequest = service.Events.List(calendarId);
            eventRequest.TimeMin = from;
            eventRequest.TimeMax = to;
            // SingleEvents expands recurring events into separate instances inside the span.
            eventRequest.SingleEvents = true;

            // Every further result page is added to the first one, so no event in the span is lost.
            var events = await eventRequest.ExecuteAsync();
            // The loop reads the token from the latest page, while the first page's Items grows
            // with each page; it ends once a page has no NextPageToken.
            for (var page = events; page.NextPageToken != null;)
            {
                eventRequest.PageToken = page.NextPageToken;
                page = await eventRequest.ExecuteAsync();
                events.Items = events.Items.Concat(page.Items).ToList();
            }

            return events;
        }

        public async Task<Wizard.GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            using var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "Google Calendar API for ManicTime",
            });

            return (await service.CalendarList.List().ExecuteAsync())
                .Items.Select(ToGoogleCalendarListItem).ToArray();
        }

        private Color ToColor(int argb)
        {
            // Unpacks the packed ARGB int and rebuilds a WPF color channel by channel, for example
            // 0xFF336699 gives A 255, R 0x33, G 0x66, B 0x99.
            var color = System.Drawing.Color.FromArgb(argb);

            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private Wizard.GoogleCalendarListItem ToGoogleCalendarListItem(CalendarListEntry calendarListEntry)
        {
            return new Wizard.GoogleCalendarListItem()
            {
                IsChecked = false,
                Summary = calendarListEntry.Summary,
                Id = calendarListEntry.Id,
                Description = calendarListEntry.Description,
                BackgroundColor = new SolidColorBrush(
                    ToColor(calendarListEntry.BackgroundColor.ToArgb())
                ),
            };
        }
    }
}
