/*
 * Describes agent model definitions: version, naming, aliases, a link, parameter definitions and
 * unit definitions, all with internal setters so only this assembly fills them. The loaded models
 * live in the static Items array, paired with ItemsLock and the Loading flag. LoadingState text is
 * announced to listeners through LoadingStateChanged. Parameters, Property, Unit and Column are
 * the nested shapes of a definition.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;


namespace TaldaZa.Models
{
	[DebuggerDisplay(@"\{AgentModel {Name} Version={Version} ({Header}) {Type}\}")]
	public sealed class AgentModel
	{
		internal static bool Loading = false;

		[JsonProperty]
		public string Version { get; internal set; }

		[JsonProperty]
		public string Name { get; internal set; }

		[JsonProperty]
		public string Header { get; internal set; }

		[JsonProperty]
		public string Type { get; internal set; }

		/// <summary>
		/// Starts as an empty array, so readers can enumerate without a null check unless null is
		/// assigned.
		/// </summary>
		[JsonProperty]
		public string[] Aliases { get; internal set; } = new string[] { };

		[JsonProperty]
		public string LinkText { get; internal set; }

		[JsonProperty]
		public Uri LinkUrl { get; internal set; }

		[JsonProperty]
		public Parameters Parameters { get; internal set; }

		[JsonProperty]
		public Unit[] Units { get; internal set; } = new Unit[] { };


		public static event Action LoadingStateChanged;

		internal static string loadingState;
		public static string LoadingState
		{
			get
			{
				return loadingState;
			}

			// The event fires on every assignment, even when the value is unchanged, so listeners
			// may be called repeatedly with the same text.
			set
			{
				if (loadingState != value)
				{
					loadingState = value;
				}
				LoadingStateChanged?.Invoke();
			}
		}


		[JsonProperty]
		public static AgentModel[] Items { get; internal set; } = new AgentModel[] { };

		/// <summary>
		/// Lock object paired with the static Items array.
		/// </summary>
		internal static readonly object ItemsLock = new object();


		/// <summary>
		/// Overwrites every field except Name, so an existing instance keeps its identity and name
		/// while taking new content; Aliases, Parameters and Units are shared by reference, not
		/// cloned.
		/// </summary>
		internal void Copy(AgentModel agent)
		{
			Version = agent.Version;
			Aliases = agent.Aliases;
			Header = agent.Header;
			Type = agent.Type;
			LinkText = agent.LinkText;
			LinkUrl = agent.LinkUrl;
			Parameters = agent.Parameters;
			Units = agent.Units;
		}
	}



	public sealed class Parameters
	{
		[JsonProperty]
		public bool Area { get; internal set; }

		[JsonProperty]
		public Property[] Properties { get; internal set; }
	}


	public sealed class Property
	{
		[JsonProperty]
		public string Type { get; internal set; }

		[JsonProperty]
		public string Name { get; internal set; }

		[JsonProperty]
		public string Header { get; internal set; }

		[JsonProperty]
		public string Defvalue { get; internal set; }

		[JsonProperty]
		public string Pattern { get; internal set; }

		[JsonProperty]
		public bool Hide { get; internal set; }

		[JsonProperty]
		public string Title { get; internal set; }

		[JsonProperty]
		public Column[] Columns { get; internal set; }
	}


	public sealed class Unit
	{
		[JsonProperty]
		public string Name { get; internal set; }

		[JsonProperty]
		public string Header { get; internal set; }

		[JsonProperty]
		public string Target { get; internal set; }

		[JsonProperty]
		public Property[] Properties { get; internal set; }
	}


	public sealed class Column
	{
		[JsonProperty]
		public string Type { get; internal set; }

		[JsonProperty]
		public string Name { get; internal set; }

		[JsonProperty]
		public string Header { get; internal set; }

		[JsonProperty]
		public string Defvalue { get; internal set; }

		[JsonProperty]
		public string Pattern { get; internal set; }
	}
}
