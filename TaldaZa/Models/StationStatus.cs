/*
 * Describes the starting state of one station: its inventories, assigned toolings, and time ranges
 * in which work is prohibited. The station is written by Id through StationValue. Toolings are
 * checked as they are added and rejected when not valid.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
    public sealed class StationStatus
    {
        string stationValue;

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
        public Station Station { get; set; }

        [JsonProperty(nameof(Station))]
        internal string StationValue
        {
            get { return Station?.Id ?? stationValue; }
            set { stationValue = value; }
        }

        public ObservableCollection<Inventory> Inventories { get; internal set; } = new ObservableCollection<Inventory>();

        int[] toolingsValue;

        [JsonIgnore]
        public ObservableCollection<Tooling> Toolings { get; internal set; } = new ObservableCollection<Tooling>();

        [JsonProperty(nameof(Toolings))]
        internal int[] ToolingsValue
        {
            // Unlike the other value properties, this is not derived from the Toolings collection;
            // it only returns what was last assigned.
            get { return toolingsValue; }
            set { toolingsValue = value; }
        }
        
        /// <summary>
        /// A public field rather than a property; Json.NET still serializes public fields by
        /// default, under this name.
        /// </summary>
        public ObservableCollection<double[]> WorkProhibitedTimes = new ObservableCollection<double[]>();

        [JsonConstructor]
        internal StationStatus()
        {
            Toolings.CollectionChanged += Toolings_CollectionChanged;
        }

        /// <summary>
        /// Chains to the parameterless constructor so the Toolings handler is attached.
        /// </summary>
        public StationStatus(Station station) : this()
        {
            Station = station;
        }

        void Toolings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var i in e.NewItems.Cast<Tooling>())
                {
                    // Filter
                    if (i?.IsValid != true)
                    {
                        // Cancel
                        Toolings.Remove(i);

                        // Error notification
                        throw new ArgumentException("Must be available in the Assets.Toolings: " + i?.Name);
                    }
                }
            }
        }

        internal void RemoveInventory(Part part)
        {
            // Parts are compared with ==, and only the first matching inventory is removed; when
            // none matches, nothing changes.
            var l = Inventories.FirstOrDefault(x => x.Part == part);
            if (l != null)
            {
                Inventories.Remove(l);
            }
        }
    }
}
