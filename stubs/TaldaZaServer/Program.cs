// Stand-in for the TaldaZa web API (and, beside it, the location server, the WebAPIHub in Hub.cs
// and the identity server in Identity.cs), which are not to be had here. It answers what the SDK
// asks, from what GDFService, PVDOService, ProjectInfo, ProjectSumarry and LastError send and read,
// and keeps everything in memory.
// Start: dotnet run --project stubs/TaldaZaServer --urls http://127.0.0.1:5080 [--users <file>]
// The users it accepts are in users.json (name, password, an optional GUID).
// PVDO's server-side computation is not rebuilt: a job is only its record.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

StandInServer.Build(args).Run();

public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddRequestDecompression();
        var store = new Store(builder.Configuration["users"] ?? Path.Combine(AppContext.BaseDirectory, "users.json"));
        builder.Services.AddSingleton(store);
        var hub = new Hub(store);
        builder.Services.AddSingleton(hub);
        var app = builder.Build();
        app.UseRequestDecompression();

        // every call under v1/ needs a token this server issued
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/v1/", StringComparison.OrdinalIgnoreCase))
            {
                var user = store.Authenticate(ctx.Request.Headers.Authorization);
                if (user == null)
                {
                    await Reply(ctx, Error(401, "Authorization has been denied for this request."));
                    return;
                }
                ctx.Items["user"] = user;
            }
            await next();
        });

        app.MapGet("/v1", (HttpContext ctx) => Location(ctx, store));
        app.MapGet("/location", (HttpContext ctx) =>
            string.IsNullOrEmpty(ctx.Request.Headers["X-Service"]) ? Error(404, "No service named.") : Location(ctx, store));

        app.MapPost("/Token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var user = store.FindUser(form["username"]);
            // A refused grant answers with a message field, while an OAuth 2.0 token endpoint
            // answers with an error field such as invalid_grant or unsupported_grant_type.
            if (form["grant_type"] != "password" || user == null || user.Password != form["password"])
                return Error(400, "The user name or password is incorrect.");
            return Json(store.Issue(user, Root(ctx)));
        });

        app.MapPost("/v1/Default", async (HttpContext ctx) =>
        {
            var body = await ReadJson(ctx) as JObject;
            var user = store.FindUser((string)body?["username"]);
            var guid = (string)body?["guid"];
            if (user == null || (user.Password != (string)body["password"] && (string.IsNullOrEmpty(guid) || guid != user.Guid)))
                return Error(400, "The user name or password is incorrect.");
            return Json(store.Issue(user, Root(ctx)));
        });

        app.MapGet("/v1/AgentModels", (HttpContext ctx) => Json(store.AgentModels(ctx.Request.Query["lang"])));
        app.MapGet("/v1/ImageDatas", () => Json(store.IconList()));
        app.MapGet("/v1/ImageDatas/Icons/{type:int}", (int type) =>
            store.Icon(type) is byte[] data ? Results.Bytes(data, "image/png") : Error(404, "No such icon."));
        app.MapGet("/v1/ImageDatas/{id:int}", (int id) =>
            store.Image(id) is byte[] data ? Results.Bytes(data, "application/octet-stream") : Error(404, "No such image."));

        app.MapGet("/v1/Projects/Summary", (HttpContext ctx) => Json(store.Summary(Caller(ctx))));
        app.MapGet("/v1/Projects", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            bool? shared = bool.TryParse(q["shared"], out var s) ? s : null;
            long? Long(string key) => long.TryParse(q[key], out var v) ? v : null;
            int? cntMax = int.TryParse(q["cntMax"], out var c) ? c : null;
            var tags = string.IsNullOrEmpty(q["tags"]) ? null : q["tags"].ToString().Split(',');
            return Json(store.List(Caller(ctx), q["pattern"], tags, shared, cntMax, Long("last"), Long("last2")));
        });
        app.MapGet("/v1/Projects/{id:int}", (HttpContext ctx, int id) => Answer(store.Get(Caller(ctx), id)));
        app.MapPost("/v1/Projects", async Task<IResult> (HttpContext ctx) => Answer(store.Create(Caller(ctx), await ReadJson(ctx) as JObject)));
        app.MapPut("/v1/Projects/{id:int}", async Task<IResult> (HttpContext ctx, int id) => Answer(store.Update(Caller(ctx), id, await ReadJson(ctx) as JObject)));
        app.MapPut("/v1/Projects", async Task<IResult> (HttpContext ctx) => Answer(store.UpdateInfos(Caller(ctx), await ReadJson(ctx) as JArray)));
        app.MapDelete("/v1/Projects/{id:int}", (HttpContext ctx, int id) => Answer(store.Delete(Caller(ctx), id)));
        app.MapGet("/v1/Projects/Export/{ids}", (HttpContext ctx, string ids) => Answer(store.Export(Caller(ctx), ids)));
        app.MapPost("/v1/Projects/Import", async Task<IResult> (HttpContext ctx) => Answer(store.Import(Caller(ctx), await ReadJson(ctx))));

        app.MapPost("/v1/PVDO/{projectId:int}", async (HttpContext ctx, int projectId) =>
        {
            var (job, status, message) = store.StartJob(Caller(ctx), projectId, await ReadJson(ctx));
            return job != null ? Results.Text(job["id"].ToString(), "application/json") : Error(status, message);
        });
        app.MapGet("/v1/PVDO/{id:int}/Results", (HttpContext ctx, int id) => Answer(store.Job(Caller(ctx), id, false)));
        app.MapPut("/v1/PVDO/{id:int}/Cancel", (HttpContext ctx, int id) => Answer(store.Job(Caller(ctx), id, true)));

        hub.Map(app);
        Identity.Map(app, store);
        return app;
    }

    static User Caller(HttpContext ctx) => (User)ctx.Items["user"];

    internal static string Root(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}/";

    static IResult Location(HttpContext ctx, Store store)
    {
        var answer = new JObject { ["uri"] = Root(ctx), ["version"] = "v1", ["key"] = "stand-in" };
        var user = store.FindUserByGuid(ctx.Request.Headers["X-UUID"]);
        if (user != null)
            answer["token"] = store.Issue(user, Root(ctx));
        return Json(answer);
    }

    static async Task<JToken> ReadJson(HttpContext ctx)
    {
        var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        try { return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text); }
        catch (JsonException) { return null; }
    }

    internal static IResult Json(JToken value) => Results.Content(value.ToString(Formatting.None), "application/json");

    internal static IResult Error(int status, string message) =>
        Results.Content(new JObject { ["message"] = message }.ToString(Formatting.None), "application/json", null, status);

    static IResult Answer((JToken value, int status, string message) r) =>
        r.status == 304 ? Results.StatusCode(304) : r.value != null ? Json(r.value) : Error(r.status, r.message);

    static Task Reply(HttpContext ctx, IResult result) => result.ExecuteAsync(ctx);
}
