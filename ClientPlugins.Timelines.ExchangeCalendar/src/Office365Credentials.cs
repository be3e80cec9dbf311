/*
 * Stores an Office 365 access token, its UTC expiry, the account email and a serialized token
 * cache with its format. The values come from the constructor, from an MSAL AuthenticationResult
 * plus cache bytes, or from the values saved on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[]? SerializedTokenCache { get; private set; }
        internal string? SerializedTokenCacheFormat { get; private set; }

        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // The expiry is converted to UTC so ValidUntilUtc always carries a zero offset,
            // whatever offset MSAL reported.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                this.ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An expiry string that cannot be parsed becomes the earliest possible value
                // instead of throwing.
                this.ValidUntilUtc = DateTimeOffset.MinValue;
            }

            this.AccessToken = timeline.AccessToken;
            // The stored cache is rebuilt element by element, with each element cast to a byte.
            this.SerializedTokenCache = timeline.SerializedTokenCache.Select(b => (byte)b).ToArray();
            this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
