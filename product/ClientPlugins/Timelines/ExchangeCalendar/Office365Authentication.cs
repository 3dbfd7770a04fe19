/*
 * Gets Office 365 calendar-read tokens through MSAL and passes each result, with the serialized
 * token cache, to a shared Office365Credentials object. RefreshTokenSilentlyAsync copies the cache
 * bytes out of the credentials. It lets LoadTokenCache feed them to MSAL and SaveTokenCache
 * capture any change, then stores the new token. It falls back to the interactive
 * AuthenticateAsync when asked to or when MSAL requires user interaction. Each call builds a new
 * client application, so this byte field is the only cache carried from one call to the next.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _credentials;
        /// <summary>
        /// Cache bytes shared by both callbacks and both calls: seeded from the credentials,
        /// replaced by SaveTokenCache, and stored back with each token.
        /// </summary>
        private byte[] _serializedTokenCache;
        /// <summary>
        /// Names the format SaveTokenCache writes, which is stored alongside the bytes.
        /// </summary>
        private const string SerializedTokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _credentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            var publicClientApplication = PublicClientApplicationBuilder
                .Create("YOUR_CLIENT_ID")
                .WithRedirectUri("urn:ietf:wg:oauth:2.0:oob")
                .Build();

            publicClientApplication.UserTokenCache.SetAfterAccess(SaveTokenCache);
            var result = await publicClientApplication
                .AcquireTokenInteractive(new [] {"https://outlook.office365.com/Calendars.Read"})
                .ExecuteAsync();
            _credentials.SetGlobalCredentials(result, _serializedTokenCache, SerializedTokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            _serializedTokenCache = _credentials.SerializedTokenCache;
            try
            {
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                    return;
                }
                var publicClientApplication = PublicClientApplicationBuilder
                    .Create("YOUR_CLIENT_ID")
                    .WithRedirectUri("urn:ietf:wg:oauth:2.0:oob")
                    .Build();
                
                publicClientApplication.UserTokenCache.SetBeforeAccess(LoadTokenCache);
                var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);
                // Registered only after the accounts are read, so the bytes saved are the ones
                // changed by the silent acquisition.
                publicClientApplication.UserTokenCache.SetAfterAccess(SaveTokenCache);
                // When the cache held no account, FirstOrDefault yields null and MSAL rejects the
                // silent call with MsalUiRequiredException, which is handled below.
                var result = await publicClientApplication
                    .AcquireTokenSilent(new []{ "https://outlook.office365.com/Calendars.Read"}, accounts.FirstOrDefault())
                    .ExecuteAsync();
                _credentials.SetGlobalCredentials(result, _serializedTokenCache, SerializedTokenCacheFormat);
            }
            catch (Exception e)
            {
                // Only this exception leads to interactive sign-in; an exception thrown by that
                // sign-in is not caught here.
                if (e is MsalUiRequiredException)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    // Any other failure is only logged, leaving the stored credentials as they
                    // were.
                    ApplicationLog.WriteError(e);
                }
            }
        }

        private void LoadTokenCache(TokenCacheNotificationArgs args)
        {
            if (_serializedTokenCache != null)
            {
                try
                {
                    // Bytes that fail as MsalV3 are retried as AdalV3; if both fail, the cache
                    // stays empty and both errors are logged.
                    args.TokenCache.DeserializeMsalV3(_serializedTokenCache);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);

                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
                    }
                    catch (Exception adalV3E)
                    {
                        ApplicationLog.WriteError(adalV3E);
                    }
                }
            }
        }

        private void SaveTokenCache(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                _serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
