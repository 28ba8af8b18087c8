/*
 * Holds one project's model graph and moves it to and from JSON. Object references are written as
 * index or "name:index" strings, and the JSON can then be rebuilt into a working graph. Before
 * serializing, SerializeToJson flattens references into the *Value and *Index fields. After
 * JsonConvert deserializes through the internal constructor, AfterDeserializeObject resolves those
 * strings back into references and only then calls InitEvents. The collection-changed handlers
 * keep parent links, the shared PartsList and schedule orders consistent on later edits. Change
 * tracking compares SHA-256 hashes of the patch-form JSON against a compressed baseline. Clone,
 * Patch and CreatePatchDoc are all built on this serialize/deserialize round trip.
 */
using TaldaZa.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Dynamic;
using System.Reflection;
using System.Security.Cryptography;
using JsonDiffPatch;
using JsonDiffPatchDotNet;
using JsonDiffPatchDotNet.Formatters.JsonPatch;

namespace TaldaZa.Models
{
    /// <summary>
    /// Masters, Assets and RenderingCondition are created with the instance and pointed back at it
    /// in the constructor, so every instance has these three non-null until replaced.
    /// </summary>
    public sealed class Project
    {
        #region Project members
        /// <summary>
        /// Null until assigned; Adapt copies it from another instance.
        /// </summary>
        [JsonProperty]
        [EditRule(Ignore = true)]
        public int? Id { get; set; }

        private string name;
        /// <summary>
        /// The setter passes the value through ValidateNotNullorWhiteSpace with the label
        /// "Project.Name", so blank names are rejected wherever Name is assigned, including in
        /// Adapt.
        /// </summary>
        [EditRule(Ignore = true, Mandatory = true)]
        public string Name { get { return name; } set { name = value.ValidateNotNullorWhiteSpace("Project.Name"); } }

        [EditRule(Ignore = true)]
        public string Desc { get; set; }

        [JsonProperty]
        [EditRule(Ignore = true)]
        public string Owner { get; internal set; }

        /// <summary>
        /// Records the Access value as it was right after deserialization; AfterDeserializeObject
        /// sets it, and nothing shown here changes it afterwards.
        /// </summary>
        internal Shared AccessOrg;
        [JsonProperty]
        [EditRule(Ignore = true)]
        public Shared Access { get; set; }

        /// <summary>
        /// Stored in JSON as raw DateTime ticks under the name "Updated"; the Updated property
        /// below only converts.
        /// </summary>
        [JsonProperty("Updated")]
        internal long? UpdatedLong { get; set; }

        [JsonIgnore]
        [EditRule(Ignore = true)]
        public DateTime Updated
        {
            // Missing ticks give new DateTime(0), i.e. DateTime.MinValue, instead of null.
            get { return new DateTime(UpdatedLong ?? default(long)); }
            // Only Ticks is kept, so the DateTimeKind is not stored and the getter always returns
            // Kind Unspecified.
            set { UpdatedLong = value.Ticks; }
        }

        /// <summary>
        /// Written only through JSON; the Created property has no setter.
        /// </summary>
        [JsonProperty("Created")]
        internal long? CreatedLong { get; set; }

        [JsonIgnore]
        [EditRule(Ignore = true)]
        public DateTime Created
        {
            get { return new DateTime(CreatedLong ?? default(long)); }
        }

        [JsonProperty]
        [EditRule(Ignore = true)]
        public string Version { get; internal set; }

        /// <summary>
        /// Not serialized; it is produced on each read from ExtendedValue, the dictionary that
        /// actually goes to JSON under "Extended".
        /// </summary>
        [JsonIgnore]
        [EditRule(Ignore = true)]
        public object Extended { get { return ExtendedValue.GetValue(); } }

        [JsonProperty("Extended")]
        internal Dictionary<string, ExpandoObject> ExtendedValue { get; set; } = new Dictionary<string, ExpandoObject>();

        [JsonProperty]
        [EditRule(Ignore = true)]
        public double? Latitude { get; set; }

        [JsonProperty]
        [EditRule(Ignore = true)]
        public double? Longitude { get; set; }

        /// <summary>
        /// Excluded from JSON, so Clone and Patch copy the reference across by hand.
        /// AfterDeserializeObject reads it when assigning member icons, so it must be set before
        /// that call whenever there are members.
        /// </summary>
        [JsonIgnore]
        [EditRule(Ignore = true)]
        public List<IconData> IconList { get; internal set; }

        [JsonProperty]
        [EditRule(Ignore = true)]
        public ObservableCollection<string> Tags { get; internal set; } = new ObservableCollection<string>();

        [JsonProperty]
        [EditRule(Ignore = true)]
        public ObservableCollection<AssetView> AssetViews { get; internal set; } = new ObservableCollection<AssetView>();

        [JsonProperty]
        [EditRule(Ignore = true)]
        public ObservableCollection<Module> Modules { get; internal set; } = new ObservableCollection<Module>();

        /// <summary>
        /// Once InitEvents has run, adding, removing or clearing items runs
        /// ProductionProcesses_CollectionChanged, which validates names and parts and maintains
        /// PartsList.
        /// </summary>
        [JsonProperty]
        [EditRule(EditBelowOnly = true)]
        public ObservableCollection<ProductionProcess> ProductionProcesses { get; internal set; }
            = new ObservableCollection<ProductionProcess>();

        [JsonProperty]
        [EditRule(EditBelowOnly = true)]
        public ObservableCollection<Layout> Layouts { get; internal set; }
            = new ObservableCollection<Layout>();

        [JsonProperty]
        [EditRule(EditBelowOnly = true)]
        public ObservableCollection<StationActivity> StationActivities { get; internal set; }
            = new ObservableCollection<StationActivity>();

        [JsonProperty]
        [EditRule(EditBelowOnly = true)]
        public ObservableCollection<TransportActivity> TransportActivities { get; internal set; }
            = new ObservableCollection<TransportActivity>();

        [JsonProperty]
        public Masters Masters { get; internal set; }
            = new Masters();

        [JsonProperty]
        public Assets Assets { get; internal set; }
            = new Assets();

        [JsonProperty]
        public RenderingCondition RenderingCondition { get; internal set; }
            = new RenderingCondition();

        /// <summary>
        /// Not serialized; AfterDeserializeObject rebuilds it from material part ids. After
        /// InitEvents, its handler rejects duplicates and detaches removed parts from the rest of
        /// the graph.
        /// </summary>
        [JsonIgnore]
        [EditRule(Ignore = true)]
        public ObservableCollection<Part> PartsList { get; internal set; }
            = new ObservableCollection<Part>();
        #endregion

        #region Construct
        /// <summary>
        /// Starts true and is cleared as the last step of InitEvents, so it is false only once the
        /// change handlers are wired.
        /// </summary>
        internal bool OnDeserializing = true;

        /// <summary>
        /// Used by the deserializer and by CreatePatchDoc for an empty baseline. It does not wire
        /// events, so collections filled while reading JSON trigger no handlers;
        /// AfterDeserializeObject must be called afterwards.
        /// </summary>
        [JsonConstructor]
        internal Project()
        {
            Masters.Parent = this;
            Assets.Parent = this;
            RenderingCondition.Parent = this;
        }

        /// <summary>
        /// A project built here has nothing to resolve, so events are wired at once.
        /// </summary>
        public Project(string name, string desc = null) : this()
        {
            Name = name;
            // Null or empty desc leaves Desc null rather than empty.
            if (!string.IsNullOrEmpty(desc)) Desc = desc;
            InitEvents();
        }

        /// <summary>
        /// Every call adds another subscription to each collection, so it must run only once per
        /// instance or every handler would fire twice.
        /// </summary>
        private void InitEvents()
        {
            Modules.CollectionChanged += Modules_CollectionChanged;
            PartsList.CollectionChanged += PartsList_CollectionChanged;
            ProductionProcesses.CollectionChanged += ProductionProcesses_CollectionChanged;
            Layouts.CollectionChanged += Layouts_CollectionChanged;
            StationActivities.CollectionChanged += StationActivities_CollectionChanged;
            TransportActivities.CollectionChanged += TransportActivities_CollectionChanged;
            OnDeserializing = false;
        }

        private void AssetViews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Only sets the back reference on add; removed modules keep their Parent.
        /// </summary>
        private void Modules_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Module module in e.NewItems)
                {
                    module.Parent = this;
                }
            }
        }

        /// <summary>
        /// Handler for adds and removes on PartsList. Because ObservableCollection raises the event
        /// after the change, the new item is already in the list when checked, and a rejected item
        /// is removed again before throwing. That removal raises a nested Remove notification,
        /// which runs the Remove branch for the rejected part.
        /// </summary>
        private void PartsList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Part part in e.NewItems)
                {
                    // The count includes the new part itself, so more than one match means a
                    // duplicate. For example, if the list holds a part with Id 5 and another part
                    // with Id 5 is added, two items match and the add is rejected. Parts with a
                    // null Id match only by reference.
                    if (PartsList.Count(x => x == part || (x.Id != null && x.Id == part.Id)) > 1)
                    {
                        PartsList.Remove(part);
                        throw new ArgumentException("Duplicated in Project.PartsList: " + (part.Name ?? part.Id));
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Part part in e.OldItems)
                {
                    // A part without an Id is treated as standing for a product. Removal is undone
                    // and refused while Masters.Products still has a product with that name.
                    if (part.Id == null)
                    {
                        if (Masters.Products.Any(x => x.Name == part.Name))
                        {
                            // Re-adding goes through the Add branch again before the exception is
                            // thrown.
                            PartsList.Add(part);
                            throw new ArgumentException("Cannot remove the part for product: " + part.Name);
                        }
                    }
                    else
                    {
                        // A part with an Id is detached everywhere it can be referenced: from each
                        // InOut listed in its Parents, from static transport activities in every
                        // layout, and from station inventories.
                        foreach (InOut io in part.Parents)
                        {
                            io.RemoveMaterial(part);
                        }
                        foreach (Layout layout in Layouts)
                        {
                            foreach (StaticTransportActivity sta in layout.StaticTransportActivities)
                            {
                                sta.TransportMaterials.Remove(part);
                            }
                        }
                        foreach (StationStatus ss in RenderingCondition.StationStatus)
                        {
                            ss.RemoveInventory(part);
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Clear raises Reset, which carries no old items, so there is nothing to detach
                // per part; clearing the list is refused.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Keeps production processes unique by name, merges their material parts into the shared
        /// PartsList and sets Parent links on add. Removing or clearing reverses the Parents
        /// bookkeeping and drops parts no longer used by any InOut.
        /// </summary>
        private void ProductionProcesses_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (ProductionProcess newPP in e.NewItems)
                {
                    // Duplicates are judged by Name only, against every other item already in the
                    // collection.
                    if (ProductionProcesses.Any(x => x != newPP && x.Name == newPP.Name))
                    {
                        ProductionProcesses.Remove(newPP);
                        throw new ArgumentException("Duplicated in Project.ProductionProcesses: " + newPP.Name);
                    }
                    // New parts are first collected here and added only after every material has
                    // been checked, so a rejected process leaves PartsList unchanged.
                    var parts = new List<Part>();
                    foreach (Process process in newPP.Processes)
                    {
                        var inOuts = new List<InOut>(process.Inputs);
                        inOuts.AddRange(process.Outputs);
                        foreach (InOut inOut in inOuts)
                        {
                            // Only materials that still carry an Id are checked. InitInOuts clears
                            // Id after resolving it, so materials that were already resolved skip
                            // this validation.
                            foreach (Material material in inOut.Materials.Where(x => x.Id != null))
                            {
                                // If a part with the same Id is already listed, it must equal the
                                // material's part, or the process is removed again and rejected.
                                // If none is listed, the material's part is queued once, even if
                                // several materials use it.
                                var nowPart = PartsList.FirstOrDefault(x => x.Id == material.Part.Id);
                                if (nowPart == null)
                                {
                                    if (!parts.Contains(material.Part))
                                    {
                                        parts.Add(material.Part);
                                    }
                                }
                                else if (!nowPart.Equals(material.Part))
                                {
                                    ProductionProcesses.Remove(newPP);
                                    throw new ArgumentException("Invalid part id specified: " + nowPart.Id);
                                }
                            }
                        }
                    }
                    // Each add goes through the PartsList handler, so its duplicate check also
                    // applies here.
                    parts.ForEach(x => PartsList.Add(x));
                    foreach (Process process in newPP.Processes)
                    {
                        var inOuts = new List<InOut>(process.Inputs);
                        inOuts.AddRange(process.Outputs);
                        foreach (InOut inOut in inOuts)
                        {
                            foreach (Material material in inOut.Materials.Where(x => x.Part != null))
                            {
                                // Parents is replaced by the result of Add rather than changed in
                                // place. This runs for every material with a part, including parts
                                // that were already listed.
                                material.Part.Parents = material.Part.Parents.Add(inOut);
                            }
                        }
                    }
                    // Back references are set down the whole tree: production process to project,
                    // process to production process, and each input and output to its process.
                    newPP.Parent = this;
                    foreach (Process process in newPP.Processes)
                    {
                        process.Parent = newPP;
                        foreach (InOut input in process.Inputs) input.Parent = process;
                        foreach (InOut output in process.Outputs) output.Parent = process;
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (ProductionProcess pp in e.OldItems)
                {
                    // Parent is cleared on the removed production process only; its processes and
                    // InOuts keep their links.
                    pp.Parent = null;
                    foreach (Process process in pp.Processes)
                    {
                        var inOuts = new List<InOut>(process.Inputs);
                        inOuts.AddRange(process.Outputs);
                        foreach (InOut inOut in inOuts)
                        {
                            foreach (Material material in inOut.Materials.Where(x => x.Part != null))
                            {
                                material.Part.Parents = material.Part.Parents.Remove(inOut);
                                // A part left with no InOut in Parents is dropped from PartsList.
                                // That runs the PartsList Remove branch, which also strips the
                                // part from layouts and station inventories.
                                if (material.Part.Parents.Length == 0)
                                {
                                    PartsList.Remove(material.Part);
                                }
                            }
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // Reset comes with no OldItems, so instead every part's Parents is scanned. The
                // array snapshot is needed because parts are removed from PartsList inside the
                // loop.
                foreach (var part in PartsList.ToArray())
                {
                    // x.Parent.Parent walks InOut → Process → ProductionProcess. An InOut is stale
                    // when its production process is no longer in the collection.
                    foreach (var io in part.Parents.Where(x => !ProductionProcesses.Contains(x.Parent.Parent)).ToArray())
                    {
                        // Clears the stale production process's back reference to the project,
                        // three Parent steps up from the InOut.
                        io.Parent.Parent.Parent = null;
                        part.Parents = part.Parents.Remove(io);
                        if (part.Parents.Length == 0)
                        {
                            PartsList.Remove(part);
                        }
                    }
                }
            }
        }

        private void Layouts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Layout layout in e.NewItems)
                {
                    // Layouts are unique by the combination of ParentId, ModuleName and Name. The
                    // same Name is allowed under a different parent or module. Removal is not
                    // handled.
                    if (Layouts.Any(x => x != layout && x.ParentId == layout.ParentId && x.ModuleName == layout.ModuleName && x.Name == layout.Name))
                    {
                        Layouts.Remove(layout);
                        throw new ArgumentException("Duplicated in Project.Layouts: " + layout.Name);
                    }
                    layout.Parent = this;
                }
            }
        }

        private void StationActivities_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (StationActivity activity in e.NewItems)
                {
                    // An activity is accepted only if its process and station exist and are
                    // attached to a parent. If not, it is taken out again and an ArgumentException
                    // without a message is thrown.
                    if (activity.Process == null || activity.Process.Parent == null
                        || activity.Station == null || activity.Station.Parent == null)
                    {
                        StationActivities.Remove(activity);
                        throw new ArgumentException();
                    }
                    foreach (var assign in activity.Assignments)
                    {
                        // Any working hour group or member assigned to the activity is added to
                        // Masters or Assets if it is not there yet.
                        CheckAssignments(assign);
                    }
                    foreach (ToolingActivity toolingActivity in activity.ToolingActivities)
                    {
                        // A tooling that reports not IsValid is added to Assets.Toolings here.
                        if (!toolingActivity.Tooling.IsValid)
                        {
                            Assets.Toolings.Add(toolingActivity.Tooling);
                        }
                        foreach (var assign in toolingActivity.Assignments)
                        {
                            CheckAssignments(assign);
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (StationActivity activity in e.OldItems)
                {
                    //工程や設備が削除されるときはActivityも削除されるので、
                    //ここでOrderを参照しているものがあるのは単に工程や設備を参照していない場合
                    foreach (ProductionSchedule schedule in RenderingCondition.ProductionSchedules)
                    {
                        foreach (Order order in schedule.Orders)
                        {
                            // Only orders that match both this activity's process and its station
                            // lose those references; orders matching just one are left as they
                            // are.
                            if (order.Process == activity.Process && order.Station == activity.Station)
                            {
                                order.Process = null;
                                order.Station = null;
                            }
                        }
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // After a clear there is no list of removed activities, so every order in every
                // schedule loses its process and station.
                foreach (var schedule in RenderingCondition.ProductionSchedules)
                {
                    foreach (var order in schedule.Orders.Where(x => x.Process != null || x.Station != null))
                    {
                        order.Process = null;
                        order.Station = null;
                    }
                }
            }
        }

        private void TransportActivities_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (TransportActivity activity in e.NewItems)
                {
                    // A transport activity needs all four endpoints (process, station, next
                    // process and next station) to be present and attached to a parent. If any is
                    // missing, the activity is removed again and rejected.
                    if (activity.Process == null || activity.Process.Parent == null
                        || activity.Station == null || activity.Station.Parent == null
                        || activity.NextProcess == null || activity.NextProcess.Parent == null
                        || activity.NextStation == null || activity.NextStation.Parent == null)
                    {
                        TransportActivities.Remove(activity);
                        throw new ArgumentException();
                    }
                    foreach (var assign in activity.Assignments)
                    {
                        CheckAssignments(assign);
                    }
                }
            }
        }

        /// <summary>
        /// Registers an assigned object with its owning list if it is not yet there. The match uses
        /// the exact runtime type, so subclasses are ignored, as is any other type.
        /// </summary>
        private void CheckAssignments(object item)
        {
            var itemType = item.GetType();
            if (itemType.Equals(typeof(WorkingHourGroup)))
            {
                if (!Masters.WorkingHourGroups.Contains(item))
                {
                    Masters.WorkingHourGroups.Add((WorkingHourGroup)item);
                }
            }
            else if (itemType.Equals(typeof(Member)))
            {
                if (!Assets.Members.Contains(item))
                {
                    Assets.Members.Add((Member)item);
                }
            }
        }

        /// <summary>
        /// The baseline JSON is held compressed. Each read inflates the stored bytes and decodes
        /// them as UTF-16 (UnicodeEncoding), and each write encodes and deflates the string.
        /// </summary>
        internal string JsonInitial
        {
            get
            {
                // Returns null when no baseline has been stored yet; CreatePatchDoc then falls
                // back to an empty project.
                if (jsonInitial == null) return null;
                using (var destination = new MemoryStream())
                using (var ds = new DeflateStream(new MemoryStream(jsonInitial), CompressionMode.Decompress))
                {
                    ds.CopyTo(destination);
                    return ((new UnicodeEncoding()).GetString(destination.ToArray()));
                }
            }
            set
            {
                // Assigning null is ignored and keeps the earlier baseline.
                if (value != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        var bytes = (new UnicodeEncoding()).GetBytes(value);
                        // The DeflateStream is disposed before ms.ToArray so that its final block
                        // is flushed into ms. ToArray still works on a closed MemoryStream.
                        using (var ds = new DeflateStream(ms, CompressionMode.Compress))
                        {
                            ds.Write(bytes, 0, bytes.Length);
                        }
                        jsonInitial = ms.ToArray();
                    }
                }
            }
        }
        private byte[] jsonInitial;
        private string hashInitial;
        private string hashLast;
        /// <summary>
        /// Resets change tracking to the current state. It stores the patch-form JSON as the
        /// baseline, stores its hash, and clears hashLast so the next UpdateHashLast reports a
        /// change.
        /// </summary>
        public void InitHash(string json = null)
        {
            JsonInitial = this.SerializeToJson(true, true);
            // The JSON just stored is hashed again after a decompress round trip. As a result, the
            // baseline hash and the stored text come from the same string.
            hashInitial = GetHashString(JsonInitial);
            hashLast = null;
        }

        public bool IsChanged()
        {
            // A project whose InitHash was never called always counts as changed. Each check
            // serializes the whole project again.
            return hashInitial == null || hashInitial != GetHashString();
        }

        /// <summary>
        /// Two different forms are used: the returned JSON drops nulls and excludes agent models,
        /// while the comparison uses the hash of the patch-form JSON.
        /// </summary>
        internal string GetJsonIfChanged(bool asNew)
        {
            var json = this.SerializeToJson(false, false);
            // asNew forces the JSON to be returned even when nothing changed; otherwise null means
            // unchanged.
            if (asNew || hashInitial == null || hashInitial != GetHashString())
            {
                return json;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when the current state differs from the state seen at the last call, and
        /// records it. The first call after InitHash always returns true.
        /// </summary>
        internal bool UpdateHashLast()
        {
            var lastHash = GetHashString();
            if (hashLast != lastHash)
            {
                hashLast = lastHash;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Gives the SHA-256 of the UTF-8 bytes of the JSON as 64 lowercase hex characters without
        /// dashes. Without an argument it hashes the current patch-form JSON. Because
        /// SerializeToJson rewrites indexes and renames duplicate names, even computing a hash can
        /// change the model.
        /// </summary>
        private string GetHashString(string json = null)
        {
            if (json == null) json = this.SerializeToJson(true, true);
            return BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))
                .ToLower().Replace("-", "");
        }

        /// <summary>
        /// Copies identity and timestamp fields from another instance of the same project.
        /// Production processes and layouts are matched by position, so the other project must list
        /// at least as many of each, in the same order, or the index access throws.
        /// </summary>
        internal void Adapt(Project project)
        {
            Id = project.Id;
            Name = project.Name;
            Owner = project.Owner;
            Access = project.Access;
            UpdatedLong = project.UpdatedLong;
            Version = project.Version;
            foreach (int pIndex in Enumerable.Range(0, ProductionProcesses.Count))
            {
                ProductionProcesses[pIndex].Id = project.ProductionProcesses[pIndex].Id;
                ProductionProcesses[pIndex].UpdatedLong = project.ProductionProcesses[pIndex].UpdatedLong;
            }
            foreach (int lIndex in Enumerable.Range(0, Layouts.Count))
            {
                Layouts[lIndex].Id = project.Layouts[lIndex].Id;
                Layouts[lIndex].UpdatedLong = project.Layouts[lIndex].UpdatedLong;
            }
        }

        /// <summary>
        /// Deep copy made by a full JSON round trip. IconList is set before AfterDeserializeObject
        /// because member icons are looked up in it. InitHash makes the copy start as unchanged.
        /// </summary>
        public Project Clone()
        {
            var p = JsonConvert.DeserializeObject<Project>(SerializeToJson());
            p.IconList = IconList;
            p.AfterDeserializeObject(Owner);
            p.InitHash();
            return p;
        }

        /// <summary>
        /// Applies a JSON Patch document to a copy made from the current patch-form JSON and
        /// returns that copy; this instance is left unchanged. With initChanged false, the copy
        /// keeps this instance's baseline and hashes, so edits made by the patch still count as
        /// changes.
        /// </summary>
        public Project Patch(string jsonPatchDoc, bool initChanged = true)
        {
            PatchDocument patch = null;
            try
            {
                patch = PatchDocument.Parse(jsonPatchDoc);
            }
            catch (Exception e)
            {
                // Only an exception with this specific HResult is replaced by a generic "Invalid
                // PatchDocument" message; any other exception is rethrown.
                if (e.HResult == -2147467261) throw new Exception("Invalid PatchDocument specified.");
                else throw e;
            }
            JToken token = null;
            // Adds each agent's model to the shared AgentModel.Items under its lock when no item
            // with that name exists yet. AfterDeserializeObject on the patched copy then finds
            // these models by name instead of creating bare ones that carry only a Name. Items is
            // replaced by a new array rather than changed in place.
            lock (AgentModel.ItemsLock)
            {
                var newItems = new List<AgentModel>();
                foreach (var agent in Assets.Agents.Where(x => x.AgentModel != null))
                {
                    if (!AgentModel.Items.Any(x => x.Name == agent.AgentModel.Name))
                    {
                        newItems.Add(agent.AgentModel);
                    }
                }
                if (newItems.Count > 0)
                {
                    var items = AgentModel.Items.ToList();
                    items.AddRange(newItems);
                    AgentModel.Items = items.ToArray();
                }
            }
            token = JToken.Parse(SerializeToJson(true, true));
            var patcher = new JsonPatcher();
            patcher.Patch(ref token, patch);
            // The patched token is deserialized into a new project and given the same
            // after-deserialize steps as Clone.
            var p = JsonConvert.DeserializeObject<Project>(token.ToString(Formatting.None));
            p.IconList = IconList;
            p.AfterDeserializeObject(Owner);
            if (initChanged)
            {
                p.InitHash();
            }
            else
            {
                p.jsonInitial = jsonInitial;
                p.hashInitial = hashInitial;
                p.hashLast = hashLast;
            }
            return p;
        }

        /// <summary>
        /// Serializer settings for patch output. For JsonDiffPatch Operation objects, the property
        /// named "from" is suppressed on every instance; all other properties are left as the base
        /// resolver makes them.
        /// </summary>
        private sealed class JsonPatchDiffContractResolver : CamelCasePropertyNamesContractResolver
        {  //プロパティ名をcamelCaseにする↑

            protected sealed override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);

                if (property.DeclaringType == typeof(JsonDiffPatchDotNet.Formatters.JsonPatch.Operation))
                {
                    property.ShouldSerialize = instance =>
                    {
                        return property.PropertyName == "from" ? false : true;
                    };
                }

                return property;
            }
        }

        /// <summary>
        /// Builds a JSON Patch document from the difference between two patch-form JSON states, or
        /// returns null when they are equal. With an argument, the patch turns this project into
        /// the given one. Without one, the two strings are swapped, so the patch turns the baseline
        /// (JsonInitial, or an empty project if none is stored) into the current state.
        /// </summary>
        public string CreatePatchDoc(Project project = null)
        {
            var thisJson = this.SerializeToJson(true, true);
            var oldJson = project?.SerializeToJson(true, true) ?? this.JsonInitial ?? new Project().SerializeToJson(true, true);
            if (project == null)
            {
                var tmp = thisJson;
                thisJson = oldJson;
                oldJson = tmp;
            }
            JToken me = JToken.Parse(thisJson);
            JToken old = JToken.Parse(oldJson);
            var jdp = new JsonDiffPatchDotNet.JsonDiffPatch();
            // JsonDiffPatch.Diff(left, right) describes how to turn left into right. Here left is
            // me, which after the swap above is the baseline when no project is given.
            var diff = jdp.Diff(me, old);
            var formatter = new JsonDeltaFormatter();
            var patch = formatter.Format(diff);
            // A patch with no operations means no difference, and null is returned instead of an
            // empty array.
            if (patch.Count > 0)
            {
                return JsonConvert.SerializeObject(patch, new JsonSerializerSettings()
                {
                    ContractResolver = new JsonPatchDiffContractResolver(),
                });
            }
            return null;
        }

        /// <summary>
        /// Before serializing, every reference the JSON cannot hold directly is flattened into a
        /// plain field: list indexes, comma-separated names, "layout:name" keys and assignment
        /// strings. AfterDeserializeObject reverses the same forms. It also renames duplicate names
        /// and clears some material fields, so it changes the model on every call.
        /// </summary>
        public string SerializeToJson(bool includeAgentModel = true, bool forJsonPatch = false, bool includeBackgroundImageData = true)
        {
            foreach (var tuple in (Masters.WorkingHourGroups.Select((wg, index) => new { wg, index })))
            {
                tuple.wg.Index = tuple.index;
                // A null Worktime or Calendar is written as index -1, which ElementAtOrDefault
                // later turns back into null.
                tuple.wg.WorktimeIndex = tuple.wg.Worktime != null ? Masters.Worktimes.IndexOf(tuple.wg.Worktime) : -1;
                tuple.wg.CalendarIndex = tuple.wg.Calendar != null ? Masters.Calendars.IndexOf(tuple.wg.Calendar) : -1;
            }
            foreach (var tuple in (Assets.Agents.Select((agent, index) => new { agent, index })))
            {
                tuple.agent.Index = tuple.index;
                // Layout names are added to arc and target names only when there is more than one
                // layout. This matches readers such as GetArcById, which use the first layout when
                // no prefix is present.
                if (Layouts.Count > 0)
                {
                    if (tuple.agent.OperationArea != null)
                    {
                        var opList = new List<string>();
                        foreach (Arc arc in tuple.agent.OperationArea)
                        {
                            foreach (Layout layout in Layouts)
                            {
                                // An arc is found in the first layout that holds it on a node, on
                                // a station port or on a parent port. Arcs found in no layout are
                                // dropped. For example, arc "a1" gives "a1" with one layout and
                                // "L2:a1" when it lies in layout L2 of several.
                                if (!layout.Nodes.Any(n => n.Arcs.Contains(arc))
                                    && !layout.Stations.Any(s => s.Ports.Any(p => p.Arcs.Contains(arc)))
                                    && !layout.ParentPorts.Any(p => p.Arcs.Contains(arc)))
                                {
                                    continue;
                                }
                                opList.Add(Layouts.Count == 1 ? arc.Name : layout.Name + ":" + arc.Name);
                                break;
                            }
                        }
                        // An operation area whose arcs were all dropped is stored as null rather
                        // than an empty string.
                        tuple.agent.OperationAreaValue = opList.Count > 0 ? String.Join(",", opList) : null;
                    }
                    if (tuple.agent.Units != null)
                    {
                        foreach (AgentUnit unit in tuple.agent.Units)
                        {
                            // Only Node and Port targets have a name written; any other target
                            // type gives null.
                            unit.TargetValue = (unit.Target as Node)?.Name ?? (unit.Target as Port)?.Name;
                            if (unit.TargetValue != null)
                            {
                                // The target is looked up among layout nodes and station ports. A
                                // target found in no layout is written as null.
                                var layout = Layouts.FirstOrDefault(x => x.Nodes.Contains(unit.Target) || x.Stations.Any(s => s.Ports.Contains(unit.Target)));
                                if (layout != null)
                                {
                                    if (Layouts.Count > 1)
                                    {
                                        unit.TargetValue = layout.Name + ":" + unit.TargetValue;
                                    }
                                }
                                else
                                {
                                    unit.TargetValue = null;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no layouts, all area and target strings are cleared.
                    tuple.agent.OperationAreaValue = null;
                    if (tuple.agent.Units != null) foreach(AgentUnit unit in tuple.agent.Units) unit.TargetValue = null;
                }
            }
            foreach (var tuple in (Assets.Members.Select((member, index) => new { member, index })))
            {
                tuple.member.Index = tuple.index;
            }
            foreach (var tuple in (Assets.Toolings.Select((tooling, index) => new { tooling, index })))
            {
                tuple.tooling.Index = tuple.index;
            }
            foreach (var pp in ProductionProcesses)
            {
                // Duplicate names are made unique by adding the first free "-n" suffix. For three
                // processes named "A", the first becomes "A-1", the second sees two A's left and
                // becomes "A-2", and the last stays "A".
                if (ProductionProcesses.Count(x => x.Name == pp.Name) > 1)
                {
                    int n = 1;
                    while (ProductionProcesses.Any(x => x.Name == pp.Name + "-" + n)) n++;
                    pp.Name = pp.Name + "-" + n;
                }
                var productIndexes = new List<int>();
                foreach (Product product in pp.Products)
                {
                    // Products are written as positions in Masters.Products; a product missing
                    // from that list is written as -1.
                    productIndexes.Add(Masters.Products.IndexOf(product));
                }
                pp.ProductIndexes = productIndexes.ToArray();
                // For processes tied to a product, input materials lose Production and part
                // outputs lose Quantity before the JSON is written.
                foreach (Process process in pp.Processes.Where(x => x.Product != null))
                {
                    foreach (InOut inOut in process.Inputs)
                    {
                        foreach (Material material in inOut.Materials)
                        {
                            if (material.Production != null) material.Production = null;
                        }
                    }
                    foreach (InOut inOut in process.Outputs)
                    {
                        foreach (Material material in inOut.Materials)
                        {
                            if (material.Part != null && material.Quantity != null) material.Quantity = null;
                        }
                    }
                }
            }
            foreach (var layout in Layouts)
            {
                if (Layouts.Count(x => x.Name == layout.Name) > 1)
                {
                    int n = 1;
                    while (Layouts.Any(x => x.Name == layout.Name + "-" + n)) n++;
                    layout.Name = layout.Name + "-" + n;
                }
                foreach (StaticTransportActivity sta in layout.StaticTransportActivities)
                {
                    sta.AssignmentsValue = GetAssignmentsValue(sta.Assignments);
                }
            }
            foreach (var sa in StationActivities)
            {
                sa.AssignmentsValue = GetAssignmentsValue(sa.Assignments);
                foreach (ToolingActivity ta in sa.ToolingActivities)
                {
                    ta.AssignmentsValue = GetAssignmentsValue(ta.Assignments);
                }
            }
            foreach (var ta in TransportActivities)
            {
                ta.AssignmentsValue = GetAssignmentsValue(ta.Assignments);
            }
            foreach (StationStatus ss in RenderingCondition.StationStatus)
            {
                // An empty tooling list is written as null, not as an empty array.
                ss.ToolingsValue = ss.Toolings.Count > 0 ? ss.Toolings.Select(x => x.Index).ToArray() : null;
            }
            var settings = new JsonSerializerSettings();
            // The patch form keeps null values, which NullValueHandling omits otherwise. This
            // gives every property a fixed JSON path, so baselines and hashes compare the same
            // shape.
            if (forJsonPatch)
            {
                settings.ContractResolver = new JsonPatchContractResolver();
            }
            else
            {
                settings.NullValueHandling = NullValueHandling.Ignore;
                settings.ContractResolver = includeAgentModel ? new ShouldSerializeContractResolver(includeBackgroundImageData)
                    : new ExcludeAgentModelContractResolver(includeBackgroundImageData);
            }
            return JsonConvert.SerializeObject(this, Formatting.None, settings);
        }

        /// <summary>
        /// Turns freshly deserialized flat values back into object references, then wires events
        /// unless initEvent is false. The order matters. Working hour groups are resolved before
        /// members and stations, agents before members, and production processes before layouts,
        /// because InitInOuts fills PartsList, which static transport materials and inventories
        /// then read. Layouts are resolved before activities and orders, because station ids are
        /// looked up in them.
        /// </summary>
        internal void AfterDeserializeObject(string owner, bool initEvent = true)
        {
            AccessOrg = Access;
            foreach (var wg in Masters.WorkingHourGroups)
            {
                // An index that is negative or past the end, such as the -1 written for null,
                // gives null.
                wg.Worktime = Masters.Worktimes.ElementAtOrDefault(wg.WorktimeIndex);
                wg.Calendar = Masters.Calendars.ElementAtOrDefault(wg.CalendarIndex);
                wg.Parent = Masters.WorkingHourGroups.ElementAtOrDefault(wg.ParentIndex);
            }
            foreach (var agent in Assets.Agents)
            {
                // Agent models are shared by name through the global AgentModel.Items. An unknown
                // name adds a new model that carries only the name, under the same lock that Patch
                // uses.
                if (agent.AgentModel == null && !string.IsNullOrEmpty(agent.Model))
                {
                    lock (AgentModel.ItemsLock)
                    {
                        agent.AgentModel = AgentModel.Items.FirstOrDefault(a => a.Name == agent.Model);
                        if (agent.AgentModel == null)
                        {
                            agent.AgentModel = new AgentModel { Name = agent.Model };
                            var modelItems = AgentModel.Items.ToList();
                            modelItems.Add(agent.AgentModel);
                            AgentModel.Items = modelItems.ToArray();
                        }
                    }
                }
                if (agent.OperationAreaValue != null)
                {
                    var opList = new List<Arc>();
                    foreach (string id in agent.OperationAreaValue.Split(','))
                    {
                        Arc arc = GetArcById(id);
                        if (arc != null) opList.Add(arc);
                    }
                    agent.OperationArea = opList.ToArray();
                }
                if (agent.Units != null)
                {
                    foreach (AgentUnit unit in agent.Units)
                    {
                        unit.Target = GetPlacementsById(unit.TargetValue);
                    }
                }
            }
            foreach (var member in Assets.Members)
            {
                // Looks for an icon whose Type is IconValue + 256 (IconValue 3 looks for Type
                // 259). If none matches, the first icon is used.
                member.Icon = IconList.FirstOrDefault(i => i.Type == member.IconValue + 256) ?? IconList.FirstOrDefault();
                member.WorkingHourGroup = Masters.WorkingHourGroups.ElementAtOrDefault(member.WorkingHourGroupIndex);
                member.Agent = Assets.Agents.ElementAtOrDefault(member.AgentIndex);
            }
            foreach (var pp in ProductionProcesses)
            {
                pp.Parent = this;
                foreach (int index in pp.ProductIndexes)
                {
                    // Masters.Products is indexed directly, so each stored product index must be
                    // in range or this throws.
                    pp.Products.Add(Masters.Products[index]);
                }
                foreach (Process process in pp.Processes)
                {
                    if (process.ProductIndex != null)
                    {
                        // ProcessIndex counts within this production process's own Products, not
                        // within Masters.Products.
                        process.Product = pp.Products.ElementAtOrDefault(process.ProductIndex.Value);
                    }
                    InitInOuts(process.Inputs, pp);
                    InitInOuts(process.Outputs, pp);
                }
            }
            foreach (var layout in Layouts)
            {
                layout.Parent = this;
                foreach (Station station in layout.Stations)
                {
                    station.WorkingHourGroup = Masters.WorkingHourGroups.ElementAtOrDefault(station.WorkingHourGroupIndex);
                    foreach (Port port in station.Ports)
                    {
                        if (port.PnValue != null)
                        {
                            // Each port reference string is resolved and then cleared, so a later
                            // call does not resolve it again.
                            port.Pn = GetPlacementsById(port.PnValue);
                            port.PnValue = null;
                        }
                        if (port.SrcValue != null)
                        {
                            port.Source = GetPlacementsById(port.SrcValue);
                            port.SrcValue = null;
                        }
                        if (port.DestValue != null)
                        {
                            port.Destination = GetPlacementsById(port.DestValue);
                            port.DestValue = null;
                        }
                        foreach (Arc arc in port.Arcs.Where(x => x.DestValue != null))
                        {
                            // Without a layout prefix, GetPlacementsById only searches the first
                            // layout. The fallback to this layout's parent ports by name catches
                            // destinations that lie in the current layout.
                            arc.Destination = GetPlacementsById(arc.DestValue);
                            if (arc.Destination == null)
                                arc.Destination = layout.ParentPorts.FirstOrDefault(x => x.Name == arc.DestValue);
                            arc.DestValue = null;
                        }
                    }
                }
                foreach (Node node in layout.Nodes)
                {
                    foreach (Arc arc in node.Arcs)
                    {
                        arc.Destination = GetPlacementsById(arc.DestValue);
                        if (arc.Destination == null)
                            arc.Destination = layout.ParentPorts.FirstOrDefault(x => x.Name == arc.DestValue);
                        arc.DestValue = null;
                    }
                }
                foreach (StaticTransportActivity sta in layout.StaticTransportActivities)
                {
                    sta.Assignments = GetAssignments(sta.AssignmentsValue);
                    if (sta.TransportMaterialsValue != null)
                    {
                        foreach (TransportMaterial material in sta.TransportMaterialsValue)
                        {
                            Part part = null;
                            // Materials with an Id share one Part per Id through PartsList, and a
                            // new Part is created and listed if needed. Events are not wired yet,
                            // so this add runs no duplicate check.
                            if (material.Id != null)
                            {
                                part = PartsList.FirstOrDefault(p => p.Id == material.Id);
                                if (part == null)
                                {
                                    part = new Part(material.Id, material.Name);
                                    PartsList.Add(part);
                                }
                            }
                            else
                            {
                                // Materials without an Id refer to a product by name. They are
                                // wrapped in a new Part that is not added to PartsList, and
                                // dropped if no product has that name.
                                var product = Masters.Products.FirstOrDefault(x => x.Name == material.Name);
                                if (product != null)
                                {
                                    part = new Part(product);
                                }
                            }
                            if (part != null)
                            {
                                sta.TransportMaterials.Add(part);
                            }
                        }
                        sta.TransportMaterialsValue = null;
                    }
                    foreach (TransportWork tw in sta.TransportWorks)
                    {
                        // A location name is looked up first among layout nodes and then in
                        // station ports, in station order.
                        tw.Location = layout.Nodes.FirstOrDefault(x => x.Name == tw.LocationValue);
                        if (tw.Location == null)
                        {
                            foreach (Station station in layout.Stations)
                            {
                                tw.Location = station.Ports.FirstOrDefault(x => x.Name == tw.LocationValue);
                                if (tw.Location != null) break;
                            }
                        }
                        if (tw.RouteItemsValue != null)
                        {
                            foreach (string item in tw.RouteItemsValue)
                            {
                                object route = layout.Nodes.FirstOrDefault(x => x.Name == item);
                                if (route == null)
                                {
                                    foreach (Station station in layout.Stations)
                                    {
                                        route = station.Ports.FirstOrDefault(x => x.Name == item);
                                        if (route != null) break;
                                    }
                                }
                                // A route is kept only if every item resolves; one unknown name
                                // empties the whole route.
                                if (route == null)
                                {
                                    tw.RouteItems.Clear();
                                    break;
                                }
                                tw.RouteItems.Add(route);
                            }
                        }
                    }
                }
            }
            foreach (var sa in StationActivities)
            {
                // Each stored string is resolved and then cleared. Unresolved references become
                // null here and are not validated, because the activity handlers are not wired
                // yet.
                sa.Station = GetStationById(sa.StationValue);
                sa.StationValue = null;
                sa.Product = GetProductByName(sa.ProductValue);
                sa.ProductValue = null;
                sa.Process = GetProcessById(sa.ProcessValue);
                sa.ProcessValue = null;
                sa.Assignments = GetAssignments(sa.AssignmentsValue);
                foreach (ToolingActivity ta in sa.ToolingActivities)
                {
                    ta.Assignments = GetAssignments(ta.AssignmentsValue);
                    ta.Tooling = Assets.Toolings.ElementAtOrDefault(ta.ToolingIndex);
                }
            }
            foreach (var ta in TransportActivities)
            {
                ta.Product = GetProductByName(ta.ProductValue);
                ta.ProductValue = null;
                ta.Station = GetStationById(ta.StationValue);
                ta.StationValue = null;
                ta.Process = GetProcessById(ta.ProcessValue);
                ta.ProcessValue = null;
                ta.NextStation = GetStationById(ta.NextStationValue);
                ta.NextStationValue = null;
                ta.NextProcess = GetProcessById(ta.NextProcessValue);
                ta.NextProcessValue = null;
                var layoutId = ta.Station.Parent.Id;
                ta.Assignments = GetAssignments(ta.AssignmentsValue);
            }
            // Goals, orders and station statuses refer to products by name and to processes and
            // stations by id.
            if (RenderingCondition != null)
            {
                foreach (var schedule in RenderingCondition.ProductionSchedules)
                {
                    foreach (var goal in (schedule.Goals.Where(x => x.ProductValue != null)))
                    {
                        goal.Product = GetProductByName(goal.ProductValue);
                        goal.ProductValue = null;
                    }
                    foreach (var order in schedule.Orders)
                    {
                        if (order.ProductValue != null)
                        {
                            order.Product = GetProductByName(order.ProductValue);
                            order.ProductValue = null;
                        }
                        if (order.ProcessValue != null)
                        {
                            order.Process = GetProcessById(order.ProcessValue);
                            order.ProcessValue = null;
                        }
                        if (order.StationValue != null)
                        {
                            order.Station = GetStationById(order.StationValue);
                            order.StationValue = null;
                        }
                        if (order.StationsValue != null)
                        {
                            foreach (string id in order.StationsValue)
                            {
                                var station = GetStationById(id);
                                if (station != null) order.Stations.Add(station);
                            }
                            order.StationsValue = null;
                        }
                    }
                }
                foreach (StationStatus ss in RenderingCondition.StationStatus)
                {
                    ss.Station = GetStationById(ss.StationValue);
                    foreach (Inventory inventory in ss.Inventories)
                    {
                        if (inventory.PartValue != null)
                        {
                            // PartsList is already filled from production processes and static
                            // transport materials at this point, so inventory part ids are
                            // resolved against those parts.
                            inventory.Part = PartsList.FirstOrDefault(p => p.Id == inventory.PartValue);
                        }
                        else if (inventory.ProductValue != null)
                        {
                            inventory.Product = GetProductByName(inventory.ProductValue);
                        }
                    }
                    // The tooling list is rebuilt from scratch from the stored indexes.
                    // Assets.Toolings is indexed directly, so each index must be in range.
                    ss.Toolings.Clear();
                    if (ss.ToolingsValue != null)
                        foreach (int index in ss.ToolingsValue)
                            ss.Toolings.Add(Assets.Toolings[index]);
                }
            }
            foreach (AssetView assetView in AssetViews)
            {
                // An asset value is first read as a process id and, if that fails, as a placement
                // id.
                assetView.Asset = GetProcessById(assetView.AssetValue)
                    ?? GetPlacementsById(assetView.AssetValue);
            }
            // Passing initEvent false leaves the collection handlers unwired, and OnDeserializing
            // stays true.
            if (initEvent) InitEvents();
        }

        /// <summary>
        /// Resolves each InOut's destination and its materials' parts for one production process,
        /// and records each InOut in the Parents of its parts.
        /// </summary>
        private void InitInOuts(ObservableCollection<InOut> inOuts, ProductionProcess pp)
        {
            foreach (var inOut in inOuts)
            {
                if (inOut.DestValue != null)
                {
                    // DestValue has the form "productionProcessName:processIndex"; "Assembly:2"
                    // means the third process of the production process named Assembly. The second
                    // part is read with int.Parse, so it must be present and numeric.
                    string[] ids = inOut.DestValue.Split(':');
                    int pNo = int.Parse(ids[1]);
                    // A negative index means no destination, and DestValue is left as it is.
                    if (pNo > -1)
                    {
                        // The current production process is checked by name first, so it can be
                        // resolved even though it is still being set up. Other production
                        // processes are found by name in the collection.
                        if (pp.Name == ids[0])
                        {
                            if (pp.Processes.Count > pNo)
                            {
                                inOut.Destination = pp.Processes[pNo];
                                // DestValue is cleared only when the target was found. An
                                // unresolved value stays and is written back on the next
                                // serialize.
                                inOut.DestValue = null;
                            }
                        }
                        else
                        {
                            var prodProcess = ProductionProcesses.FirstOrDefault(x => x.Name == ids[0]);
                            if (prodProcess != null && prodProcess.Processes.Count > pNo)
                            {
                                inOut.Destination = prodProcess.Processes[pNo];
                                inOut.DestValue = null;
                            }
                        }
                    }
                }
                foreach (Material material in inOut.Materials)
                {
                    if (material.Id != null)
                    {
                        material.Part = PartsList.FirstOrDefault(p => p.Id == material.Id);
                        if (material.Part == null)
                        {
                            material.Part = new Part(material.Id, material.Name);
                            PartsList.Add(material.Part);
                        }
                        // The Id and Name have been moved into the shared Part, so they are
                        // cleared. This also makes the ProductionProcesses handler skip these
                        // materials later.
                        material.Id = null;
                        material.Name = null;
                    }
                    if (material.Part != null)
                    {
                        // Parents is replaced by the returned collection. Materials that already
                        // had a Part, without an Id, are recorded here as well.
                        material.Part.Parents = material.Part.Parents.Add(inOut);
                    }
                }
            }
        }

        /// <summary>
        /// Encodes assignments as a comma-separated list of indexes written earlier in
        /// SerializeToJson. Working hour groups get a ':' prefix and members are bare, so a group
        /// at index 2 plus the member at index 0 gives ":2,0". Other types are skipped, and an
        /// empty result is null.
        /// </summary>
        private string GetAssignmentsValue(ObservableCollection<object> assignments)
        {
            var idList = new List<string>();
            foreach (var assignment in assignments)
            {
                Type assigntype = assignment.GetType();
                if (assigntype.Equals(typeof(WorkingHourGroup)))
                {
                    WorkingHourGroup group = assignment as WorkingHourGroup;
                    idList.Add(":" + group.Index.ToString());
                }
                else if (assigntype.Equals(typeof(Member)))
                {
                    var member = assignment as Member;
                    idList.Add(member.Index.ToString());
                }
            }
            return idList.Count > 0 ? String.Join(",", idList) : null;
        }

        /// <summary>
        /// Reverses GetAssignmentsValue. Entries that are not numbers or that point past the end of
        /// their list are skipped, and null gives an empty collection.
        /// </summary>
        private ObservableCollection<object> GetAssignments(string assignments)
        {
            var list = new ObservableCollection<object>();
            if (assignments != null)
            {
                foreach (string assign in assignments.Split(','))
                {
                    if (assign.StartsWith(":"))
                    {
                        if (int.TryParse(assign.Substring(1), out int index))
                        {
                            if (Masters.WorkingHourGroups.Count > index)
                                list.Add(Masters.WorkingHourGroups[index]);
                        }
                    }
                    else
                    {
                        if (int.TryParse(assign, out int index))
                        {
                            if (Assets.Members.Count > index)
                                list.Add(Assets.Members[index]);
                        }
                    }
                }
            }
            return list;
        }

        private Product GetProductByName(string name)
        {
            // A null name gives null; otherwise the first product with that exact name is used.
            if (name == null) return null;
            return Masters.Products.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Reads ids of the form "productionProcessName:processIndex". A missing ':', a non-numeric
        /// index, an unknown name or an index out of range all give null.
        /// </summary>
        internal Process GetProcessById(string id)
        {
            Process process = null;
            if (!string.IsNullOrEmpty(id))
            {
                string[] ids = id.Split(':');
                if (ids.Length > 1 && int.TryParse(ids[1], out int pNo))
                {
                    var pp = ProductionProcesses.FirstOrDefault(x => x.Name == ids[0]);
                    if (pp != null)
                    {
                        process = pp.Processes.ElementAtOrDefault(pNo);
                    }
                }
            }
            return process;
        }

        /// <summary>
        /// Reads "layoutName:stationIndex" to find a station by position in a named layout. An id
        /// without ':' is taken as a station name and searched across all layouts in order,
        /// returning the first match.
        /// </summary>
        private Station GetStationById(string id)
        {
            Station station = null;
            if (!string.IsNullOrEmpty(id))
            {
                string[] ids = id.Split(':');
                if (ids.Length > 1)
                {
                    if (int.TryParse(ids[1], out int sNo))
                    {
                        var layout = Layouts.FirstOrDefault(x => x.Name == ids[0]);
                        if (layout != null)
                        {
                            station = layout.Stations.ElementAtOrDefault(sNo);
                        }
                    }
                }
                else
                {
                    foreach (Layout layout in Layouts)
                    {
                        station = layout.Stations.FirstOrDefault(x => x.Name == id);
                        if (station != null) break;
                    }
                }
            }
            return station;
        }

        /// <summary>
        /// Reads "layoutName:arcName", or a bare arc name looked up in the first layout, matching
        /// what SerializeToJson writes. Arcs are searched on nodes, then on station ports, then on
        /// parent ports, and the first match wins.
        /// </summary>
        private Arc GetArcById(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                Layout layout = null;
                string[] ids = id.Split(':');
                if (ids.Length > 1)
                {
                    layout = Layouts.FirstOrDefault(x => x.Name == ids[0]);
                    id = ids[1];
                }
                else
                {
                    layout = Layouts.FirstOrDefault();
                }
                if (layout != null)
                {
                    foreach (var node in layout.Nodes)
                    {
                        var arc = node.Arcs.FirstOrDefault(x => x.Name == id);
                        if (arc != null) return arc;
                    }
                    foreach (var station in layout.Stations)
                    {
                        foreach (var port in station.Ports)
                        {
                            var arc = port.Arcs.FirstOrDefault(x => x.Name == id);
                            if (arc != null) return arc;
                        }
                    }
                    foreach (var port in layout.ParentPorts)
                    {
                        var arc = port.Arcs.FirstOrDefault(x => x.Name == id);
                        if (arc != null) return arc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves several id forms. "L:3:1" gives port 1 of station 3 in layout L. "L::4" gives
        /// node 4. "L:3" gives station 3. "L:name", or a bare "name" in the first layout, gives a
        /// node, station port or parent port with that name, searched in that order. Anything
        /// unresolved gives null.
        /// </summary>
        internal object GetPlacementsById(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                string[] ids = id.Split(':');
                var layout = ids.Length > 1 ? Layouts.FirstOrDefault(x => x.Name == ids[0]) : Layouts.FirstOrDefault();
                if (layout != null)
                {
                    // With three or more parts, a non-numeric last or middle part gives null; no
                    // name lookup is attempted.
                    if (ids.Length > 2)
                    {
                        if (int.TryParse(ids[2], out int pNo))
                        {
                            if (!string.IsNullOrEmpty(ids[1]))
                            {
                                if (int.TryParse(ids[1], out int sNo))
                                {
                                    var station = layout.Stations.ElementAtOrDefault(sNo);
                                    if (station == null) return null;
                                    return station.Ports.ElementAtOrDefault(pNo);
                                }
                            }
                            else
                            {
                                return layout.Nodes.ElementAtOrDefault(pNo);
                            }
                        }
                    }
                    else
                    {
                        // With two parts, a numeric second part selects a station by index. A
                        // non-numeric second part falls through to the name lookup using only that
                        // part.
                        if (ids.Length == 2)
                        {
                            id = ids[1];
                            if (int.TryParse(id, out int sNo))
                                return layout.Stations.ElementAtOrDefault(sNo);
                        }
                        var node = layout.Nodes.FirstOrDefault(x => x.Name == id);
                        if (node != null) return node;

                        Port port = null;
                        foreach (var station in layout.Stations)
                        {
                            port = station.Ports.FirstOrDefault(x => x.Name == id);
                            if (port != null) return port;
                        }
                        var parentPort = layout.ParentPorts.FirstOrDefault(x => x.Name == id);
                        if (parentPort != null) return parentPort;
                    }
                }
            }
            return null;
        }
        #endregion
    }
}
