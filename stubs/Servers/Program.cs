// Starts one stand-in server: dotnet run --project stubs/Servers -- google|graph|ews DATA.json [URL]
using Servers;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: google|graph|ews DATA.json [URL]");
    return 2;
}

var url = args.ElementAtOrDefault(2) ?? "http://127.0.0.1:0";
var app = args[0] switch
{
    "google" => GoogleCalendarApi.Start(args[1], url),
    "graph" => GraphApi.Start(args[1], url),
    "ews" => StartEws(args[1], args.ElementAtOrDefault(2) ?? "https://127.0.0.1:0"),
    _ => throw new ArgumentException($"unknown server {args[0]}")
};
Console.WriteLine(app.BaseAddress());
await app.WaitForShutdownAsync();
return 0;

// The EWS stand-in serves HTTPS with a new self-signed certificate for localhost, written beside
// the data file as ews-localhost.pem for the client to trust (SSL_CERT_FILE).
static WebApplication StartEws(string dataFile, string url)
{
    var certificate = EwsApi.CreateLocalhostCertificate();
    var pem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, "ews-localhost.pem");
    File.WriteAllText(pem, certificate.ExportCertificatePem());
    Console.Error.WriteLine($"certificate: {pem}");
    return EwsApi.Start(dataFile, certificate, url);
}
