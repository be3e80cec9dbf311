// Starts a stand-in server on loopback; the data file given at its start is what it answers from.
using System.Text.Json.Nodes;

namespace Servers;

public static class StandInServer
{
    /// <summary>Starts the server (port 0: a free one) and returns it; its first URL is its base address.</summary>
    public static WebApplication Start(string url, Action<WebApplication> map, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        configure?.Invoke(builder);
        var app = builder.Build();
        map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static string BaseAddress(this WebApplication app) => app.Urls.First().TrimEnd('/') + "/";

    public static JsonNode ReadData(string dataFile) => JsonNode.Parse(File.ReadAllText(dataFile));

    /// <summary>Refuses a request whose bearer token is not the data file's one valid token, as the real services refuse a missing, invalid or expired one.</summary>
    public static void RequireBearerToken(this WebApplication app, string token) => app.Use(async (context, next) =>
    {
        var value = context.Request.Headers.Authorization.ToString();
        if (!value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || value[7..] != token)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        await next();
    });

    public static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
}
