using System.Text.Json.Nodes;

namespace CloudStandIn
{
    /// <summary>
    /// The center server: system info, device registration, and the notify server's device-init.
    /// </summary>
    public static class Center
    {
        public static void MapCenter(this WebApplication app, StandInData data)
        {
            app.MapPost("/core/system-info", (HttpContext context) => new JsonObject
            {
                ["ip"] = context.Connection.RemoteIpAddress?.MapToIPv4().ToString(),
                ["region"] = "stand-in"
            });
            app.MapPost("/evaluation-sync/register-device", () => new JsonObject { ["code"] = 200 });
            app.MapPost("/index/device-init", () => Results.Ok());
        }
    }
}
