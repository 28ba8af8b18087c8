/*
 * Models a transport activity's setup: parts to move, assigned groups or members, and a list of
 * transport works. Each transport work has a location, a route of ports or nodes, and load/unload
 * operations. Object references are JsonIgnore and written through serialize properties as ids or
 * names. When the live collections are empty or hold unnamed items, the getters return what was
 * last read from JSON. TransportMaterial is the id-and-name shape used for saved materials.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace TaldaZa.Models
{
	public sealed class StaticTransportActivity
	{
		[JsonIgnore]
		public ObservableCollection<Part> TransportMaterials { get; set; } = new ObservableCollection<Part>();

		[JsonIgnore]
		[EditRule(ReferOnly = true, ObjectType = new[] { typeof(WorkingHourGroup), typeof(Member) })]
		public ObservableCollection<object> Assignments { get; internal set; } = new ObservableCollection<object>();

		public ObservableCollection<TransportWork> TransportWorks { get; set; } = new ObservableCollection<TransportWork>();

		public string WorkerBehavior { get; set; }
		public string Behavior { get; set; }
		public string Activation { get; set; }


		#region serialize properties
		[JsonProperty("Assignments")]
		internal string AssignmentsValue { get; set; }

		[JsonProperty("TransportMaterials")]
		internal TransportMaterial[] TransportMaterialsValue
		{
			get
			{
				// Each read with parts present replaces the stored array with a fresh id/name
				// copy; otherwise the stored array is returned as is.
				if (TransportMaterials.Count > 0)
				{
					List<TransportMaterial> tms = new List<TransportMaterial>();
					foreach (var item in TransportMaterials)
					{
						tms.Add(new TransportMaterial() { Id = item.Id, Name = item.Name });
					}
					transportMaterialsValue = tms.ToArray();
				}
				return transportMaterialsValue;
			}

			set
			{
				transportMaterialsValue = value;
			}
		}
		TransportMaterial[] transportMaterialsValue;
		#endregion
	}


	sealed class TransportMaterial
	{
		public string Id { get; set; }
		public string Name { get; set; }
	}


	public sealed class TransportWork
	{
		/// <summary>
		/// Port or Node
		/// </summary>
		[JsonIgnore]
		[EditRule(ReferOnly = true, ObjectType = new[] { typeof(Port), typeof(Node) })]
		public object Location 
		{
			get { return location; }
			set
			{
				var type = value?.GetType();
				// Only null, a Port or a Node is accepted, matched by exact type; any other value
				// is ignored and the old location stays.
				if (type == null || type == typeof(Port) || type == typeof(Node))
					location = value;
			}
		}

		[System.Obsolete]
		public string Routing { get; set; }

		/// <summary>
		/// Port or Node
		/// </summary>
		[JsonIgnore]
		[EditRule(ReferOnly = true, ObjectType = new[] { typeof(Port), typeof(Node) })]
		public ObservableCollection<object> RouteItems { get; set; } = new ObservableCollection<object>();

		public ObservableCollection<Operation> Operations { get; set; } = new ObservableCollection<Operation>();


		#region serialize properties
		[JsonProperty("Location")]
		internal string LocationValue
		{
			get
			{
				if (Location is Port port)
					return port.Name;
				else if (Location is Node node)
					return node.Name;
				else
					return locationValue;
			}
			set
			{
				locationValue = value;
			}
		}
		string locationValue;
		object location;

		[JsonProperty("RouteItems")]
		internal string[] RouteItemsValue
		{
			get
			{
				// Maps each route item to its name, giving null for anything that is not a Node or
				// Port.
				var rss = RouteItems.Select(x => x is Node node ? node.Name : x is Port port ? port.Name : (string)null).ToArray();
				// An empty route, or any null entry, returns the whole stored array instead of a
				// partial list. For example, [node A, port B] yields ["A","B"], but [node A, 5] or
				// a node with a null name yields the value read from JSON.
				if (rss.Length == 0 || rss.Contains(null))
					return routeItemsValue;
				else
					return rss;
			}
			set
			{
				routeItemsValue = value;
			}
		}
		string[] routeItemsValue;
		#endregion
	}


	public sealed class Operation
	{
		public int Load { get; set; }
		public double LoadTime { get; set; }
		public int Unload { get; set; }
		public double UnloadTime { get; set; }
	}
}
