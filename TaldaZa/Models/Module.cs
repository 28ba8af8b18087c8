/*
 * Describes a module placed in a project at X/Y with a set of asset mappings. References to its
 * Project and Layout are saved as integers and resolved lazily: Layout is looked up from the
 * parent's Layouts list the first time it is read. Adding a Mapping to Mappings sets that
 * mapping's back-reference to this module. Mapping in turn resolves its AssetView by name through
 * that module's Project.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace TaldaZa.Models
{
    public sealed class Module
    {
        internal Project Parent { get; set; } = null;
        public string Name { get; set; } = null;
        public string Desc { get; set; } = null;

        [JsonProperty(nameof(Project))]
        internal int ProjectValue
        {
            // Writes the referenced project's Id, or the value read from JSON (default -1) when no
            // project is attached.
            get => Project?.Id ?? projectValue;
            set => projectValue = value;
        }

        [JsonProperty(nameof(Layout))]
        internal int LayoutValue
        {
            // Writes the attached layout's position in the parent's Layouts, or the stored value
            // when no layout or parent is present. A layout missing from the list yields -1 from
            // IndexOf.
            get => layout == null ? layoutValue : (Parent?.Layouts.IndexOf(layout) ?? layoutValue);
            set => layoutValue = value;
        }

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Project Project { get; set; } = null;

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Layout Layout
        {
            get
            {
                // Resolution runs only while layout is null and Parent is set. With LayoutValue 2
                // and three layouts, it caches Layouts[2]. With only two layouts, it resets the
                // index to -1 and returns null.
                if (layout == null && Parent != null)
                {
                    if (LayoutValue > -1 && Parent.Layouts.Count > LayoutValue)
                    {
                        layout = Parent.Layouts[LayoutValue];
                    }
                    else { LayoutValue = -1; }
                }
                return layout;
            }
            set
            {
                layout = value;
            }
        }

        public double X { get; set; } = 0.0;
        public double Y { get; set; } = 0.0;
        public ObservableCollection<Mapping> Mappings { get; internal set; } = new ObservableCollection<Mapping>();
        public bool Enabled { get; set; } = true;

        private int projectValue = -1;
        private int layoutValue = -1;
        private Layout layout = null;

        [JsonConstructor]
        internal Module()
        {
            // The back-link must exist before mappings resolve their View, because the lookup goes
            // through Module.Project.
            Mappings.CollectionChanged += Mappings_CollectionChanged;
        }

        private void Mappings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Only Add is handled, so removed mappings keep their link to this module.
                foreach (Mapping item in e.NewItems)
                { item.Module = this; }
            }
        }

        public Module(string name, string desc = null) : this()
        {
            Name = name;

            if (!string.IsNullOrEmpty(desc))
            { Desc = desc; }
        }
    }

    public sealed class Mapping
    {
        public enum MappingType
        {
            Equal,

            Inbound,

            Outbound
        }

        public MappingType Type { get; set; } = MappingType.Equal;

        [JsonProperty(nameof(Asset))]
        internal string AssetValue
        {
            get
            {
                // Returns the attached asset's Gid, or the raw string loaded from JSON when no
                // recognized object is attached.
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
                var type = value?.GetType();
                // Only exact Process, Port or Node types or null are accepted. Anything else is
                // ignored and the previous asset is kept.
                if (type == null || type == typeof(Process) || type == typeof(Port) || type == typeof(Node))
                { asset = value; }
            }
        }

        [JsonProperty(nameof(View))]
        internal string ViewValue
        {
            // The view is saved by name. The loaded name is kept until a view object is assigned.
            get => view?.Name ?? viewValue;
            set => viewValue = value;
        }

        [JsonIgnore]
        public AssetView View
        {
            // Without an assigned view, the lookup by stored name runs on each read and is not
            // cached. It returns null when there is no module, no project or no match.
            get => view ?? Module?.Project?.AssetViews.FirstOrDefault(x => x.Name == viewValue);
            set => view = value;
        }

        public string[] Items { get; set; }

        internal Module Module;
        private string assetValue;
        private object asset;
        private string viewValue;
        private AssetView view = null;
    }
}
