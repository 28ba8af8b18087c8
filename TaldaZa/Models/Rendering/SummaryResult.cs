/*
 * Holds the run's summary tables: order infos, a time list, per-key maps for products, station
 * statuses and asset statuses, process and tooling lists, and activity statuses keyed by string.
 * Every collection starts empty, and RenderingResult's resolver omits each one while it stays
 * empty.
 */
using System.Collections.Generic;

namespace TaldaZa.Models.Rendering
{
    public sealed class SummaryResult
    {
        public List<OrderInfo> OrderInfos { get; set; } = new List<OrderInfo>();

        public List<double> Times { get; set; } = new List<double>();

        public Dictionary<string, ProductInfo> Products { get; set; } = new Dictionary<string, ProductInfo>();

        public Dictionary<string, StationInfo> StationStatuses { get; set; } = new Dictionary<string, StationInfo>();

        public Dictionary<string, AssetInfo> AssetStatuses { get; set; } = new Dictionary<string, AssetInfo>();

        public List<ProcessInfo> Processes { get; set; } = new List<ProcessInfo>();

        public List<ToolingInfo> Toolings { get; set; } = new List<ToolingInfo>();

        public Dictionary<string, List<string>> StatusesOfActivity { get; set; } = new Dictionary<string, List<string>>();
    }
}
