
/*
 * Records one item instance's route from a start process and station to an end process and
 * station. It keeps their ids, names and layout ids, plus start and end times.
 */
namespace TaldaZa.Models.Rendering
{
    public sealed class LeadTimeInfo
    {
        public string InstanceId { get; set; }

        public string ProductName { get; set; }

        public string StartProcessId { get; set; }

        public string StartProcessName { get; set; }

        public string StartLayoutId { get; set; }

        public string StartStationId { get; set; }

        public string StartStationName { get; set; }

        public string EndProcessId { get; set; }

        public string EndProcessName { get; set; }

        public string EndLayoutId { get; set; }

        public string EndStationId { get; set; }

        public string EndStationName { get; set; }

        public double Starttime { get; set; }

        public double Endtime { get; set; }
    }
}
