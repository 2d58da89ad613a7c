// Stands in for the services beside the Mivatro API that the app talks to: PostHog's capture API
// (Mivatro:Analytics:PostHogHost) and the Velopack update feed (Mivatro:Updates:FeedUrl). PostHog keeps
// what the client sends and answers as PostHog does; the feed lists no release, so no update is offered.
// (The Typeless import source contacts no service here, so nothing stands in for the Typeless API.)
using System.Text.Json;

namespace Mivatro.CloudStandIn;

public static class ThirdPartyStandIns
{
    public static void Map(WebApplication app, CloudState state)
    {
        // PostHog batch and single-event capture: every event is kept in arrival order.
        app.MapMethods("/{path}/", ["POST"], async (string path, HttpContext context) =>
        {
            if (path is not ("batch" or "capture")) return Results.NotFound();
            var body = await CloudStandInHost.Body(context);
            if (body.ValueKind != JsonValueKind.Object || body.Text("api_key").Length == 0)
                return Results.Json(new { type = "authentication_error", code = "invalid_api_key" }, statusCode: 401);
            lock (state.Gate)
            {
                if (body.TryGetProperty("batch", out var batch) && batch.ValueKind == JsonValueKind.Array)
                    state.AnalyticsEvents.AddRange(batch.EnumerateArray().Select(e => e.Clone()));
                else state.AnalyticsEvents.Add(body.Clone());
            }
            return Results.Json(new { status = 1 });
        });
        app.MapGet("/updates/{feed}", (string feed) =>
            feed.StartsWith("releases.", StringComparison.Ordinal) && feed.EndsWith(".json", StringComparison.Ordinal)
                ? Results.Json(new Dictionary<string, object[]> { ["Assets"] = [] })
                : Results.NotFound());
    }
}
