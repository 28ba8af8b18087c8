/*
 * Holds a project's agent record with its free-form properties, tables and units. References to
 * other objects (the agent model, a unit's port or node target) are kept as live objects for
 * editing but written to JSON as name strings through internal serialize properties. While no
 * object is set, each such getter falls back to the string last stored in its backing field.
 */
using Newtonsoft.Json;
using System.Diagnostics;


namespace TaldaZa.Models
{
	[DebuggerDisplay(@"\{Agent {Name}, Index:{Index}\}")]
	public sealed class Agent
	{
		public Agent(string name = null)
		{
			Name = name;
		}


		public string Name
		{
			get { return name; }
			// A blank value never replaces a real name; it sets "unnamed" only when the current
			// name is also blank, so new Agent() and new Agent(null) both end up named "unnamed".
			set
			{
				if (!string.IsNullOrWhiteSpace(value) && name != value)
				{
					name = value;
				}
				else if (string.IsNullOrWhiteSpace(name))
				{
					name = "unnamed";
				}
			}
		}

		[EditRule(ReferOnly = true)]
		public AgentModel AgentModel { get; set; }

		public int? Icon { get; set; }

		[JsonIgnore]
		[EditRule(ReferOnly = true)]
		public Arc[] OperationArea { get; set; }

		public AgentProperty[] Properties { get; set; }

		public AgentTable[] Tables { get; set; }

		public AgentUnit[] Units { get; set; }


		#region internal properties
		/// <summary>
		/// -1 marks an agent outside any list; Assets resets it to -1 when the agent is removed,
		/// and Member.AgentIndex saves this value.
		/// </summary>
		internal int Index = -1;
		#endregion


		#region serialize properties
		[JsonProperty]
		internal string Model
		{
			// Writes the attached model's name, or the string read from JSON when no model is
			// attached.
			get { return AgentModel?.Name ?? model; }
			set
			{
				model = value;
			}
		}
		string name, model;

		/// <summary>
		/// The Arc array is JsonIgnore, so the operation area is saved only as this string.
		/// </summary>
		[JsonProperty("OperationArea")]
		internal string OperationAreaValue { get; set; }
		#endregion
	}


	public sealed class AgentProperty
	{
		public string Type { get; set; }

		public string Name { get; set; }

		public string Value { get; set; }
	}


	public sealed class AgentTable
	{
		public string Name { get; set; }

		public AgentProperty[][] Rows { get; set; }
	}


	public sealed class AgentUnit
	{
		public string Name { get; set; }

		[JsonIgnore]
		[EditRule(ReferOnly = true, ObjectType = new[] { typeof(Port), typeof(Node) })]
		public object Target
		{
			get { return target; }
			// Types are compared exactly, so any value other than null, a Port or a Node is
			// silently ignored and the old target stays.
			set
			{
				var type = value?.GetType();
				if (type == null || type == typeof(Port) || type == typeof(Node))
					target = value;
			}
		}

		public AgentProperty[] Properties { get; set; }

		public AgentTable[] Tables { get; set; }


		#region serialize properties
		[JsonProperty("Target")]
		internal string TargetValue
		{
			get
			{
				// Falls back to the stored string only when Target is null.
				if (Target is Port port)
					return port.Name;
				else if (Target is Node node)
					return node.Name;
				else
					return targetValue;
			}
			set
			{
				targetValue = value;
			}
		}
		string targetValue;
		object target;
		#endregion
	}
}
