/*
 * Holds a project's agents, toolings and members in observable collections and reacts to their
 * changes to keep the owning Project consistent. Removing an agent or member resets its Index to
 * -1. Removing a tooling marks it invalid and clears invalid toolings from tooling activities.
 * Adding a member pulls its working hour group and agent into the project, and removing one strips
 * it from assignment lists. Parent must be set before tooling or member changes fire, since those
 * handlers dereference it.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;


namespace TaldaZa.Models
{
	public sealed class Assets
	{
		[JsonProperty]
		[EditRule(EditBelowOnly = true)]
		public ObservableCollection<Agent> Agents { get; internal set; } = new ObservableCollection<Agent>();

		[JsonProperty]
		[EditRule(EditBelowOnly = true)]
		public ObservableCollection<Tooling> Toolings { get; internal set; } = new ObservableCollection<Tooling>();

		[JsonProperty]
		[EditRule(EditBelowOnly = true)]
		public ObservableCollection<Member> Members { get; internal set; } = new ObservableCollection<Member>();


		internal bool HasData => Agents.Count + Toolings.Count + Members.Count > 0;
		internal Project Parent;

		internal Assets()
		{
			Agents.CollectionChanged += Agents_CollectionChanged;
			Toolings.CollectionChanged += Toolings_CollectionChanged;
			Members.CollectionChanged += Members_CollectionChanged;
		}

		void Agents_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only Remove is handled; Replace or Reset leave the old agents' Index unchanged.
			if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				foreach (Agent item in e.OldItems)
				{
					item.Index = -1;
				}
			}
		}

		void Toolings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (Tooling item in e.NewItems)
				{
					// IsValid follows membership in this collection.
					item.IsValid = true;
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				foreach (Tooling item in e.OldItems)
				{
					item.IsValid = false;
				}
				foreach (var item in Parent.StationActivities)
				{
					// Clears only references to invalid toolings; a null tooling counts as valid
					// through ?? true and is left alone.
					foreach (var tool in item.ToolingActivities.Where(x => !(x.Tooling?.IsValid ?? true)))
					{
						tool.Tooling = null;
					}
				}
			}
		}

		void Members_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Member's WorkingHourGroup and Agent are JsonIgnore, so members being loaded would
			// fail the null check below; the checks are skipped during deserialization.
			if (Parent.OnDeserializing)
				return;

			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (Member item in e.NewItems)
				{
					// The added member is removed again before throwing, so the collection does
					// not keep it.
					if (item.WorkingHourGroup == null || item.Agent == null)
					{
						Members.Remove(item);
						throw new System.ArgumentException("WorkingHourGroup and Agent value should not be null, member name: " + item.Name);
					}
					// Adds the member's linked group and agent to the project if missing, so their
					// saved indexes can point into these lists.
					if (!Parent.Masters.WorkingHourGroups.Contains(item.WorkingHourGroup))
						Parent.Masters.WorkingHourGroups.Add(item.WorkingHourGroup);
					if (!Parent.Assets.Agents.Contains(item.Agent))
						Parent.Assets.Agents.Add(item.Agent);
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				foreach (Member item in e.OldItems)
				{
					item.Index = -1;

					// Tooling activities are visited only under station activities that themselves
					// have assignments.
					foreach (var stAct in Parent.StationActivities.Where(x => x.Assignments.Count > 0))
					{
						stAct.Assignments.Remove(item);
						foreach (var toolAct in stAct.ToolingActivities.Where(x => x.Assignments.Count > 0))
						{
							toolAct.Assignments.Remove(item);
						}
					}
					foreach (var trAct in Parent.TransportActivities.Where(x => x.Assignments.Count > 0))
					{
						trAct.Assignments.Remove(item);
					}
				}
			}
		}
	}
}
