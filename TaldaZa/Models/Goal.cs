/*
 * Holds one production target tied to a product. The product reference is kept out of JSON and is
 * written and read as its name through ProductValue. ProductValue falls back to the name read from
 * JSON until a Product object is assigned.
 */
using System;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
    public sealed class Goal
    {
        public int Production { get; set; }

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

        [JsonConstructor]
        internal Goal()
        {
        }

        public Goal(Product product)
        {
            Product = product;
        }
    }
}
