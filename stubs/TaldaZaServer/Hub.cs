// The stand-in's WebAPIHub: the part of classic ASP.NET SignalR (protocol 2.1) that the SDK's
// Microsoft.AspNet.SignalR.Client 2.4.2 uses, spoken over server-sent events, since the server
// package for that protocol is not served. Only signed-in users are connected; each is sent
// ProjectChanged(mode, [info]) for the projects it may see. Part of the stand-in server.
using System.Collections.Concurrent;
using System.Threading.Channels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public sealed class Hub
{
    sealed class Connection
    {
        public User User;
        public string Id;
        public Channel<string> Messages = Channel.CreateUnbounded<string>();
        public int Cursor;
    }

    readonly Store store;
    readonly ConcurrentDictionary<string, Connection> connections = new();

    public Hub(Store store)
    {
        this.store = store;
        store.ProjectChanged += Publish;
    }

    public int Connected(string userName) => connections.Values.Count(x => x.User.Name == userName);

    void Publish(int mode, JObject info, bool shared)
    {
        var call = new JObject { ["H"] = "WebAPIHub", ["M"] = "ProjectChanged", ["A"] = new JArray(mode, new JArray(info)) };
        // connectionData is not read, unlike SignalR 2, which routes a hub's calls only to clients
        // that named that hub; every connection here gets WebAPIHub calls.
        foreach (var c in connections.Values.Where(x => shared || x.User.Name == (string)info["Owner"]))
        {
            var message = new JObject { ["C"] = $"d-{c.Id}-{Interlocked.Increment(ref c.Cursor)}", ["M"] = new JArray(call) };
            c.Messages.Writer.TryWrite(message.ToString(Formatting.None));
        }
    }

    User Caller(HttpContext ctx) => store.Authenticate(ctx.Request.Headers.Authorization);

    Connection Find(HttpContext ctx)
    {
        var user = Caller(ctx);
        return user != null && connections.TryGetValue(ctx.Request.Query["connectionToken"].ToString(), out var c) && c.User == user ? c : null;
    }

    /// <summary>
    /// The send, reconnect, poll and ping routes of a SignalR 2 server are not mapped here.
    /// </summary>
    public void Map(WebApplication app)
    {
        // open streams end when the server stops
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            foreach (var c in connections.Values) c.Messages.Writer.TryComplete();
        });

        app.MapGet("/signalr/negotiate", (HttpContext ctx) =>
        {
            var user = Caller(ctx);
            if (user == null) return StandInServer.Error(401, "Authorization has been denied for this request.");
            var c = new Connection { User = user, Id = Guid.NewGuid().ToString() };
            var token = Guid.NewGuid().ToString("N");
            connections[token] = c;
            return StandInServer.Json(new JObject
            {
                ["Url"] = "/signalr", ["ConnectionToken"] = token, ["ConnectionId"] = c.Id,
                ["KeepAliveTimeout"] = 20.0, ["DisconnectTimeout"] = 30.0, ["ConnectionTimeout"] = 110.0,
                ["TryWebSockets"] = false, ["ProtocolVersion"] = "2.1", ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0
            });
        });

        app.MapGet("/signalr/connect", async (HttpContext ctx) =>
        {
            var c = Find(ctx);
            // Only the serverSentEvents transport is accepted, where a SignalR 2 server also takes
            // longPolling, foreverFrame and webSockets; the negotiate answer sets TryWebSockets to
            // false.
            if (c == null || ctx.Request.Query["transport"] != "serverSentEvents")
            {
                ctx.Response.StatusCode = c == null ? 401 : 400;
                return;
            }
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            async Task Send(string data)
            {
                await ctx.Response.WriteAsync($"data: {data}\n\n");
                await ctx.Response.Body.FlushAsync();
            }
            await Send("initialized");
            await Send(new JObject { ["C"] = $"d-{c.Id}-0", ["S"] = 1, ["M"] = new JArray() }.ToString(Formatting.None));
            try
            {
                while (true)
                {
                    // a keep-alive every 10 s, within the KeepAliveTimeout the client is told
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
                    wait.CancelAfter(TimeSpan.FromSeconds(10));
                    try
                    {
                        if (!await c.Messages.Reader.WaitToReadAsync(wait.Token)) break;
                        while (c.Messages.Reader.TryRead(out var message)) await Send(message);
                    }
                    catch (OperationCanceledException) when (!ctx.RequestAborted.IsCancellationRequested)
                    {
                        await Send("{}");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                connections.TryRemove(ctx.Request.Query["connectionToken"].ToString(), out _);
            }
        });

        app.MapGet("/signalr/start", (HttpContext ctx) =>
            Find(ctx) == null ? StandInServer.Error(401, "Not connected.") : StandInServer.Json(new JObject { ["Response"] = "started" }));

        app.MapPost("/signalr/abort", (HttpContext ctx) =>
        {
            if (connections.TryRemove(ctx.Request.Query["connectionToken"].ToString(), out var c))
                c.Messages.Writer.TryComplete();
            return Results.Ok();
        });
    }
}
