/*
 * Rendering result types: JsonPatchDocument is a list of JsonDiffPatch patch operations,
 * StaticItemLog passes an id and a name to its BaseInfo base, and the other info and log classes
 * declare no members.
 */
using System.Collections.Generic;

namespace TaldaZa.Models.Rendering
{
    public sealed class JsonPatchDocument : List<JsonDiffPatchDotNet.Formatters.JsonPatch.Operation>
    {
    }

    public sealed class StaticItemLog : BaseInfo
    {
        public StaticItemLog(string id, string name) : base(id, name)
        {
        }
    }

    public sealed class LayoutInfo
    {
    }

    public sealed class PartFlowLog
    {
    }

    public sealed class OrderInfo
    {
    }

    public sealed class ProductInfo
    {
    }

    public sealed class StationInfo
    {
    }

    public sealed class AssetInfo
    {
    }

    public sealed class ProcessInfo
    {
    }

    public sealed class ToolingInfo
    {
    }
}
