// Stand-in for Exchange Web Services: FindItem with a calendar view, over HTTPS with basic
// authentication, from a JSON data file:
// { "username", "password", "items": [ { "id", "subject", "start", "end", "isAllDayEvent", "location", "categories" } ] }.
// Wrong credentials get 401; a bad request or a view that ends before it starts gets an EWS error
// response. A StartDate or EndDate without an offset is UTC.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace Servers;

public static class EwsApi
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static WebApplication Start(string dataFile, X509Certificate2 certificate, string url = "https://127.0.0.1:0")
    {
        var data = StandInServer.ReadData(dataFile);
        var credentials = $"{data["username"]}:{data["password"]}";
        var items = data["items"]!.AsArray().Select(i => i!).ToList();
        return StandInServer.Start(url, app => app.MapPost("/EWS/Exchange.asmx", async (HttpRequest request) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) || Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])) != credentials)
            {
                request.HttpContext.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.Unauthorized();
            }

            XElement view;
            try
            {
                // Only the CalendarView is read here: the folder and item shape the request names
                // are ignored, and every item in the data file is searched.
                view = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default)).Descendants(M + "FindItem").Elements(M + "CalendarView").Single();
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException)
            {
                return Error("ErrorInvalidRequest", "The request is invalid.");
            }

            var (start, end) = (Time((string)view.Attribute("StartDate")), Time((string)view.Attribute("EndDate")));
            if (end < start)
            {
                return Error("ErrorCalendarEndDateIsEarlierThanStartDate", "EndDate is earlier than StartDate.");
            }
            var max = (int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue;
            var found = items.Where(i => Time((string)i["start"]) < end && Time((string)i["end"]) > start).OrderBy(i => Time((string)i["start"])).ToList();
            return Response("Success", "NoError", null, new XElement(M + "RootFolder",
                new XAttribute("TotalItemsInView", found.Count), new XAttribute("IncludesLastItemInRange", found.Count <= max),
                new XElement(T + "Items", found.Take(max).Select(i => new XElement(T + "CalendarItem",
                    new XElement(T + "ItemId", new XAttribute("Id", (string)i["id"]!), new XAttribute("ChangeKey", "1")),
                    new XElement(T + "Subject", (string)i["subject"]),
                    i["categories"] is { } categories ? new XElement(T + "Categories", categories.AsArray().Select(c => new XElement(T + "String", (string)c))) : null,
                    new XElement(T + "Start", Time((string)i["start"]).UtcDateTime),
                    new XElement(T + "End", Time((string)i["end"]).UtcDateTime),
                    new XElement(T + "IsAllDayEvent", (bool?)i["isAllDayEvent"] ?? false),
                    i["location"] is { } location ? new XElement(T + "Location", (string)location) : null)))));
        }), builder => builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate)));
    }

    /// <summary>A self-signed certificate for localhost and 127.0.0.1.</summary>
    public static X509Certificate2 CreateLocalhostCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static DateTimeOffset Time(string time) => DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    private static IResult Error(string code, string text) => Response("Error", code, text, null);

    private static IResult Response(string responseClass, string code, string text, XElement rootFolder) =>
        Results.Text(new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XElement(Soap + "Body",
                new XElement(M + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                    new XElement(M + "ResponseMessages",
                        new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", responseClass),
                            text == null ? null : new XElement(M + "MessageText", text),
                            new XElement(M + "ResponseCode", code),
                            rootFolder)))))).ToString(), "text/xml; charset=utf-8");
}
