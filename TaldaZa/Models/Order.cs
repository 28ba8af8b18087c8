/*
 * Describes one order for a product: lot size, optional timing values, a process, a station, a set
 * of stations and a flag. Each object reference is hidden from JSON and written through a string
 * companion. That companion prefers the live object and falls back to the text read at load time.
 * The Product, Process and Station setters check the new value and throw ArgumentException when
 * the check fails, leaving the old value in place.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
    public sealed class Order
    {
        string productValue;

        Product product;

        [JsonIgnore]
        [EditRule(ReferOnly = true, DisableNew = true)]
        public Product Product
        {
            get { return product; }
            set
            {
                // Filter
                if (value == null || value.IsValid)
                {
                    product = value;
                }
                else
                {
                    // Error notification
                    throw new ArgumentException($"Invalid product specified: {value.Name}");
                }
            }
        }

        [JsonProperty(nameof(Product))]
        internal string ProductValue
        {
            get { return Product?.Name ?? productValue; }
            set { productValue = value; }
        }

        public int Lotsize { get; set; }

        public long? Daytime { get; set; }

        public double? DeliveryTime { get; set; }

        string processValue;

        Process process;

        [JsonIgnore]
        [EditRule(ReferOnly = true, DisableNew = true)]
        public Process Process
        {
            get { return process; }
            set
            {
                // Filter
                if (value == null || value.Parent?.Parent != null)
                {
                    process = value;
                }
                else
                {
                    // Error notification
                    throw new ArgumentException($"Invalid process specified: {value.Name}");
                }
            }
        }

        [JsonProperty(nameof(Process))]
        internal string ProcessValue
        {
            // Processes are identified by Gid in JSON, whereas Product and Station use Name.
            get { return Process?.Gid ?? processValue; }
            set { processValue = value; }
        }

        string stationValue;

        Station station;

        [JsonIgnore]
        [EditRule(ReferOnly = true, DisableNew = true)]
        public Station Station
        {
            get { return station; }
            set
            {
                // Filter
                if (value == null || value.Parent?.Parent != null)
                {
                    station = value;
                }
                else
                {
                    // Error notification
                    throw new ArgumentException($"Invalid station specified: {value.Name}");
                }
            }
        }

        [JsonProperty(nameof(Station))]
        internal string StationValue
        {
            get { return Station?.Name ?? stationValue; }
            set { stationValue = value; }
        }

        [JsonIgnore, EditRule(ReferOnly = true)]
        public System.Collections.ObjectModel.ObservableCollection<Station> Stations { get; internal set; } = new System.Collections.ObjectModel.ObservableCollection<Station>();

        string[] stationsValue;

        [JsonProperty(nameof(Stations))]
        internal string[] StationsValue
        {
            // While Stations holds items, their Gids are written and null Gids are dropped; for
            // example, stations with Gids a, null and c give [a, c]. An empty collection falls
            // back to the array read from JSON.
            get { return Stations.Count > 0 ? Stations.Select(x => x.Gid).Where(x => x != null).ToArray() : stationsValue; }
            set { stationsValue = value; }
        }

        public bool Aslot { get; set; }

        [JsonConstructor]
        internal Order()
        {
        }

        public Order(Product product)
        {
            Product = product;
        }
    }
}
