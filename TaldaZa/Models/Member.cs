/*
 * A member with a name, a count defaulting to 1, and links to an icon, a working hour group and an
 * agent. The links are JsonIgnore and saved instead as numbers: the linked objects' Index values
 * and an icon number. Each of these falls back to the value read from JSON when its link is unset.
 */
using Newtonsoft.Json;
using System.Diagnostics;


namespace TaldaZa.Models
{
	[DebuggerDisplay(@"\{Member '{Name}' Icon:{IconValue}\}")]
	public sealed class Member
	{
		public Member(string name)
		{
			Name = name;
		}


		[JsonConstructor]
		internal Member()
		{
		}

		public string Name { get; set; }

		[JsonIgnore]
		[EditRule(ReferOnly = true, DisableNew = true)]
		public IconData Icon { get; set; }

		public int Count { get; set; } = 1;

		/// <summary>
		/// work time and break time that this member mounted
		/// </summary>
		[JsonIgnore]
		[EditRule(ReferOnly = true, DisableNew = true)]
		public WorkingHourGroup WorkingHourGroup { get; set; }

		/// <summary>
		/// target agent that this member registered
		/// </summary>
		[JsonIgnore]
		[EditRule(ReferOnly = true, DisableNew = true)]
		public Agent Agent { get; set; }


		#region internal properties
		internal int Index = -1;

		int workingHourGroupIndex = -1, agentIndex = -1;
		#endregion


		#region serialize properties
		[JsonProperty("Icon")]
		internal int IconValue
		{
			get
			{
				if (Icon == null)
					return iconValue;
				// An icon of Type 300 is written as 44.
				return Icon.Type - 256;
			}

			set
			{
				iconValue = value;
			}
		}
		int iconValue;

		[JsonProperty("WorkingHourGroup")]
		internal int WorkingHourGroupIndex
		{
			get
			{
				// A linked group whose Index is -1 saves -1; the stored index is used only when no
				// group is linked.
				return WorkingHourGroup?.Index ?? workingHourGroupIndex;
			}

			set
			{
				workingHourGroupIndex = value;
			}
		}

		[JsonProperty("Agent")]
		internal int AgentIndex
		{
			get
			{
				return Agent?.Index ?? agentIndex;
			}

			set
			{
				agentIndex = value;
			}
		}
		#endregion
	}
}
