/*
 * Groups the goals and orders of one schedule and checks each item as it is added. The checks run
 * in CollectionChanged handlers wired in the constructor, so they apply only to the collection
 * instances created there. An item that fails is removed again, and an ArgumentException reaches
 * the code that called Add.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json;

namespace TaldaZa.Models
{
    public sealed class ProductionSchedule
    {
        [JsonProperty]
        public ObservableCollection<Goal> Goals { get; internal set; } = new ObservableCollection<Goal>();

        [JsonProperty]
        public ObservableCollection<Order> Orders { get; internal set; } = new ObservableCollection<Order>();

        public ProductionSchedule()
        {
            Goals.CollectionChanged += Goals_CollectionChanged;
            Orders.CollectionChanged += Orders_CollectionChanged;
        }

        void Goals_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var i in e.NewItems.Cast<Goal>())
                {
                    // Items that carry a product name, from a live Product or from JSON, skip the
                    // check. An item with no name passes only if it still has a valid Product, and
                    // otherwise it is rejected.
                    if (i.ProductValue == null)
                    {
                        // Filter
                        if (i.Product == null || !i.Product.IsValid)
                        {
                            // Cancel
                            Goals.Remove(i);

                            // Error notification
                            throw new ArgumentException($"Invalid product specified: {i.Product?.Name}");
                        }
                    }
                }
            }
        }

        void Orders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Same rule for orders; the first failing item in the batch is removed and ends
                // the loop with the exception.
                foreach (var i in e.NewItems.Cast<Order>())
                {
                    if (i.ProductValue == null)
                    {
                        // Filter
                        if (i.Product == null || !i.Product.IsValid)
                        {
                            // Cancel
                            Orders.Remove(i);

                            // Error notification
                            throw new ArgumentException($"Invalid product specified: {i.Product?.Name}");
                        }
                    }
                }
            }
        }


    }
}
