/*
 * Snapshot at one time of station states and of asset and tooling positions, with an optional
 * production count and optional operation rates. The nullable figures are left out when written
 * through RenderingResult's JSON settings.
 */
using System.Collections.Generic;

namespace TaldaZa.Models.Rendering
{
    public sealed class StatusLog
    {
        public double Time { get; set; }

        public List<StaticItemLog> Stations { get; set; } = new List<StaticItemLog>();

        public List<DynamicItemLog> Assets { get; set; } = new List<DynamicItemLog>();

        public List<DynamicItemLog> Toolings { get; set; } = new List<DynamicItemLog>();

        public int? Production { get; set; }

        public double? OperationRateOfStations { get; set; }

        public double? OperationRateOfAssets { get; set; }

        public StatusLog(double time)
        {
            Time = time;
        }
    }
}
