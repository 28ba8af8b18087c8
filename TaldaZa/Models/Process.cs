/*
 * Models one step of a production process and keeps product-specific variants of that step in line
 * with it. A step with no Product is a basic process; a variant carries a Product and an Index
 * giving the position of its basic process in the same Parent.Processes list, and Original follows
 * that link. IsFinal, Connect and Disconnect change the basic process's outputs and then repeat
 * the change on every variant whose Original is this process. Each add, remove or reset of Inputs
 * or Outputs runs InOuts_CollectionChanged, which sets each InOut's Parent and keeps the model's
 * parts list and each part's Parents matched to the materials in use. Variants are created through
 * Add, which needs the basic process to be in Parent.Processes already.
 */
namespace TaldaZa.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Dynamic;
    using System.Linq;

    using Newtonsoft.Json;

    public sealed class Process
    {
        #region Serialization

        /// <summary>
        /// Id is built from Original's Idx, so a variant reports the same identifier as its basic
        /// process.
        /// </summary>
        internal int Idx;

        [JsonProperty]
        internal int? Index { get; set; }

        [JsonProperty("Product")]
        internal int? ProductIndex
        {
            get
            {
                if (this.Product != null)
                {
                    return this.Parent?.Products.IndexOf(this.Product);
                }
                return this.productIndex;
            }
            set
            {
                this.productIndex = value;
            }
        }
        private int? productIndex;

        #endregion

        #region Structure

        [JsonIgnore]
        [EditRule(Ignore = true, ReferOnly = true, DisableNew = true)]
        public ProductionProcess Parent { get; internal set; }

        [JsonIgnore]
        [EditRule(Ignore = true, ReferOnly = true, DisableNew = true)]
        public Product Product { get; internal set; }

        [JsonIgnore]
        [EditRule(Ignore = true)]
        public string Id => this.GetId(this.Original.Idx);

        /// <summary>
        /// Example: a variant with Index 2 resolves to Parent.Processes[2]. A process lacking a
        /// Parent or an Index is its own original.
        /// </summary>
        private Process Original => 
            this.Parent != null && this.Index != null ? this.Parent.Processes[this.Index.Value] : this;

        /// <summary>
        /// Unlike Id, this uses the original's current position in Parent.Processes, and the
        /// IndexOf call is skipped when Parent is null.
        /// </summary>
        internal string Gid => 
            this.GetId(this.Parent?.Processes.IndexOf(this.Original));

        #endregion

        #region Basic Information

        [EditRule(Mandatory = true)]
        public string Name
        {
            get => this.name;
            // Every assignment, including the one in the public constructor, passes through
            // ValidateNotNullorWhiteSpace with the property label "Process.Name".
            set => this.name = value.ValidateNotNullorWhiteSpace("Process.Name");
        }
        private string name;

        public string Desc { get; set; }

        #endregion

        #region Plot in Layout

        public double X { get; set; }

        public double Y { get; set; }

        #endregion

        #region Additional Properties

        public double Worktime { get; set; }

        public double Setup { get; set; }

        public string Frequency { get; set; }

        public string InputProcess { get; set; }

        public string OutputProcess { get; set; }

        [EditRule(Ignore = true)]
        public bool? Disabled { get; set; }

        [JsonIgnore]
        public bool IsFinal
        {
            get => this.Outputs.Any(o => o.IsFinal);
            set
            {
                // The query is lazy: each Count() re-runs it, and it is not fixed until ToList is
                // called.
                var finalOutputs = this.Outputs.Where(o => o.IsFinal);
                if (value)
                {
                    // A final output is added only when none exists, so setting true twice still
                    // leaves one final output with Production 1.
                    if (finalOutputs.Count() == 0)
                    {
                        this.Outputs.Add(
                            new InOut
                            {
                                Materials =
                                {
                                    new Material { Production = 1 }
                                }
                            });

                        // The same final output is added to each variant of this process so that
                        // variants keep matching outputs.
                        if (this.Parent != null)
                        {
                            foreach (var p in this.Parent.Processes.Where(x => x.Original == this && x.Product != null))
                            {
                                p.Outputs.Add(
                                    new InOut
                                    {
                                        Materials =
                                        {
                                            new Material { Production = 1 }
                                        }
                                    });
                            }
                        }
                    }
                }
                else
                {
                    if (finalOutputs.Count() > 0)
                    {
                        // The ToList snapshot is needed because removing from Outputs while the
                        // lazy query still enumerates it would change the collection
                        // mid-enumeration.
                        finalOutputs.ToList().ForEach(o => this.Outputs.Remove(o));

                        if (this.Parent != null)
                        {
                            foreach (var p in this.Parent.Processes.Where(x => x.Original == this && x.Product != null))
                            {
                                p.Outputs.Where(o => o.IsFinal).ToList().ForEach(o => p.Outputs.Remove(o));
                            }
                        }
                    }
                }
            }
        }

        [JsonIgnore]
        [EditRule(Ignore = true)]
        public dynamic Extended => this.ExtendedValue.GetValue();

        /// <summary>
        /// Adding to or removing from either collection runs InOuts_CollectionChanged through the
        /// handlers attached in the constructor.
        /// </summary>
        public ObservableCollection<InOut> Inputs { get; internal set; } = new ObservableCollection<InOut>();

        public ObservableCollection<InOut> Outputs { get; internal set; } = new ObservableCollection<InOut>();

        [JsonProperty]
        public ObservableCollection<Hyperlink> Hyperlinks { get; internal set; } = new ObservableCollection<Hyperlink>();

        /// <summary>
        /// Backing store for Extended, serialized under the name "Extended".
        /// </summary>
        [JsonProperty("Extended")]
        internal Dictionary<string, ExpandoObject> ExtendedValue { get; set; } = new Dictionary<string, ExpandoObject>();

        #endregion

        [JsonConstructor]
        internal Process()
        {
            // Each lambda passes its own collection so the handler can take a rejected InOut back
            // out of the right one.
            this.Inputs.CollectionChanged += (s, e) => this.InOuts_CollectionChanged(s, e, this.Inputs);
            this.Outputs.CollectionChanged += (s, e) => this.InOuts_CollectionChanged(s, e, this.Outputs);
        }

        public Process(string name, string desc = null)
            : this()
        {
            this.Name = name;
            if (!string.IsNullOrEmpty(desc))
            {
                this.Desc = desc;
            }
        }

        private void InOuts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e, ObservableCollection<InOut> inOuts)
        {
            // The parts list is reached through the owning model. It is null while the process is
            // not attached, and in that case only each InOut's Parent is maintained.
            var partsList = this.Parent?.Parent?.PartsList;
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var item in e.NewItems)
                {
                    var newIO = item as InOut;
                    if (partsList != null)
                    {
                        var addingParts = new List<Part>();
                        // Each material with an Id is matched to the parts list by part Id. An
                        // unknown part is queued once, even if several materials share it. A known
                        // Id bound to a part that is not Equal undoes the add and throws, and the
                        // parts list is left unchanged because queued parts are only added
                        // afterwards.
                        foreach (var m in newIO.Materials.Where(x => x.Id != null))
                        {
                            var part = partsList.FirstOrDefault(x => x.Id == m.Part.Id);
                            if (part == null)
                            {
                                if (!addingParts.Contains(m.Part))
                                {
                                    addingParts.Add(m.Part);
                                }
                            }
                            else if (!part.Equals(m.Part))
                            {
                                inOuts.Remove(newIO);
                                throw new ArgumentException("Invalid part id specified: " + part.Id);
                            }
                        }

                        // Parts are added only after every material has passed the check.
                        addingParts.ForEach(x => partsList.Add(x));

                        foreach (var m in newIO.Materials.Where(x => x.Part != null))
                        {
                            // Parents is reassigned from the result of Add, so each part records
                            // every InOut that uses it.
                            m.Part.Parents = m.Part.Parents.Add(newIO);
                        }
                    }

                    // This is set even without a parts list, and the Reset branch relies on it.
                    newIO.Parent = this;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var item in e.OldItems)
                {
                    var oldIO = item as InOut;
                    oldIO.Parent = null;
                    if (partsList != null)
                    {
                        // A part is dropped from the parts list once its last user is gone.
                        // Example: a part used by two InOuts stays after the first is removed and
                        // is dropped after the second.
                        foreach (var m in oldIO.Materials.Where(x => x.Part != null))
                        {
                            m.Part.Parents = m.Part.Parents.Remove(oldIO);
                            if (m.Part.Parents.Length == 0)
                            {
                                partsList.Remove(m.Part);
                            }
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A reset, such as Clear, supplies no OldItems. The handler therefore scans every
                // part for InOuts that still name this process as Parent but are no longer in
                // Inputs or Outputs. ToArray copies the list because parts may be removed during
                // the loop.
                var detached = new List<InOut>();
                foreach (var p in partsList?.ToArray() ?? new Part[0])
                {
                    foreach (var io in p.Parents.Where(x => x.Parent == this && !this.Inputs.Contains(x) && !this.Outputs.Contains(x)).ToArray())
                    {
                        detached.Add(io);
                        if (partsList != null)
                        {
                            p.Parents = p.Parents.Remove(io);
                            if (p.Parents.Length == 0)
                            {
                                partsList.Remove(p);
                            }
                        }
                    }
                }
                // Parent is cleared only after the scan, because the filter above depends on
                // x.Parent == this.
                detached.ForEach(x => x.Parent = null);
            }
        }

        public int GetFinalProduction()
        {
            // The value is read from the first material of the first output that holds a part-less
            // material with a Production. Example: an unconnected final output created by IsFinal
            // returns 1, and a process with no such output returns -1.
            var item = this.Outputs.FirstOrDefault(o => o.Materials.Any(m => m.Part == null && m.Production != null));
            return item?.Materials.First().Production ?? -1;
        }

        public bool SetFinalProduction(int value)
        {
            var item = this.Outputs.FirstOrDefault(o => o.Materials.Any(m => m.Part == null && m.Production != null));
            // Nothing is created when no such output exists; the caller only gets false.
            if (item == null)
            {
                return false;
            }

            item.Materials.First().Production = value;
            return true;
        }

        #region Production for Product

        /// <summary>
        /// Gets for the specified product.
        /// </summary>
        /// <param name="product">The product or null for basic process.</param>
        /// <returns>The process.</returns>
        /// <exception cref="ArgumentException">Invalid process specified</exception>
        public Process Get(Product product)
        {
            // Only an attached basic process can look up variants. With a null product the match
            // is normally the process itself, since a process with no Index is its own Original.
            if (this.Product != null || this.Parent == null)
            {
                throw new ArgumentException("Invalid process specified: " + this.Name);
            }

            return this.Parent.Processes.FirstOrDefault(x => x.Original == this && x.Product == product);
        }

        public Process Add(Product product)
        {
            if (this.Product != null || this.Parent == null)
            {
                throw new ArgumentException("Invalid process specified: " + this.Name);
            }

            if (product == null || !this.Parent.Products.Contains(product))
            {
                throw new ArgumentException("Invalid product specified: " + product?.Name);
            }

            if (this.Parent.Processes.Any(x => x.Original == this && x.Product == product))
            {
                throw new ArgumentException("Already exists: " + this.Name + ", " + product.Name);
            }

            // The new variant refers back to this process through Index, its current position in
            // Parent.Processes.
            var item = new Process
            {
                Product = product,
                Index = this.Parent.Processes.IndexOf(this)
            };

            // Every basic process in any production process of the model whose outputs lead here
            // becomes an input source of the variant.
            foreach (var pro in this.Parent.Parent.ProductionProcesses)
            {
                foreach (var p in pro.Processes.Where(p => p.Product == null && p.Outputs.Any(x => x.Destination == this)))
                {
                    item.Inputs.Add(new InOut { Destination = p });
                }
            }

            // Only an unconnected final output carries its production amount over. Connected
            // outputs are copied below with their destination only and no materials.
            var final = this.Outputs.FirstOrDefault(o => o.IsFinal && o.Destination == null);
            if (final != null)
            {
                item.Outputs.Add(
                        new InOut
                        {
                            Materials =
                            {
                                    new Material
                                    {
                                        Production = final.Materials.First().Production
                                    }
                            }
                        });
            }

            foreach (var o in this.Outputs.Where(x => x.Destination != null))
            {
                item.Outputs.Add(new InOut { Destination = o.Destination });
            }

            // The variant is inserted last. Its Inputs and Outputs were filled while it had no
            // Parent, so the handler found no parts list then.
            this.Parent.Processes.Add(item);
            return item;
        }

        public void Change(Product product)
        {
            // Only a variant can change product. The target product must be in Parent.Products and
            // must not already have a variant of the same original.
            if (this.Product == null || this.Product == product || this.Parent == null)
            {
                throw new ArgumentException("Invalid process specified: " + this.Name);
            }

            if (product == null || !this.Parent.Products.Contains(product) || this.Parent.Processes.Any(x => x.Original == this.Original && x.Product == product))
            {
                throw new ArgumentException("Invalid product specified: " + product?.Name);
            }

            this.Product = product;
        }

        public bool Remove(Product product)
        {
            if (this.Product != null || this.Parent == null)
            {
                throw new ArgumentException("Invalid process specified: " + this.Name);
            }

            if (product == null || !this.Parent.Processes.Any(x => x.Original == this && x.Product == product))
            {
                throw new ArgumentException("Invalid product specified: " + product?.Name);
            }

            // First cannot fail here because the previous check found a match.
            var process = this.Parent.Processes.First(x => x.Original == this && x.Product == product);
            return this.Parent.Processes.Remove(process);
        }

        #endregion

        public InOut Connect(Process item)
        {
            if (item == null)
            {
                throw new ArgumentNullException();
            }

            // A null Id on either side is treated as the process not being in a production
            // process.
            if (this.Id == null || item.Id == null)
            {
                throw new Exception("Both process should be added to production process");
            }

            if (this.Product != null || item.Product != null)
            {
                throw new Exception("Cannot connect the process for product own");
            }

            // Connecting across production processes requires this process to be final.
            if (this.Parent != item.Parent && !this.IsFinal)
            {
                throw new Exception(this.Name + " should be marked as final process");
            }

            // Connecting twice returns the existing output unchanged.
            var connected = this.Outputs.FirstOrDefault(o => o.Destination == item);
            if (connected != null)
            {
                return connected;
            }

            InOut result;
            if (this.Parent != item.Parent)
            {
                var finalOutputs = this.Outputs.Where(o => o.IsFinal);
                // A single unconnected final output is reused: it gets the destination and
                // Quantity 1, as does the first final output of each variant. The early return
                // means item's variants get no input entries in this case.
                if (finalOutputs.Count() == 1 && finalOutputs.First().Destination == null)
                {
                    result = finalOutputs.First();
                    result.Destination = item;
                    result.Materials.First().Quantity = 1;

                    foreach (var p in this.Parent.Processes.Where(x => x.Original == this && x.Product != null))
                    {
                        var io = p.Outputs.Where(o => o.IsFinal).First();
                        io.Destination = item;
                        io.Materials.First().Quantity = 1;
                    }

                    return result;
                }

                // Across production processes a new output carries one material with Quantity 1.
                // Within the same one, the output holds no material.
                result = new InOut { Destination = item };
                result.Materials.Add(new Material { Quantity = 1 });
                this.Outputs.Add(result);
            }
            else
            {
                result = new InOut { Destination = item };
                this.Outputs.Add(result);
            }

            if (this.Parent != null)
            {
                foreach (var p in this.Parent.Processes.Where(x => x.Original == this && x.Product != null))
                {
                    // Each variant of this process receives a Clone of the new output.
                    p.Outputs.Add(result.Clone());
                }

                // Variants of item are looked up in this.Parent.Processes, and each gets an input
                // whose Destination is this process.
                foreach (var p in this.Parent.Processes.Where(x => x.Original == item && x.Product != null))
                {
                    p.Inputs.Add(new InOut { Destination = this });
                }
            }

            return result;
        }

        public bool Disconnect(Process item)
        {
            if (item == null)
            {
                throw new ArgumentNullException();
            }

            var connected = this.Outputs.FirstOrDefault(o => o.Destination == item);
            if (connected == null)
            {
                return false;
            }

            if (connected.IsFinal)
            {
                // When it is the only final output, it is kept but returned to the unconnected
                // state by clearing Destination and Quantity, both here and on each variant's
                // first final output.
                if (this.Outputs.Where(o => o.IsFinal).Count() == 1)
                {
                    connected.Destination = null;
                    connected.Materials.First().Quantity = null;

                    foreach (var p in this.Parent.Processes.Where(x => x.Original == this && x.Product != null))
                    {
                        var io = p.Outputs.Where(o => o.IsFinal).First();
                        io.Destination = null;
                        io.Materials.First().Quantity = null;
                    }
                }
                else
                {
                    // With several final outputs, the connected one is removed and its quantity is
                    // given to the first remaining final output. Example: finals to A with
                    // Quantity 3 and to B; disconnecting A sets B's quantity to 3.
                    this.Outputs.Remove(connected);
                    var quantity = connected.Materials.First().Quantity;
                    if (quantity != null)
                    {
                        this.Outputs.First(o => o.IsFinal).Materials.First().Quantity = quantity;
                    }

                    foreach (var p in this.Parent.Processes.Where(x => x.Original == this && x.Product != null))
                    {
                        // On each variant, the quantity moves the same way. The variant's output
                        // to item is removed in the loop below.
                        var dest = p.Outputs.FirstOrDefault(o => o.IsFinal && o.Destination == item);
                        var q = dest?.Materials.First().Quantity;
                        if (q != null)
                        {
                            p.Outputs.FirstOrDefault(o => o.IsFinal && o != dest)?.Materials.First().Quantity = q;
                        }
                    }
                }
            }
            else
            {
                this.Outputs.Remove(connected);
            }

            // For each variant, this loop drops its output to item. It also drops the input naming
            // this process from item's variant for the same product.
            foreach (var p in this.Parent.Processes.Where(x => x.Original == this && x.Product != null))
            {
                var oConnected = p.Outputs.FirstOrDefault(x => x.Destination == item);
                if (oConnected != null)
                {
                    p.Outputs.Remove(oConnected);
                }

                var iItem = this.Parent.Processes.FirstOrDefault(x => x.Original == item && x.Product == p.Product);
                if (iItem != null)
                {
                    var iConnected = iItem.Inputs.FirstOrDefault(x => x.Destination == this);
                    if (iConnected != null)
                    {
                        iItem.Inputs.Remove(iConnected);
                    }
                }
            }

            // True means a connection to item existed and was undone; false above means there was
            // none.
            return true;
        }
    }
}
