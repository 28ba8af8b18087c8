/*
 * Groups the part snapshots taken at one time; the list starts empty and callers fill it.
 */
using System.Collections.Generic;

namespace TaldaZa.Models.Rendering
{
    public sealed class PartLog
    {
        public double Time { get; set; }

        public List<DynamicItemLog> Parts { get; set; } = new List<DynamicItemLog>();

        public PartLog(double time)
        {
            Time = time;
        }
    }
}
