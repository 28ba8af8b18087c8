
/*
 * Snapshot of one moving item: coordinates, an optional angle, owner, personal id and optional
 * status, added to the base Id and Name.
 */
namespace TaldaZa.Models.Rendering
{
    public sealed class DynamicItemLog : BaseInfo
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double? Angle { get; set; }

        public string Owner { get; set; }

        public string PersonalId { get; set; }

        public int? Status { get; set; }

        public DynamicItemLog(string id, string name) : base(id, name)
        {
        }

    }
}
