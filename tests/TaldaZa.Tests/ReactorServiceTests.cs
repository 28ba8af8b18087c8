/*
 * Tests the session's reactor client against a real MQTT broker on a loopback port. The broker
 * records each client connect and subscription as a string. A watcher client subscribed to every
 * topic records what the session publishes and can publish replies back. Broker events and
 * messages arrive on other threads, so each check polls these queues with StandIn.Eventually. The
 * tests cover command and render-request topics and payloads, reconnecting after a broker restart,
 * configuring through a dynamic object, and failing when no broker answers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MQTTnet;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaldaZa.Models.Rendering;
using Xunit;

namespace TaldaZa.Tests;

public class ReactorServiceTests
{
    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused port. The listener is stopped
    /// at once so the broker can bind that port next.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // a real MQTT broker (MQTTnet's server) on a loopback port
    static async Task<MqttServer> StartBroker(int port, ConcurrentQueue<string> events)
    {
        var factory = new MqttServerFactory();
        var options = factory.CreateServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build();
        var broker = factory.CreateMqttServer(options);
        // TrimEnd drops the trailing space when a client connects without a user name, so such an
        // entry ends with the client id.
        broker.ClientConnectedAsync += e => { events.Enqueue($"connected {e.ClientId} {e.UserName}".TrimEnd()); return Task.CompletedTask; };
        broker.ClientSubscribedTopicAsync += e => { events.Enqueue($"subscribed {e.ClientId} {e.TopicFilter.Topic}"); return Task.CompletedTask; };
        await broker.StartAsync();
        return broker;
    }

    // a second client that sees the requests and answers on the response topics
    static async Task<IMqttClient> StartWatcher(int port, ConcurrentQueue<(string, string)> watched)
    {
        var watcher = new MqttClientFactory().CreateMqttClient();
        watcher.ApplicationMessageReceivedAsync += e => { watched.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString())); return Task.CompletedTask; };
        await watcher.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).WithClientId("watcher").Build());
        // The multi-level wildcard lets the watcher see every topic, including the session's own
        // requests.
        await watcher.SubscribeAsync("#");
        return watcher;
    }

    [Fact]
    public async Task CommandsAndRequestsGoThroughTheBroker()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("alice");
        var s = new SampleProject(svc, "Line");
        Assert.True(await svc.UpdateAsync(s.Project));
        var port = FreePort();
        var events = new ConcurrentQueue<string>();
        var broker = await StartBroker(port, events);
        var watched = new ConcurrentQueue<(string, string)>();
        var watcher = await StartWatcher(port, watched);

        var received = new ConcurrentQueue<(string, string)>();
        svc.ReactorService.ApplicationMessageReceived += (topic, payload) => received.Enqueue((topic, payload));
        Assert.True(await svc.ReactorService.Initialize("127.0.0.1", port));
        // Nothing is sent until the broker has recorded the subscription to the response topics,
        // so the reply published below cannot arrive before the session listens.
        await StandIn.Eventually(() => events.Contains("subscribed COSMOS-alice response/#"));

        // The topic is the request root, the command, the login name, then each argument in order.
        // Stop with 7 and 2 gives the topic awaited on the next line.
        Assert.True(await svc.ReactorService.Command("stop", "7", 2));
        await StandIn.Eventually(() => watched.Any(x => x.Item1 == "request/stop/alice/7/2"));
        await watcher.PublishStringAsync("response/render/Line/alice", "done");
        await StandIn.Eventually(() => received.Contains(("response/render/Line/alice", "done")));
        // The session subscribes only to response topics, so its own requests, though routed by
        // the broker, never reach its handler.
        Assert.DoesNotContain(received, x => x.Item1.StartsWith("request/"));

        var changed = s.Project.Clone();
        changed.ProductionProcesses[0].Processes[0].Worktime = 99;
        var patches = JsonConvert.DeserializeObject<JsonPatchDocument>(s.Project.CreatePatchDoc(changed));
        await svc.ReactorService.Request(s.Project, ExecMode.Minimum, patches, true);
        await StandIn.Eventually(() => watched.Any(x => x.Item1 == "request/render/Line/alice"));
        // The payload is JSON with the server address minus its trailing slash, the project id,
        // the access token, the mode as a number, the event flag and a single replace operation
        // for the changed worktime.
        var info = JObject.Parse(watched.First(x => x.Item1 == "request/render/Line/alice").Item2);
        Assert.Equal(server.Address.TrimEnd('/'), (string)info["Host_uri"]);
        Assert.Equal(s.Project.Id, (int)info["Project_id"]);
        Assert.Equal(svc.policy.Token.Access_token, (string)info["Access_token"]);
        Assert.Equal((int)ExecMode.Minimum, (int)info["ExecMode"]);
        Assert.True((bool)info["EnableEvent"]);
        var operation = (JObject)((JArray)info["JsonPatchDoc"]).Single();
        Assert.Equal("replace", (string)operation["op"]);
        Assert.Equal("/productionProcesses/0/processes/0/worktime", (string)operation["path"]);
        Assert.Equal(99, (int)operation["value"]);

        // the broker goes away and comes back: the client connects again
        await broker.StopAsync();
        broker.Dispose();
        // Clearing the events makes the next wait match only a subscription to the new broker.
        // This shows that the session reconnected and subscribed again without being asked.
        events.Clear();
        broker = await StartBroker(port, events);
        await StandIn.Eventually(() => events.Contains("subscribed COSMOS-alice response/#"));
        // The first watcher lost its connection with the old broker, so a new one is started; both
        // append to the same queue.
        watcher = await StartWatcher(port, watched);
        Assert.True(await svc.ReactorService.Command("again"));
        await StandIn.Eventually(() => watched.Any(x => x.Item1 == "request/again/alice"));
        await broker.StopAsync();
        broker.Dispose();
    }

    [Fact]
    public async Task ConfigurationSetsTopicsCredentialsAndTls()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("alice");
        var port = FreePort();
        var events = new ConcurrentQueue<string>();
        var broker = await StartBroker(port, events);
        var watched = new ConcurrentQueue<(string, string)>();
        await StartWatcher(port, watched);

        // Subscribe and Publish replace the default response and request roots, and the
        // credentials' user name is the one the broker reports on connect.
        dynamic configuration = new System.Dynamic.ExpandoObject();
        configuration.Host = "127.0.0.1";
        configuration.Port = port;
        configuration.Subscribe = "answers/#";
        configuration.Publish = "ask";
        dynamic credentials = new System.Dynamic.ExpandoObject();
        credentials.UserName = "reactor";
        credentials.Password = "secret";
        configuration.Credentials = credentials;
        // The cast is needed because a call with a dynamic argument is bound at run time and
        // returns dynamic.
        Assert.True(await (Task<bool>)svc.ReactorService.Initialize(configuration));
        await StandIn.Eventually(() => events.Contains("connected COSMOS-alice reactor") && events.Contains("subscribed COSMOS-alice answers/#"));
        Assert.True(await svc.ReactorService.Command("status"));
        // With Publish set, the command topic starts with that root instead of request.
        await StandIn.Eventually(() => watched.Any(x => x.Item1 == "ask/status/alice"));

        // TLS asked for: no plain connection to a broker that does not speak it
        configuration.Tls = true;
        var other = await server.LoginAsync("bob");
        // The broker speaks plain TCP only, so asking for TLS makes Initialize throw instead of
        // connecting.
        await Assert.ThrowsAnyAsync<Exception>(() => (Task<bool>)other.ReactorService.Initialize(configuration));
        await broker.StopAsync();
        broker.Dispose();
    }

    [Fact]
    public async Task NoBrokerNoConnection()
    {
        await using var server = await StandIn.StartAsync();
        var svc = await server.LoginAsync("carol");
        dynamic configuration = new System.Dynamic.ExpandoObject();
        configuration.Host = "127.0.0.1";
        configuration.Port = FreePort();
        // No broker listens on the free port, so Initialize throws, and a later Command returns
        // false rather than throwing.
        await Assert.ThrowsAnyAsync<Exception>(() => (Task<bool>)svc.ReactorService.Initialize(configuration));
        Assert.False(await svc.ReactorService.Command("status"));
    }
}
