/*
 * Reads calendar items for a date range from a web service and turns a span of days into timeline
 * activities. GetCalendarItems first calls EnsureAuthenticated, which renews the shared
 * credentials when they are close to expiry. When a timeline is passed, the renewed token, expiry
 * and token cache are copied onto it and saved. It then sends a GET request with an authorization
 * header built from the current access token. GetActivities walks the span one day at a time,
 * hands each window and this service to ExchangeCalendarImporter.GetEvents, and gathers every
 * result under a single group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// Credentials shared by every call: their expiry decides whether renewal happens, their
        /// token signs each request, and PersistConnection copies them onto the timeline.
        /// </summary>
        private readonly Office365Credentials _credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient)
        {
            _credentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
        }

        /// <summary>
        /// The response body is read before the status check so that a failure message can carry
        /// both the status code and the body.
        /// </summary>
        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await EnsureAuthenticated(timeline).ConfigureAwait(false);

            AuthenticationHeaderValue auth = new AuthenticationHeaderValue(Strings.Lookup(27201), _credentials.AccessToken);

            using HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(Strings.Lookup(27569)));
            httpClient.DefaultRequestHeaders.Authorization = auth;
            httpClient.DefaultRequestHeaders.Add(Strings.Lookup(26658), Strings.Lookup(26644));

            string dateFormat = Strings.Lookup(27504);
            HttpResponseMessage httpResponseMessage = await httpClient.GetAsync($"{Strings.Lookup(27440)}{from.ToString(dateFormat)}{Strings.Lookup(26878)}{to.ToString(dateFormat)}{Strings.Lookup(26684)}").ConfigureAwait(false);

            string text = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                throw new Exception($"{Strings.Lookup(26627)}{httpResponseMessage.StatusCode}{Strings.Lookup(26732)}{text}");
            }

            // The body is parsed as JSON, and only one property of it is deserialized into the
            // item array.
            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(JToken.Parse(text)[Strings.Lookup(26719)].ToString(), JsonSettings.Default);
        }

        /// <summary>
        /// The calendar's meetings from where startShift says the range starts to the end of day
        /// endDay, read a day at a time, as activities of the timeline under one group named after
        /// the calendar. A non-empty query keeps the activities whose name contains it.
        /// </summary>
        public IEnumerable<Activity> GetActivities(Office365Credentials credentials, ExchangeCalendarTimeline calendar, string query,
            string activityCategory, string calendarDisplayName, Timeline timeline, DayStartShift startShift, int endDay, IPE ipe)
        {
            // The factory below returns this same instance for every activity, so naming it after
            // the loop still names all of them.
            var group = new Group { Timeline = timeline };
            var end = (endDay + 1).AsStartDateTime(startShift);
            var activities = new List<Activity>();
            // Windows are one day long and the last is clamped to end. For example, if end lies
            // 2.5 days after startShift.Start, three windows are made and the third covers half a
            // day. If end is not after the start, the list stays empty.
            for (var from = startShift.Start; from < end; from = from.AddDays(1))
            {
                activities.AddRange(ExchangeCalendarImporter.GetEvents(calendar, () => group,
                    () => new SingleGroupActivity { Timeline = timeline }, from, from.AddDays(1) < end ? from.AddDays(1) : end,
                    this, ipe.Decrypt, startShift));
            }

            group.DisplayName = calendarDisplayName;
            group.DisplayKey = calendarDisplayName;
            // The filter is lazy and runs when the caller enumerates the result; the comparison
            // ignores case, and a null or empty query keeps everything.
            return activities.Where(a => string.IsNullOrEmpty(query) || a.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        private void PersistConnection(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            // Each token cache byte is widened to an int one by one.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

            // Blocks on the save and keeps the timestamp it returns on the timeline.
            timeline.Timestamp = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
        }

        private async Task EnsureAuthenticated(ExchangeCalendarTimeline timeline)
        {
            // Renewal happens when the expiry falls before now plus a margin in minutes. With no
            // token cache a full authentication runs; otherwise a silent refresh is tried.
            if (_credentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(ConstantPool.GetDouble(0))))
            {
                if (_credentials.SerializedTokenCache == null)
                {
                    await _authentication.AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
                }

                if (timeline != null)
                    PersistConnection(timeline);
            }
        }
    }
}
