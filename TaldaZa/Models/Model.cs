/*
 * Models the inputs and outputs of a production process. An InOut holds Material entries, and each
 * entry may point to a Part. Its collection handler keeps the shared parts list and each Part's
 * Parents array in step as materials are added, removed or reset. Material and Part keep their own
 * id and name fields, and each getter prefers the linked Part or product over those fields. The
 * shared parts list is reached through three Parent links, so until those links exist only the
 * duplicate checks run.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TaldaZa.Models
{
    /// <summary>入出力情報。</summary>
    public sealed class InOut
    {
        /// <summary>親の生産工程を取得する。このプロパティはシリアライズされない。</summary>
        [JsonIgnore, EditRule(ReferOnly = true, Ignore = true, DisableNew = true)]
        public Process Parent { get; internal set; }

        private string destValue;

        [JsonProperty("Dest")]
        internal string DestValue { get => Destination?.Gid ?? this.destValue; set => this.destValue = value; }

        /// <summary>この入出力が生産工程へ向かう場合に、その生産工程を取得または設定する。</summary>
        [JsonIgnore, EditRule(ReferOnly = true)]
        public Process Destination { get; internal set; }

        /// <summary>この生産工程からやり取りされる資材種類のコレクションを取得する。</summary>
        [JsonProperty]
        public ObservableCollection<Material> Materials { get; internal set; } = new ObservableCollection<Material>();

        public InOut()
        {
            // The handler is attached to the initial collection, so every add, remove or reset on
            // it runs the checks below.
            this.Materials.CollectionChanged += Materials_CollectionChanged;
        }

        private void Materials_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // This is null when any Parent link is missing; registration in the parts list and
            // Parents updates are then skipped.
            var parts = this.Parent?.Parent?.Parent?.PartsList;

            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (Material mat in e.NewItems)
                {
                    if (mat.Part is Part p)
                    {
                        // The count includes the item just added, so more than one means another
                        // entry already refers to the same Part or Id. The item is removed before
                        // throwing, which leaves the collection as it was before the add.
                        if (Materials.Count(x => x.Part != null && x.Part == mat.Part || x.Id != null && x.Id == mat.Id) > 1)
                        {
                            Materials.Remove(mat);
                            throw new ArgumentException("Duplicated in Inout.Materials: " + (mat.Name ?? mat.Id));
                        }

                        if (parts != null)
                        {
                            if (mat.Id != null)
                            {
                                // A part with an unknown id is registered. A part that reuses an
                                // existing id with a different object is rejected.
                                var epart = parts.FirstOrDefault(x => x.Id == mat.Id);
                                if (epart == null)
                                {
                                    parts.Add(mat.Part);
                                }
                                else if (!epart.Equals(mat.Part))
                                {
                                    Materials.Remove(mat);
                                    throw new ArgumentException("Invalid part id specified: " + epart.Id);
                                }
                            }

                            // This records this InOut as a parent of the part, so removal can
                            // later tell when the part is no longer used anywhere.
                            mat.Part.Parents = mat.Part.Parents.Add(this);
                        }
                    }
                    else if (Materials.Count(x => x.Id == null && x.Name == null) > 1)
                    {
                        Materials.Remove(mat);
                        throw new ArgumentException("Cannot add null part data in Inout.Materials");
                    }
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                // Parts から削除する。
                if (parts != null)
                {
                    foreach (Material mat in e.OldItems)
                    {
                        // The part is detached only when no remaining entry still references it.
                        // It leaves the parts list once no InOut lists it as a parent.
                        if (mat.Part != null && !Materials.Any(x => x.Part == mat.Part))
                        {
                            mat.Part.Parents = mat.Part.Parents.Remove(this);
                            if (mat.Part.Parents.Length == 0)
                                parts.Remove(mat.Part);
                        }
                    }
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                if (parts != null)
                {
                    // Reset gives no old items, so the parts list is scanned for parts that name
                    // this InOut. ToArray takes a snapshot because the loop removes from the list.
                    foreach (var p in parts.Where(x => x.Parents.Contains(this)).ToArray())
                    {
                        p.Parents = p.Parents.Remove(this);
                        if (p.Parents.Length == 0)
                            parts.Remove(p);
                    }
                }
            }
        }

        [JsonIgnore]
        internal bool IsFinal { get => this.Materials.Any(m => m.Part == null); }

        /// <summary>指定した資材種類を削除する。</summary>
        internal void RemoveMaterial(Part part)
        {
            var m = this.Materials.FirstOrDefault(x => x.Part == part);
            if (m != null)
                this.Materials.Remove(m);
        }

        internal InOut Clone()
        {
            // Parent is not copied, so materials added to the clone skip parts registration and
            // Parents updates, though duplicate checks still run.
            var result = new InOut() { Destination = this.Destination };
            foreach (var m in this.Materials)
            {
                result.Materials.Add(m.Clone());
            }
            return result;
        }

    }

    /// <summary>生産工程の入出力における資材と数量。</summary>
    public sealed class Material
    {
        private string id;

        [JsonProperty]
        internal string Id { get => this.Part?.Id ?? this.id; set => this.id = value; }

        private string name;

        [JsonProperty]
        internal string Name { get => this.Part?.Name ?? this.name; set => name = value; }

        /// <summary>このデータが指し示す資材データを取得または設定する。</summary>
        [JsonIgnore]
        public Part Part { get; set; }

        /// <summary>やり取りされる種類あたりの既定数量。</summary>
        public int? Quantity { get; set; }

        /// <summary>既定生産量に対する1単位の生産あたりにおける物量。</summary>
        public int? Production { get; set; }

        [JsonConstructor]
        internal Material()
        {
        }

        public Material(Part part)
        {
            this.Part = part;
            Production = 1;
            Quantity = 1;
        }

        internal Material Clone()
        {
            // Backing fields are copied rather than getter results, so the clone keeps its own
            // stored id and name and shares the Part link.
            return new Material() { Part = this.Part, Id = this.id, Name = this.name, Quantity = this.Quantity, Production = this.Production };
        }
    }

    /// <summary>資材データ。</summary>
    public class Part
    {
        internal Product product;

        private string id;
        /// <summary>この資材の id を取得する。</summary>
        [EditRule(Mandatory = true)]
        public string Id
        {
            // A part built from a product reports no Id and cannot be matched by id in the parts
            // list.
            get => this.product is null ? this.id : null;
            set => this.id = value.ValidateNotNullorWhiteSpace("Part.Id");
        }

        private string name;

        [EditRule(Mandatory = true)]
        public string Name
        {
            get => this.product != null ? this.product.Name : this.name;
            set => this.name = value;
        }

        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // A blank name falls back to the raw id. A product-backed part shows the product
                // name in brackets, for example "[Bolt]".
                if (this.product is null)
                    return String.IsNullOrWhiteSpace(this.Name) ? this.id : this.Name;
                else
                    return "[" + this.product.Name + "]";
            }
        }


        /// <summary>この資材を梱包する情報群を取得する。</summary>
        [JsonIgnore]
        public InOut[] Parents { get; internal set; } = new InOut[0];

        [JsonConstructor]
        internal Part() { }

        internal Part(Product product)
        {
            this.product = product;
        }

        public Part(string id, string name = null)
        {
            // This goes through the Id setter, so the same check applies as for later assignments.
            this.Id = id;
            this.Name = name;
        }
    }
}
