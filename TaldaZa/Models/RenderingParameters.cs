/*
 * Optional numeric run settings, each null when unset; Seed is never written to or read from JSON.
 */
using Newtonsoft.Json;

namespace TaldaZa.Models
{
    public sealed class RenderingParameters
    {
        public int? StartTime { get; set; }

        public int? Period { get; set; }

        public int? Sampling { get; set; }

        public int? DataInterval { get; set; }

        [JsonIgnore]
        public int? Seed { get; set; }

        public int? CurrentTime { get; set; }
    }
}
