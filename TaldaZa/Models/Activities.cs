/*
 * Three activity records tie a project's parts together: StationActivity puts a process at a
 * station, ToolingActivity counts a tooling, and TransportActivity links a process at a station to
 * a next process at a next station. Each link is kept twice: once as an object reference that
 * Newtonsoft.Json ignores, and once as an internal property that Json.NET writes under the
 * reference's own name, holding a Gid, a product Name or a tooling Index. Each such getter reads
 * the reference when one is set and otherwise the value last read from JSON. A deserialized record
 * therefore keeps its ids while its references stay null. Extended keeps free-form data per key as
 * ExpandoObject objects.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
    /// <summary>
    /// Holds one process-at-station pairing, an optional product, the toolings used, and two plain
    /// serialized numbers, Dispersion and Defectives.
    /// </summary>
    public sealed class StationActivity
    {
        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Process Process { get; set; }

        string processValue;

        [JsonProperty(nameof(Process))]
        internal string ProcessValue
        {
            // Example: with Process set, its Gid is written; with Process null and "P1" read from
            // JSON, "P1" is written back, so an unresolved record round-trips unchanged.
            get { return Process?.Gid ?? processValue; }
            set { processValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Station Station { get; set; }

        string stationValue;

        [JsonProperty(nameof(Station))]
        internal string StationValue
        {
            get { return Station?.Gid ?? stationValue; }
            set { stationValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Product Product { get; set; }

        string productValue;

        [JsonProperty(nameof(Product))]
        internal string ProductValue
        {
            // Products are written by Name, where processes and stations use Gid, so renaming a
            // product changes what is saved for it.
            get { return Product?.Name ?? productValue; }
            set { productValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, ObjectType = new[] { typeof(WorkingHourGroup), typeof(Member) })]
        public ObservableCollection<object> Assignments { get; internal set; } = new ObservableCollection<object>();

        [JsonProperty("Assignments")]
        internal string AssignmentsValue { get; set; }

        [JsonProperty]
        public ObservableCollection<ToolingActivity> ToolingActivities { get; internal set; } = new ObservableCollection<ToolingActivity>();

        public double Dispersion { get; set; }

        public double Defectives { get; set; }

        [JsonProperty("Extended")]
        internal Dictionary<string, ExpandoObject> ExtendedValue { get; set; } = new Dictionary<string, ExpandoObject>();

        /// <summary>
        /// Json.NET builds through this parameterless constructor and then fills the serialized
        /// properties, so every JsonIgnore reference stays null.
        /// </summary>
        [JsonConstructor]
        internal StationActivity()
        {
        }

        public StationActivity(Process process, Station station, Product product = null)
        {
            Process = process;
            Station = station;
            Product = product;
        }
    }

    public sealed class ToolingActivity
    {
        [JsonIgnore, EditRule(ReferOnly = true)]
        public Tooling Tooling { get; set; }

        /// <summary>
        /// -1 is what ToolingIndex writes when no Tooling is set and no index was read.
        /// </summary>
        int toolingIndex = -1;

        [JsonProperty(nameof(Tooling))]
        internal int ToolingIndex
        {
            get { return Tooling?.Index ?? toolingIndex; }
            set { toolingIndex = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, ObjectType = new[] { typeof(WorkingHourGroup), typeof(Member) })]
        public ObservableCollection<object> Assignments { get; internal set; } = new ObservableCollection<object>();

        [JsonProperty("Assignments")]
        internal string AssignmentsValue { get; set; }

        public int Quantity { get; set; }

        [JsonProperty("Extended")]
        internal Dictionary<string, ExpandoObject> ExtendedValue { get; set; } = new Dictionary<string, ExpandoObject>();

        [JsonConstructor]
        internal ToolingActivity()
        {
        }

        /// <summary>
        /// quantity defaults to 1 when left out.
        /// </summary>
        public ToolingActivity(Tooling tooling, int quantity = 1)
        {
            Tooling = tooling;
            Quantity = quantity;
        }
    }

    public sealed class TransportActivity
    {
        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Product Product { get; set; }

        string productValue;

        [JsonProperty(nameof(Product))]
        internal string ProductValue
        {
            get { return Product?.Name ?? productValue; }
            set { productValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Station Station { get; set; }

        string stationValue;

        [JsonProperty(nameof(Station))]
        internal string StationValue
        {
            get { return Station?.Gid ?? stationValue; }
            set { stationValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Process Process { get; set; }

        string processValue;

        [JsonProperty(nameof(Process))]
        internal string ProcessValue
        {
            get { return Process?.Gid ?? processValue; }
            set { processValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Station NextStation { get; set; }

        string nextStationValue;

        [JsonProperty(nameof(NextStation))]
        internal string NextStationValue
        {
            get { return NextStation?.Gid ?? nextStationValue; }
            set { nextStationValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Process NextProcess { get; set; }

        string nextProcessValue;

        [JsonProperty(nameof(NextProcess))]
        internal string NextProcessValue
        {
            get { return NextProcess?.Gid ?? nextProcessValue; }
            set { nextProcessValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true, ObjectType = new[] { typeof(WorkingHourGroup), typeof(Member) })]
        public ObservableCollection<object> Assignments { get; internal set; } = new ObservableCollection<object>();

        [JsonProperty("Assignments")]
        internal string AssignmentsValue { get; set; }

        [JsonProperty("Extended")]
        internal Dictionary<string, ExpandoObject> ExtendedValue { get; set; } = new Dictionary<string, ExpandoObject>();

        [JsonConstructor]
        internal TransportActivity()
        {
        }

        /// <summary>
        /// Arguments go process then station for the start, then the same pair for the next stop,
        /// with the product optional and last.
        /// </summary>
        public TransportActivity(Process process, Station station, Process nextProcess, Station nextStation, Product product = null)
        {
            Process = process;
            Station = station;
            NextProcess = nextProcess;
            NextStation = nextStation;
            Product = product;
        }
    }
}
