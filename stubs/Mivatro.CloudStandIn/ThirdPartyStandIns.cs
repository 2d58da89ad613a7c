// Stands in for the two third-party services the app talks to: PostHog's capture API (analytics,
// under Mivatro:Analytics:PostHogHost) and the Typeless dictionary API (dictionary import). Both accept
// what the app's clients send and answer in the forms those clients read; nothing is analysed.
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
    }
}
