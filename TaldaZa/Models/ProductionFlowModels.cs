/*
 * ProductionProcess keeps observable lists of Process and Product items, and its change handlers
 * keep the owning Project in step as items come and go. Adding a process sets back-references,
 * registers its materials' parts in the project's parts list and numbers the process. Removing or
 * resetting processes deletes station and transport activities that use them, unlinks their parts
 * and drops parts that no InOut uses any more. Removing a product removes the processes built on
 * it, and Product itself is a named item whose name is checked on every assignment.
 */
using System;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Linq;

namespace TaldaZa.Models
{
  public sealed class ProductionProcess
  {
    /// <summary>
    /// Property initializers run before this body, so both collections exist when the handlers are
    /// attached, and the public constructor chains here.
    /// </summary>
    [JsonConstructor]
	internal ProductionProcess()
	{
		Processes.CollectionChanged += Processes_CollectionChanged;
		Products.CollectionChanged += Products_CollectionChanged;
	}

	/// <summary>
	/// An empty or null desc leaves Desc at null rather than storing an empty string.
	/// </summary>
	public ProductionProcess(string name, string desc = null) : this()
	{
		Name = name;
		if (!string.IsNullOrEmpty(desc))
			Desc = desc;
	}

	/// <summary>
	/// Next Idx handed to added processes that have no ProductIndex; it only grows until a Reset
	/// sets it back to 0.
	/// </summary>
	int processIdx;

	#region Properties

	[JsonIgnore, EditRule(Ignore = true, ReferOnly = true, DisableNew = true)]
	public Project Parent { get; internal set; }

	[JsonProperty, EditRule(Ignore = true)]
	public int? Id { get; internal set; }

	string name;
	/// <summary>
	/// Every assignment, including the constructor's, passes through ValidateNotNullorWhiteSpace
	/// labelled "ProductionProcess.Name".
	/// </summary>
	[EditRule(Mandatory = true)]
	public string Name { get => name; set => name = value.ValidateNotNullorWhiteSpace(nameof(ProductionProcess) + "." + nameof(Name)); }
	public string Desc { get; set; }

	/// <summary>
	/// Packs Visibility into bits 4–5 and TabIndex into the low 4 bits, e.g. Visibility 1 with
	/// TabIndex 3 gives 16 + 3 = 19, while Visibility 0 always writes 0.
	/// </summary>
	[JsonProperty("Visibility")]
	internal int? VisibilityValue
	{
		get {
			var r = (int)Visibility * 16;
			return r > 0 && TabIndex > 0 ? r + TabIndex : r;
		}

		set {
			if (value.HasValue)
			{
				// A stored 0x35 gives r = 3, which is clamped to 2, and the tab 5 is read only for
				// a non-zero Visibility; null leaves both properties unchanged.
				int r = (value.Value & 0x30) >> 4;
				Visibility = (VisibilityEx)(r > 2 ? 2 : r);
				if (Visibility > 0)
					TabIndex = (value.Value & 0xf);
			}
		}
	}

	[JsonProperty("Updated")]
	internal long? UpdatedLong { get; set; }
  #endregion

  #region Methods
	void Processes_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		var partsList = Parent?.PartsList;
		if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
        {
			foreach (Process p in e.NewItems)
			{
				var inOuts = new System.Collections.Generic.List<InOut>(p.Inputs);
				inOuts.AddRange(p.Outputs);

                if (partsList != null)
                {
					var addingParts = new System.Collections.Generic.List<Part>();
					foreach (var inOut in inOuts)
					{
						// Materials are matched to project parts by Id; a different part already
						// holding that Id makes the new process be taken out again before the
						// throw, so the list never keeps it.
						foreach (var m in inOut.Materials.Where(x => x.Id != null))
						{
							var part = partsList.FirstOrDefault(x => x.Id == m.Part.Id);

							if (part == null)
							{
								if (!addingParts.Contains(m.Part))
									addingParts.Add(m.Part);
							}
							else if (!part.Equals(m.Part))
							{
								Processes.Remove(p);
								throw new ArgumentException("Invalid part id specified: " + part.Id);
							}
						}
					}
					// Parts are added only after every material has passed the check, so a
					// rejected process leaves the parts list untouched.
					addingParts.ForEach(x => partsList.Add(x));

					// Each part records the InOut it appears in; the Remove branch uses this count
					// to drop a part once nothing uses it.
					foreach (var inOut in inOuts)
						foreach (var m in inOut.Materials.Where(x => x.Part != null))
							m.Part.Parents = m.Part.Parents.Add(inOut);
                }

				p.Parent = this;
				foreach (var inOut in inOuts)
					inOut.Parent = p;

                // Processes with a ProductIndex keep their own Idx; the others are numbered in
                // order of addition.
                if (!p.ProductIndex.HasValue)
                    p.Idx = processIdx++;
			}
		}
		else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
		{
			foreach (Process p in e.OldItems)
			{
				foreach (var o in Processes)
					o.Disconnect(p);
				p.Parent = null;

				// Without a Parent the empty arrays make the loops skip; ToArray copies so the
				// project lists can be changed while iterating.
				var acts = Parent?.StationActivities.Where(x => x.Process == p).ToArray() ?? new StationActivity[0];
				for (var i = 0; i < acts.Length; i++)
				{
					Parent.StationActivities.Remove(acts[i]);
				}

				var tacts = Parent?.TransportActivities.Where(x => x.Process == p || x.NextProcess == p).ToArray() ?? new TransportActivity[0];
                for (var i = 0; i < tacts.Length; i++)
                {
                    Parent.TransportActivities.Remove(tacts[i]);
                }

				
				if (partsList != null)
				{
					var inOuts = new System.Collections.Generic.List<InOut>(p.Inputs);
					inOuts.AddRange(p.Outputs);
					foreach (var inOut in inOuts)
						foreach (var m in inOut.Materials.Where(x => x.Part != null))
						{
							m.Part.Parents = m.Part.Parents.Remove(inOut);
							if (m.Part.Parents.Length == 0)
								partsList.Remove(m.Part);
						}
				}
			}

			// Shifts later indexes down by one, e.g. removing at 2 turns an Index of 5 into 4.
			var offset = e.OldStartingIndex;
			foreach (var p in Processes)
				if (p.Index.HasValue && p.Index > offset)
					p.Index = p.Index - 1;
		}
		else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
		{
			// By Reset the collection is already empty, so affected activities are found through
			// Process.Parent still pointing here.
			var acts = Parent?.StationActivities.Where(x => x.Process.Parent == this).ToArray() ?? new StationActivity[0];
			for (int j = 0; j < acts.Length; j++)
			{
				Parent.StationActivities.Remove(acts[j]);
			}

			var tacts = Parent?.TransportActivities.Where(x => x.Process.Parent == this || x.NextProcess.Parent == this).ToArray() ?? new TransportActivity[0];
			for (int j = 0; j < tacts.Length; j++)
				Parent.TransportActivities.Remove(tacts[j]);

			processIdx = 0;

			var detached = new System.Collections.Generic.List<Process>();
			foreach (var p in partsList?.ToArray() ?? new Part[0])
				foreach (var inOut in p.Parents.Where(x => x.Parent.Parent.Equals(this)).ToArray())
				{
					detached.Add(inOut.Parent);
					if (partsList != null)
					{
						p.Parents = p.Parents.Remove(inOut);
						if (p.Parents.Length == 0)
							partsList.Remove(p);
					}
				}
			// Parent is cleared only after the scan because the filter above reads
			// inOut.Parent.Parent.
			detached.ForEach(x => x.Parent = null);
		}
	}

	/// <summary>
	/// A product without IsValid is added to the project's Masters.Products, or rejected when there
	/// is no project; a valid product listed twice loses its later entry before the throw.
	/// </summary>
	void Products_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
		{
			foreach (Product p in e.NewItems)
			{
				if (!p.IsValid)
				{
					if (Parent == null)
					{
						Products.Remove(p);
						throw new ArgumentException("Must be available in the Masters.Products: " + p?.Name);
					}

					Parent.Masters.Products.Add(p);
				}
				else if (Products.Count(x => x == p) > 1)
				{
					Products.RemoveAt(Products.ToList().LastIndexOf(p));
					throw new ArgumentException("Duplicated in ProductionProcess.Products: " + p?.Name);
				}
			}
		}
		else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
		{
			// Each process bound to a removed product is taken out, which runs the process Remove
			// branch above.
			foreach (Product p in e.OldItems)
				foreach (var pl in Processes.Where(x => x.Product == p).ToArray())
					Processes.Remove(pl);
		}
		else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
		{
			foreach (var p in Processes.Where(x => x.Product != null).ToArray())
				Processes.Remove(p);
		}
	}

	[JsonProperty]
	public ObservableCollection<Process> Processes { get; internal set; } = new ObservableCollection<Process>();

	[JsonProperty]
	internal int[] ProductIndexes { get; set; } = new int[0];

	[JsonIgnore]
	public ObservableCollection<Product> Products { get; internal set; } = new ObservableCollection<Product>();

	[JsonIgnore]
	public VisibilityEx Visibility { get; set; } = VisibilityEx.Expanded;

	[JsonIgnore, EditRule(Ignore = true)]
	public int TabIndex { get; set; } = -1;

	[JsonProperty("Extended")]
	internal System.Collections.Generic.Dictionary<string, System.Dynamic.ExpandoObject> ExtendedValue { get; set; } = new System.Collections.Generic.Dictionary<string, System.Dynamic.ExpandoObject>();

	/// <summary>
	/// Null UpdatedLong gives tick 0, i.e. DateTime.MinValue.
	/// </summary>
	[JsonIgnore]
	public DateTime Updated => new DateTime(UpdatedLong ?? 0);

	[JsonIgnore, EditRule(Ignore = true)]
	public object Extended => ExtendedValue.GetValue();
  #endregion
  }

	public sealed class Product
  {
    [JsonConstructor]
	internal Product()
	{
	}

	public Product(string name, string desc = null)
	{
		Name = name;

		if (!string.IsNullOrEmpty(desc))
			Desc = desc;
	}
	/// <summary>
	/// Read by ProductionProcess.Products_CollectionChanged to decide whether a product must first
	/// go into the project's Masters.Products.
	/// </summary>
	internal bool IsValid = false;

	#region Properties
	string name;
	[EditRule(Mandatory = true)]
	public string Name { get => name; set => name = value.ValidateNotNullorWhiteSpace(nameof(Product) + "." + nameof(Name)); }
	public string Desc { get; set; }
	#endregion
  }

}
