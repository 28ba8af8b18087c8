
/*
 * Carries the state used to replan a run: a mode, the count of production already started, the
 * current time, and snapshots per process and per station. The nested ExecMode, Process, Part and
 * Station types shadow same-named types inside this class, so references here mean the nested
 * ones.
 */
namespace TaldaZa.Models
{
    sealed class ReplanCondition
    {
        public enum ExecMode
        {
            Any = 0,
            Minimum = 100,
            Materialflow = 101,
            DeviceStatus = 102,
            InputTime = 103,
            Gantt = 104,
            GXfindi = 105,
            Debug = 106,
            Reschedule = 107,
            Detail = 200,
        }

        public ExecMode Mode;

        public int StartedProductionCount;

        public double CurrentTime;


        public Process[] ProcessItems;

        public Station[] StationItems;


        /// <summary>
        /// Each process lists its placements. Each placement records a station id, in and out
        /// parts, an executed count, optional running times and device lists.
        /// </summary>
        public sealed class Process
        {
            public string ID;

            public Placement[] Placements;
        }

        public sealed class Placement
        {
            public string StationID;

            public Part[] InParts;

            public Part[] OutParts;

            public int ExecutedCount;

            public double?[] RunningTimes;

            public string[][] Devices;
        }

        public sealed class Part
        {
            public string ID;

            public int[] SerialNumber;

            public int? LotNo;
        }

        public sealed class Station
        {
            public string ID;

            public bool Available;

            public string LastProcessID;
        }
    }
}
