/*
 * Obtains Microsoft Graph access tokens through MSAL and passes each result, with the serialized
 * token cache, to the shared Office365Credentials. AuthenticateAsync always opens an interactive
 * sign-in. RefreshTokenSilentlyAsync first loads the cache held by the credentials and tries a
 * silent renewal, falling back to interactive sign-in when MSAL asks for user interaction. The
 * _tokenCache field carries cache bytes between these steps: a before-access callback loads them
 * into MSAL, and an after-access callback replaces them with a fresh MSAL v3 serialization
 * whenever the cache changed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private readonly Office365Credentials _globalCredentials;
    /// <summary>
    /// Shared by both cache callbacks; null means there is nothing to restore into MSAL.
    /// </summary>
    private byte[] _tokenCache;
    private const string MsalV3Format = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
    {
        _globalCredentials = globalCredentials;
    }

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();

        // Only the after-access hook is set here, so sign-in does not restore saved bytes but does
        // capture whatever MSAL writes afterwards.
        publicClientApplication.UserTokenCache.SetAfterAccess(TokenCacheChangedAfterAccess);


        var authenticationResult = await publicClientApplication
            .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

        _globalCredentials.SetGlobalCredentials(authenticationResult, _tokenCache, MsalV3Format);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            // Loaded first so that, if interactive sign-in leaves the cache unchanged, the
            // previous bytes are the ones handed back to the credentials.
            _tokenCache = _globalCredentials.SerializedTokenCache;
            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            publicClientApplication.UserTokenCache.SetBeforeAccess(TokenCacheChanged);

            // Takes the first cached account; with an empty cache this is null and the silent call
            // throws MsalUiRequiredException, which leads to interactive sign-in.
            var account = (await publicClientApplication.GetAccountsAsync()
                .ConfigureAwait(false)).FirstOrDefault();
            publicClientApplication.UserTokenCache.SetAfterAccess(TokenCacheChangedAfterAccess);
            var authResult = await publicClientApplication
                .AcquireTokenSilent(AuthenticationConstants.GraphScopes, account)
                .ExecuteAsync();

            _globalCredentials.SetGlobalCredentials(authResult, _tokenCache, MsalV3Format);
        }
        catch (MsalUiRequiredException)
        {
            await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Other failures are logged and swallowed, so the credentials keep their previous
            // values.
            ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// Runs before MSAL reads its cache and restores the saved bytes, trying the MSAL v3 format and
    /// then the older ADAL v3 format, logging each failure.
    /// </summary>
    private void TokenCacheChanged(TokenCacheNotificationArgs args)
    {
        if (_tokenCache != null)
        {
            try
            {
                args.TokenCache.DeserializeMsalV3(_tokenCache);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                try
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    args.TokenCache.DeserializeAdalV3(_tokenCache);
#pragma warning restore CS0618 // Type or member is obsolete
                }
                catch (Exception ex2)
                {
                    ApplicationLog.WriteError(ex2);
                }
            }
        }
    }

    private void TokenCacheChangedAfterAccess(TokenCacheNotificationArgs args)
    {
        if (args.HasStateChanged)
        {
            _tokenCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
