/*
 * Wraps an MQTT client that connects to a broker described by a dynamic settings object,
 * subscribes to a response topic, and publishes rendering requests and commands. Topics are built
 * from the configured publish prefix and the current token's user name. Initialize must run first:
 * it fills in default settings, creates the client, attaches the handlers and connects. After a
 * disconnect the client reconnects after three seconds, unless DisconnectAsync suppressed it.
 * Incoming messages are passed to ApplicationMessageReceived as a topic and a payload string.
 */
using Microsoft.AspNet.SignalR.Client;
using MQTTnet;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using TaldaZa.Models.Rendering;
using TaldaZa.Models;
using System.Net.Http;
using System.Linq;

namespace TaldaZa {
  public sealed class ReactorService {
    /// <summary>
    /// Payload of Request, serialized to JSON with Newtonsoft.Json.
    /// </summary>
    public sealed class RenderingInfo {
      public string Host_uri { get; set; }
      public string Access_token { get; set; }
      public int Project_id { get; set; }
      public ExecMode ExecMode { get; set; }
      public TaldaZa.Models.Rendering.JsonPatchDocument JsonPatchDoc { get; set; }
      public bool EnableEvent { get; set; }
    }

    readonly GDFService _svc;
    dynamic _configuration;

    IMqttClient _mqttClient;
    public event Action<string, string> ApplicationMessageReceived;
    /// <summary>
    /// Logs each incoming message, then forwards its topic and payload text to subscribers; it does
    /// no asynchronous work, so it returns a completed task.
    /// </summary>
    private Task ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg) {
      Console.WriteLine("receive: " + arg.ApplicationMessage.ConvertPayloadToString());
      if (ApplicationMessageReceived != null) {
        ApplicationMessageReceived(
            arg.ApplicationMessage.Topic,
            arg.ApplicationMessage.ConvertPayloadToString()
            );
      }
      return Task.CompletedTask;
    }

    internal ReactorService(GDFService svc) {
      _svc = svc;
    }

    readonly int maximumConcurrentCount = 10;
    /// <summary>
    /// When false, the next disconnect does not reconnect. The disconnect handler then sets it back
    /// to true, so one DisconnectAsync skips only one reconnect.
    /// </summary>
    bool reconnect = true;

    /// <summary>
    /// The client id is derived from the token's user name. A clean session is requested, so
    /// OnConnectedAsync subscribes again on every connection. A null Port is passed straight to
    /// WithTcpServer.
    /// </summary>
    async Task<bool> ConnectAsync() {
      var builder = new MqttClientOptionsBuilder()
          .WithClientId($"COSMOS-{_svc.policy.Token.UserName}")
          .WithTcpServer((string)_configuration.Host, (int?)_configuration.Port)
          .WithTlsOptions(o => o.UseTls((bool)_configuration.Tls))
          .WithCleanSession();
      // Credentials is optional; PrepareConfiguration sets it to null when it is absent.
      if (_configuration.Credentials != null) {
        builder.WithCredentials((string)_configuration.Credentials.UserName, (string)_configuration.Credentials.Password);
      }
      var options = builder.Build();
      await _mqttClient.ConnectAsync(options);
      return _mqttClient.IsConnected;
    }

    async Task DisconnectAsync() {
      // Does nothing when the client was never created or is already disconnected, so the
      // reconnect flag is only cleared when a real disconnect follows.
      if (
          _mqttClient != null
          && _mqttClient.IsConnected
          ) {
        reconnect = false;
        await _mqttClient.DisconnectAsync();
      }
    }

    async Task<bool> PublishMessageAsync(string topic, string payload) {
      // Returns false without sending when disconnected. Otherwise it publishes with QoS
      // at-least-once and no retain, and reports the broker's success status.
      if (_mqttClient.IsConnected) {
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithQualityOfServiceLevel(MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce)
            .WithRetainFlag(false)
            .Build()
            ;
        var status = await _mqttClient.PublishAsync(message);
        return status.IsSuccess;
      }
      else {
        return false;
      }
    }

    void PrepareConfiguration(dynamic configuration) {
      // Any value that is not an ExpandoObject is replaced by an empty one, so all of its settings
      // fall back to the defaults below.
      if (!(configuration is System.Dynamic.ExpandoObject)) {
        configuration = new System.Dynamic.ExpandoObject();
      }
      // A missing or null Host becomes "localhost". For example, Initialize() with no arguments
      // stores Host = null and Port = null, so it ends up connecting to localhost.
      if (!((IDictionary<string, object>)configuration).ContainsKey("Host")
          || (configuration.Host == null)
          ) {
        configuration.Host = "localhost";
      }
      if (!((IDictionary<string, object>)configuration).ContainsKey("Port")) {
        configuration.Port = null;
      }
      if (!((IDictionary<string, object>)configuration).ContainsKey("Tls")) {
        configuration.Tls = false;
      }
      if (!((IDictionary<string, object>)configuration).ContainsKey("Credentials")) {
        configuration.Credentials = null;
      }
      // The default subscription "response/#" matches every topic under "response".
      if (!((IDictionary<string, object>)configuration).ContainsKey("Subscribe")) {
        configuration.Subscribe = "response/#";
      }
      if (!((IDictionary<string, object>)configuration).ContainsKey("Publish")) {
        configuration.Publish = "request";
      }

      _configuration = configuration;
    }

    /// <summary>
    /// 接続設定を行い
    /// MQTTクライアントを初期化して接続する。
    /// </summary>
    /// <param name="host">Hostのドメイン</param>
    /// <param name="port">（省略可）Hostで指定されているポート番号を上書き</param>
    public async Task<bool> Initialize(string host=null, int? port=null) {
      dynamic configuration = new System.Dynamic.ExpandoObject();
      configuration.Host = host;
      configuration.Port = port;
      return await Initialize(configuration);
    }
    /// <summary>
    /// 接続設定を行い
    /// MQTTクライアントを初期化して接続する。
    /// </summary>
    /// <param name="configuration">MQTT接続設定情報</param>
    public async Task<bool> Initialize(dynamic configuration) {
      PrepareConfiguration(configuration);
      var factory = new MqttClientFactory();
      // Each call creates a new client. The handlers are attached before connecting, so the first
      // connection also triggers the subscription.
      _mqttClient = factory.CreateMqttClient();
      _mqttClient.ApplicationMessageReceivedAsync += ApplicationMessageReceivedAsync;
      _mqttClient.ConnectedAsync += OnConnectedAsync;
      _mqttClient.DisconnectedAsync += async e => {
        Console.WriteLine("MQTT client disconnected.");
        if (reconnect) {
          // Waits three seconds, then makes a single connect attempt.
          await Task.Delay(TimeSpan.FromSeconds(3));
          await ConnectAsync();
        }
        reconnect = true;
      };
      return await ConnectAsync();
    }

    async Task OnConnectedAsync(MqttClientConnectedEventArgs e) {
      var factory = new MqttTopicFilterBuilder();
      var topicFilter =
        factory.WithTopic((string)_configuration.Subscribe)
        .Build();
      Console.WriteLine("MQTT client connected.");
      var status =
        await _mqttClient.SubscribeAsync(topicFilter);
      // Only one filter is subscribed, so the first result code is the only one.
      Console.WriteLine("Subscribe response: " + status.Items.First().ResultCode);
    }

    public async Task<string> Request(Project project, ExecMode execMode = ExecMode.Rendering, JsonPatchDocument patches = null, bool enableEvent = false) {
      var info = new RenderingInfo {
        Host_uri = $"{_svc.projectUri.Scheme}://{_svc.projectUri.Host}{(_svc.projectUri.IsDefaultPort ? "":$":{_svc.projectUri.Port}")}",
        Project_id = int.Parse(_svc.projectUri.AbsolutePath.Split('/').Last()),
        Access_token = _svc.policy.Token.ToRawString(),
        ExecMode = execMode,
        JsonPatchDoc = patches,
        EnableEvent = enableEvent,
      };
      // Publishes to "{Publish}/render/{project}/{user}" and returns "" on success or null on
      // failure.
      return await PublishMessageAsync($"{_configuration.Publish}/render/{project.Name}/{_svc.policy.Token.UserName}", JsonConvert.SerializeObject(info)) ? "" : null;
    }

    public async Task<bool> Command(string command, string id = null, int? seq = null) {
      // Builds "{Publish}/{command}/{user}", appending id and then seq when given, and publishes
      // it with a null payload; with only seq given, "/seq" follows the user name directly.
      string topic = $"{_configuration.Publish}/{command}/{_svc.policy.Token.UserName}";
      if (id != null) {
        topic += $"/{id}";
      }
      if (seq != null) {
        topic += $"/{seq}";
      }
      return await PublishMessageAsync(topic, null);
    }
  }
}
