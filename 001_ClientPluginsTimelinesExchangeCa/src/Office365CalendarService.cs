using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Timelines.Messaging;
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
        private readonly Office365Credentials _credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient)
        {
            _credentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            // Must run before the header is built, because renewal replaces the access token read
            // on the next line.
            await EnsureAuthenticated(timeline).ConfigureAwait(false);

            AuthenticationHeaderValue auth = new AuthenticationHeaderValue(ResourceStrings.GetString(27201), _credentials.AccessToken);

            using HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(ResourceStrings.GetString(27569)));
            httpClient.DefaultRequestHeaders.Authorization = auth;
            httpClient.DefaultRequestHeaders.Add(ResourceStrings.GetString(26658), ResourceStrings.GetString(26644));

            string dateFormat = ResourceStrings.GetString(27504);
            HttpResponseMessage httpResponseMessage = await httpClient.GetAsync($"{ResourceStrings.GetString(27440)}{from.ToString(dateFormat)}{ResourceStrings.GetString(26878)}{to.ToString(dateFormat)}{ResourceStrings.GetString(26684)}").ConfigureAwait(false);

            // The body is read before the status check so a failure message can include the
            // server's reply.
            string text = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                throw new Exception($"{ResourceStrings.GetString(26627)}{httpResponseMessage.StatusCode}{ResourceStrings.GetString(26732)}{text}");
            }

            // Items come from a single property of the response object; a body that is not JSON
            // fails to parse and throws.
            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(JToken.Parse(text)[ResourceStrings.GetString(26719)].ToString(), JsonSettings.Default);
        }

        private void PersistConnection(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            // Each cache byte is widened to one int of the same value, e.g. byte 200 becomes 200.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

            // Blocks until the save completes, then copies the returned timestamp so the in-memory
            // timeline matches the stored one.
            Timeline timeline1 = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = timeline1.Timestamp;
        }

        private async Task EnsureAuthenticated(ExchangeCalendarTimeline timeline)
        {
            // Renews when the token expires within a margin of minutes from now, not only once it
            // has already expired.
            if (_credentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(DataResources.GetDouble(0))))
            {
                // With no cached token there is nothing to renew silently, so the user must sign
                // in interactively.
                if (_credentials.SerializedTokenCache == null)
                {
                    await _authentication.AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
                }

                // Without a timeline the renewed credentials stay only in memory and are not
                // saved.
                if (timeline != null)
                    PersistConnection(timeline);
            }
        }
    }
}
