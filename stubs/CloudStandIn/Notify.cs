using Microsoft.AspNetCore.SignalR;

namespace CloudStandIn
{
    /// <summary>
    /// The notify server's hub: it greets a connecting device, and POST /qrcode-login (standing in
    /// for a phone that scanned a login code) sends the body to the connected devices as a QR-login
    /// message.
    /// </summary>
    public class NotifyHub : Hub
    {
        public override async Task OnConnectedAsync()
        {
            var query = Context.GetHttpContext().Request.Query;
            await Clients.Caller.SendAsync("ReceiveConnection", Message(Context.ConnectionId, query["grant_type"], query["deviceid"], "connected"));
        }

        public static object Message(string connId, string grantType, string clientId, string content) => new
        {
            connid = connId,
            clientid = clientId,
            status = 1,
            content,
            time = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            contents = Array.Empty<object>(),
            grant_type = grantType,
            type = "message"
        };
    }

    public static class Notify
    {
        public static void MapNotify(this WebApplication app)
        {
            app.MapHub<NotifyHub>("/signalr/remote/notify");
            app.MapPost("/qrcode-login", async (HttpRequest request, IHubContext<NotifyHub> hub) =>
            {
                string body = await new StreamReader(request.Body).ReadToEndAsync();
                await hub.Clients.All.SendAsync("ReceiveMessage", NotifyHub.Message(null, "ixrarix_qrcode_login", null, body));
                return Results.Ok();
            });
        }
    }
}
