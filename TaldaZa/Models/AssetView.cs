/*
 * Holds a name and description plus one referenced asset, which can be a Process, Port or Node. In
 * JSON the asset is stored as its Gid string, not as an object. The object is attached afterwards
 * through Asset, and Type is worked out from whatever object is attached.
 */
using Newtonsoft.Json;
using System;

namespace TaldaZa.Models
{
    public sealed class AssetView
    {
        public enum AssetType
        {
            None = -1,

            Process,

            Port,

            Node,

            Member
        }

        public string Name { get; set; }
        public string Desc { get; set; }

        /// <summary>
        /// Type is computed from the attached object on every read, so it shows None until Asset is
        /// assigned, even when a Gid string was loaded.
        /// </summary>
        [JsonIgnore]
        public AssetType Type => asset == null ? AssetType.None :
                                 asset is Process ? AssetType.Process :
                                 asset is Port ? AssetType.Port :
                                 asset is Node ? AssetType.Node :
                                 AssetType.None;
        /// <summary>
        /// Serialized under the key "Asset". It returns the attached object's Gid and falls back to
        /// the raw string read from JSON when no recognized object is attached, so an unresolved
        /// reference survives a save and reload.
        /// </summary>
        [JsonProperty(nameof(Asset))]
        internal string AssetValue
        {
            get
            {
                return (Asset as Process)?.Gid ??
                       (Asset as Port)?.Gid ??
                       (Asset as Node)?.Gid ??
                       assetValue;
            }
            set
            {
                assetValue = value;
            }
        }

        [JsonIgnore, EditRule(ReferOnly = true, ObjectType = new Type[] { typeof(Process), typeof(Port), typeof(Node) })]
        public object Asset
        {
            get => asset;
            set
            {
                // The check compares exact runtime types. Any other value is ignored without an
                // error and the previous asset stays in place, while null clears it.
                var type = value?.GetType();
                if (type == null || type == typeof(Process) || type == typeof(Port) || type == typeof(Node))
                { asset = value; }
            }
        }
        private string assetValue;
        private object asset;


        [JsonConstructor]
        internal AssetView() { }

        public AssetView(string name, string desc = null) : this()
        {
            Name = name;

            if (!string.IsNullOrEmpty(desc))
            { Desc = desc; }
        }
    }
}
