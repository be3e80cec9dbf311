/*
 * Holds the client identity, redirect address and Microsoft Graph scopes that
 * Office365Authentication gives MSAL when it requests tokens.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    public const string ReplyUri = "http://localhost";
  
    public static string[] GraphScopes = {"User.Read", "Calendars.Read", "Calendars.Read.Shared", "Calendars.ReadBasic"};
}
