// Starts one stand-in server: dotnet run --project stubs/Servers -- google|graph DATA.json [URL]
using Servers;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: google|graph DATA.json [URL]");
    return 2;
}

var url = args.ElementAtOrDefault(2) ?? "http://127.0.0.1:0";
var app = args[0] switch
{
    "google" => GoogleCalendarApi.Start(args[1], url),
    "graph" => GraphApi.Start(args[1], url),
    _ => throw new ArgumentException($"unknown server {args[0]}")
};
Console.WriteLine(app.BaseAddress());
await app.WaitForShutdownAsync();
return 0;
