/*
 * Collects what a rendering run produces, from logs and layouts to summary figures, and turns it
 * into JSON. Progress goes to subscribers through MessageReceived, and Cancel signals the internal
 * token source that running code can observe. All serialization passes through one helper that
 * drops nulls, camel-cases names and uses a custom resolver. That resolver omits empty collections
 * and zero timings, so the same rules apply to a full dump and to each log written alone by
 * WriteLogAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TaldaZa.Models.Rendering
{
    public class RenderingResult
    {
        public ExecMode ExecMode { get; private set; }

        public int Seed { get; private set; }

        /// <summary>
        /// One event-args instance is reused for every notification, so a handler that keeps the
        /// reference later sees it overwritten. Copy Time and RunningStatus if they are needed
        /// after the handler returns.
        /// </summary>
        private RenderingEventArgs args = new RenderingEventArgs();

        public event EventHandler<RenderingEventArgs> MessageReceived;

        internal void NotifyMessageReceived(double time = 0d)
        {
            args.Time = time;
            // The status is copied from RunningStatus at the moment of the call, so set
            // RunningStatus before notifying.
            args.RunningStatus = RunningStatus;
            MessageReceived?.Invoke(this, args);
        }

        public RunningStatus RunningStatus { get; set; }

        public string Message { get; set; }

        public double ConvertTime { get; set; }

        public double RenderingTime { get; set; }

        public string Project { get; set; }


        public Dictionary<string, List<PartLog>> PartLogs { get; set; } = new Dictionary<string, List<PartLog>>();

        public Dictionary<string, List<StatusLog>> StatusLogs { get; set; } = new Dictionary<string, List<StatusLog>>();

        public List<LayoutInfo> Layouts { get; set; } = new List<LayoutInfo>();

        public SummaryResult Summary { get; set; } = new SummaryResult();

        public Dictionary<string, Dictionary<string, List<PartFlowLog>>> FlowLogs { get; set; } = new Dictionary<string, Dictionary<string, List<PartFlowLog>>>();

        public List<LeadTimeInfo> LeadTimes { get; set; } = new List<LeadTimeInfo>();

        public BaseResult BaseResult { get; set; }

        public Dictionary<string, string[]> PartIdTable { get; set; } = new Dictionary<string, string[]>();

        public Dictionary<string, string[]> IntermidiateProductTable { get; set; } = new Dictionary<string, string[]>();

        public Dictionary<string, List<string>> Warnnings { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Internal field rather than public property, so it is not written to JSON; Cancel only
        /// requests cancellation, and code holding its token decides when to stop.
        /// </summary>
        internal CancellationTokenSource cts = new CancellationTokenSource();


		// constructor

		public RenderingResult(ExecMode execMode = ExecMode.Minimum)
        {
            ExecMode = execMode;
        }

        // 乱数の初期化を記録
        internal void SetSeed(int seed)
        {
            Seed = seed;
        }

        // 処理を中断
        public void Cancel()
        {
            cts.Cancel();
        }

        // Serialize
        public string ToJson()
        {
            return ToJson(this);
        }

        // ログを出力
        public async Task<bool> WriteLogAsync(Stream stream, LogMode mode)
        {
            // PartLogs, StatusLogs, FlowLogs and LeadTimes each write just that collection; any
            // other mode writes the whole result.
            var json = ToJson(mode == LogMode.PartLogs ? PartLogs
                            : mode == LogMode.StatusLogs ? StatusLogs
                            : mode == LogMode.FlowLogs ? FlowLogs
                            : mode == LogMode.LeadTimes ? LeadTimes
                            : (object)this);
            // UTF-8 without a byte-order mark, a 4096-character buffer, and leaveOpen true.
            // Disposing the writer therefore flushes the text but leaves the caller's stream open.
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            {
                await writer.WriteAsync(json);
            }
            // Returns true once the write completes; failures surface as exceptions from the
            // await.
            return true;
        }

        string ToJson(object value)
        {
            // Output format
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings
            {
                // Exclude nulls when serializing
                NullValueHandling = NullValueHandling.Ignore,

                ContractResolver = new RenderingResultContractResolver()
            });
        }

        sealed class RenderingResultContractResolver : CamelCasePropertyNamesContractResolver
        {
            protected sealed override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                // The base resolver has already camel-cased the name, so the checks below compare
                // camel-case strings. Renaming a property without updating its string makes it
                // serialize unconditionally.
                var property = base.CreateProperty(member, memberSerialization);

                if (property.DeclaringType == typeof(RenderingResult))
                {
                    // Timings are written only when positive and the listed collections only when
                    // non-empty. For example, a result with ConvertTime 0 and no PartLogs omits
                    // both keys, and every other property falls through to true.
                    property.ShouldSerialize = instance =>
                        property.PropertyName == "convertTime" ? ((RenderingResult)instance).ConvertTime > 0 :
                        property.PropertyName == "renderingTime" ? ((RenderingResult)instance).RenderingTime > 0 :
                        property.PropertyName == "partLogs" ? ((RenderingResult)instance).PartLogs.Count > 0 :
                        property.PropertyName == "statusLogs" ? ((RenderingResult)instance).StatusLogs.Count > 0 :
                        property.PropertyName == "flowLogs" ? ((RenderingResult)instance).FlowLogs.Count > 0 :
                        property.PropertyName == "leadTimes" ? ((RenderingResult)instance).LeadTimes.Count > 0 :
                        property.PropertyName == "partIdTable" ? ((RenderingResult)instance).PartIdTable.Count > 0 :
                        property.PropertyName == "intermidiateProductTable" ? ((RenderingResult)instance).IntermidiateProductTable.Count > 0 :
                        property.PropertyName == "warnnings" ? ((RenderingResult)instance).Warnnings.Count > 0 :
                        true;
                }
                else if (property.DeclaringType == typeof(SummaryResult))
                {
                    // Same pattern for the summary: each listed collection is omitted while empty,
                    // and any other SummaryResult property is always written.
                    property.ShouldSerialize = instance =>
                        property.PropertyName == "orderInfos" ? ((SummaryResult)instance).OrderInfos.Count > 0 :
                        property.PropertyName == "times" ? ((SummaryResult)instance).Times.Count > 0 :
                        property.PropertyName == "products" ? ((SummaryResult)instance).Products.Count > 0 :
                        property.PropertyName == "stationStatuses" ? ((SummaryResult)instance).StationStatuses.Count > 0 :
                        property.PropertyName == "assetStatuses" ? ((SummaryResult)instance).AssetStatuses.Count > 0 :
                        property.PropertyName == "processes" ? ((SummaryResult)instance).Processes.Count > 0 :
                        property.PropertyName == "toolings" ? ((SummaryResult)instance).Toolings.Count > 0 :
                        property.PropertyName == "statusesOfActivity" ? ((SummaryResult)instance).StatusesOfActivity.Count > 0 :
                        true;
                }

                return property;
            }
        }
    }
}
