/*
 * A tooling with stock, set time, release time, life, a unit and a policy. Every name passes
 * through ExtensionMethods.ValidateNotNullorWhiteSpace. Index and IsValid are maintained by the
 * project's asset collection, and IsValid follows whether the tooling is in it.
 */
using Newtonsoft.Json;
using System.Diagnostics;


namespace TaldaZa.Models
{
	[DebuggerDisplay(@"\{Tooling '{Name}' Index:{Index}\}")]
	public sealed class Tooling
	{
		public Tooling(string name)
		{
			Name = name;
		}

		/// <summary>
		/// Parameterless constructor for Json.NET; it leaves name null until a value is assigned.
		/// </summary>
		[JsonConstructor]
		internal Tooling()
		{
		}

		public string Name
		{
			get { return name; }
			set
			{
				name = ExtensionMethods.ValidateNotNullorWhiteSpace(value, "Tooling.Name");
			}
		}

		public int Stock { get; set; }
		public double SetTime { get; set; }
		public double ReleaseTime { get; set; }
		public double Life { get; set; }

		public ToolingUnit Unit { get; set; }
		public ToolingPolicy Policy { get; set; }


		#region internal properties
		internal int Index = -1;

		internal bool IsValid;
		#endregion


		string name;
	}
}
