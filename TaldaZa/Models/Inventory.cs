/*
 * Records input and output stock and optional buffer sizes for one part, optionally tied to a
 * product. Both references are written as strings: the part by its Id and the product by its Name.
 * Each goes through a companion property that returns the stored string until the object is
 * attached. The product setter rejects products whose IsValid is false, while the part setter has
 * no check.
 */
using System;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
    public sealed class Inventory
    {
        string partValue;

        [EditRule(ReferOnly = true, DisableNew = true)]
        [JsonIgnore]
        public Part Part { get; set; }

        [JsonProperty(nameof(Part))]
        internal string PartValue
        {
            // Returns the attached Part's Id when there is one, otherwise the Id read from JSON,
            // so an unresolved reference survives a save and reload.
            get { return Part?.Id ?? partValue; }
            set { partValue = value; }
        }

        string productValue;

        Product product;

        [JsonIgnore, EditRule(ReferOnly = true, DisableNew = true)]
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
                    throw new ArgumentException($"Invalid product specified: {value?.Name}");
                }
            }
        }

        [JsonProperty(nameof(Product))]
        internal string ProductValue
        {
            get { return Product?.Name ?? productValue; }
            set { productValue = value; }
        }

        public int InputStock { get; set; }

        public int? InputBufferSize { get; set; }

        public int OutputStock { get; set; }

        public int? OutputBufferSize { get; set; }

        [JsonConstructor]
        internal Inventory()
        {
        }

        public Inventory(Part part)
        {
            Part = part;
        }
    }
}
