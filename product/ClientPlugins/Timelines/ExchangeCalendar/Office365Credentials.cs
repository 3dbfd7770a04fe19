/*
 * Holds one account's Office 365 token state: expiry, access token, user name, serialized token
 * cache and its format, plus the timelines that use it. SetGlobalCredentials fills it from a fresh
 * MSAL result, while SetGlobalCredentialsFromTimelineOptions restores it from values saved on a
 * timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            SerializedTokenCache = serializedTokenCache;
            Email = email;
        }
        
        public Office365Credentials()
        {
        }
        
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Every Exchange timeline that the plug-in's timeline factory created.
        /// </summary>
        public List<ExchangeCalendarTimeline> TrackedCalendars { get; } = new List<ExchangeCalendarTimeline>();

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Normalized to a UTC offset to match the property's meaning.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
            // The email is the signed-in account's user name.
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparsable saved value becomes the earliest possible expiry.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            // Email is not restored here and keeps whatever value it already held.
            AccessToken = timeline.AccessToken;
            // Each saved element is cast to a byte to rebuild the cache array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
