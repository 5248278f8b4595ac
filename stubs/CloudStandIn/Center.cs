using System.Text.Json.Nodes;

namespace CloudStandIn
{
    /// <summary>
    /// The center server: system info, device registration, the evaluations of {data}/evaluations/,
    /// read grants and files of {data}/blob/, the uploads of answers, and the notify server's device-init.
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

            // The evaluation whose id and shortCode are those asked for; an empty one matches any.
            app.MapPost("/evaluation-sync/find-sync-info", (JsonObject body) =>
            {
                string id = $"{body["evaluationId"]}", shortCode = $"{body["shortCode"]}";
                string folder = data.PathOf("evaluations");
                var evaluation = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : Array.Empty<string>())
                    .Select(f => JsonNode.Parse(File.ReadAllText(f)))
                    .FirstOrDefault(e => (id == "" || $"{e["id"]}" == id) && (shortCode == "" || $"{e["shortCode"]}" == shortCode));
                return evaluation == null
                    ? new JsonObject { ["code"] = "404", ["msg"] = $"no evaluation {id} {shortCode}" }
                    : new JsonObject { ["code"] = "200", ["msg"] = "OK", ["evaluation"] = evaluation };
            });

            // The container is the folder of {data}/blob/ named after the owner the grant is asked for;
            // an owner without one gets no grant (404).
            app.MapPost("/blob/sas-read", (HttpContext context, JsonObject body) => Directory.Exists(data.PathOf("blob", $"{body["serverId"]}"))
                ? Results.Json(new JsonObject
                {
                    ["url"] = $"{context.Request.Scheme}://{context.Request.Host}/blob",
                    ["name"] = $"{body["serverId"]}",
                    ["sas"] = $"sp=r&sr=c&owner={Uri.EscapeDataString($"{body["serverId"]}")}"
                })
                : Results.NotFound());
            app.MapGet("/blob/{name}/{**path}", (string name, string path) =>
            {
                string file = data.PathOf("blob", name, path);
                return File.Exists(file) ? Results.File(file) : Results.NotFound();
            });

            app.MapPost("/evaluation-sync/change-device-status", () => new JsonObject { ["code"] = 200 });

            // Uploads of subject and activity answers: the recorder has written each one under received/.
            app.MapPost("/common/exam/upsert-new-record", () => new JsonObject { ["code"] = 200 });
            app.MapPost("/student/submit-activity-result", () => new JsonObject { ["code"] = 200 });
        }
    }
}
