/*
 * Describes one part transport task, with a part id, a worktime and optional quantity bounds,
 * serialized through Newtonsoft.
 */
using Newtonsoft.Json;

namespace PlugInAgentLibrary
{
    public sealed class PlugInTransportWork
    {

        [JsonProperty]
        public string PartId { get; private set; }

        [JsonProperty]
        public double Worktime { get; private set; }

        /// <summary>
        /// Quantity and its bounds are nullable, so a missing value stays null instead of becoming
        /// zero.
        /// </summary>
        [JsonProperty]
        public int? Quantity { get; private set; }
        [JsonProperty]
        public int? MinQuantity { get; private set; }
        [JsonProperty]
        public int? MaxQuantity { get; private set; }

        [JsonProperty]
        public int TargetQuantity { get; private set; }

        public PlugInTransportWork(string id, double worktime, int? quantity, int? min, int? max)
        {
            PartId = id;
            Worktime = worktime;
            Quantity = quantity;
            MinQuantity = min;
            MaxQuantity = max;
            // The constructor always sets TargetQuantity to zero, and its setter is private.
            TargetQuantity = 0;
        }
    }
}
