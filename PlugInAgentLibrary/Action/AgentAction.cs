/*
 * Defines the action record an agent executes, plus a small part-info class. An action holds where
 * and how long to work, its status, a score per PlugInSelectType, transport works, an optional
 * start condition and a link to the next action, so actions form chains. Newtonsoft serializes
 * every property marked JsonProperty, including those with private setters. Clone deep-copies an
 * action and its chain against a model copy, using a shared original-to-clone table so that
 * actions already copied are reused.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PlugInAgentLibrary.Action
{
    public sealed class AgentAction
    {

        [JsonProperty]
        public string Behavior { get; private set; }
        [JsonProperty]
        public string DeviceBehavior { get; private set; }

        [JsonProperty]
        public int Priority { get; set; }
        [JsonProperty]
        public string AgentStatus { get; set; }
        [JsonProperty]
        public string Destination { get; set; }
        [JsonProperty]
        public string WorkPoint { get; set; }
        [JsonProperty]
        public double Worktime { get; set; }
        [JsonProperty]
        public bool CanInterrupt { get; set; }
        [JsonProperty]
        public AgentActionCode AgentActionCode { get; set; }
        [JsonProperty]
        public ActionStatusCode ActionStatusCode { get; set; }

        [JsonProperty]
        public AgentAction NextAgentAction { get; set; }

        [JsonProperty]
        public UnitOfWorktime UnitOfWorktime { get; set; }

        [JsonProperty]
        public IStartActionCondition StartActionCondition { get; set; }

        [JsonProperty]
        public Dictionary<PlugInSelectType, double> SelectConditionTable { get; set; }

        [JsonProperty]
        public double GoalValue { get; set; }

        [JsonProperty]
        public List<PlugInTransportWork> TransportWorks { get; private set; }

        [JsonProperty]
        public double CurrentValue { get; set; }
        /// <summary>
        /// Builds an idle action with defaults: Destination and WorkPoint both take workPlaceId,
        /// worktime is 0 seconds, and the transport list and selection table start empty. Priority,
        /// the behaviors and StartActionCondition keep their default values.
        /// </summary>
        public AgentAction(AgentActionCode action, string workPlaceId = null)
        {
            AgentStatus = null;
            Destination = workPlaceId;
            WorkPoint = workPlaceId;
            Worktime = 0.0;
            UnitOfWorktime = UnitOfWorktime.Sec;
            CanInterrupt = false;
            AgentActionCode = action;
            ActionStatusCode = ActionStatusCode.Idling;
            NextAgentAction = null;

            GoalValue = 0.0;
            CurrentValue = 0.0;

            TransportWorks = new List<PlugInTransportWork>();
            SelectConditionTable = new Dictionary<PlugInSelectType, double>();
            
        }

        /// <summary>
        /// Stores every argument as given, including the references to the works list and the
        /// selects dictionary, so the caller's collections are shared with the new action. Priority
        /// and the behaviors are not parameters and must be set afterwards.
        /// </summary>
        public AgentAction(string status, string dest, string placeId, double worktime, UnitOfWorktime unit, bool canInterrupt, AgentActionCode actionCode, ActionStatusCode actionStatusCode, double goal, double current, List<PlugInTransportWork> works, AgentAction next, Dictionary<PlugInSelectType, double> selects, IStartActionCondition condition)
        {
            AgentStatus = status;
            Destination = dest;
            WorkPoint = placeId;
            Worktime = worktime;
            UnitOfWorktime = unit;
            CanInterrupt = canInterrupt;
            AgentActionCode = actionCode;
            ActionStatusCode = actionStatusCode;
            NextAgentAction = next;

            GoalValue = goal;
            CurrentValue = current;
            TransportWorks = works;
            SelectConditionTable = selects;
            StartActionCondition = condition;
        }

        /// <summary>
        /// Copies the transport works and the selection table into new collections, and clones the
        /// start condition against clonedModel; a null condition stays null.
        /// </summary>
        public AgentAction Clone(ILxnModel clonedModel, Dictionary<AgentAction, AgentAction> clonedActionTable)
        {
            var works = new List<PlugInTransportWork>();
            foreach (var work in TransportWorks)
            {
                works.Add(new PlugInTransportWork(work.PartId, work.Worktime, work.Quantity, work.MinQuantity, work.MaxQuantity));
            }

            // Priority and the behaviors are not constructor arguments, so they are copied here
            // and on the next line.
            var clone = new AgentAction(AgentStatus, Destination, WorkPoint, Worktime, UnitOfWorktime, CanInterrupt, AgentActionCode, ActionStatusCode, GoalValue, CurrentValue, works, null, new Dictionary<PlugInSelectType, double>(SelectConditionTable), StartActionCondition?.Clone(clonedModel)) { Priority = Priority };
            clone.SetBehaviors(Behavior, DeviceBehavior);
            // This action is registered before NextAgentAction is followed, so a cyclic chain
            // ends. For A→B→A, cloning A adds A:A'. Cloning B then finds A already present and
            // links B' to A', and finally A' links to B'.
            clonedActionTable.TryAdd(this, clone);
            if (NextAgentAction != null)
            {
                if (!clonedActionTable.ContainsKey(NextAgentAction))
                {
                    clonedActionTable[NextAgentAction] = NextAgentAction.Clone(clonedModel, clonedActionTable);
                }
                clone.NextAgentAction = clonedActionTable[NextAgentAction];
            }
            return clone;
        }

        public void SetBehaviors(string behavior, string deviceBehavior)
        {
            Behavior = behavior;
            DeviceBehavior = deviceBehavior;
        }

        public void AddSelectTypeValue(PlugInSelectType type, double dValue)
        {
            SelectConditionTable[type] = dValue;
        }

        public double GetSelectTypEvaluateValue(PlugInSelectType selectType)
        {
            // A select type that was never set scores 0.0 instead of throwing.
            return SelectConditionTable.ContainsKey(selectType)? SelectConditionTable[selectType] : 0.0;
        }
    }

    /// <summary>
    /// The part id and name are fixed at construction; only DestinationId can change later.
    /// </summary>
    public sealed class PlugInPartInfo
    {
        public string PartId { get; private set; }
        public string PartName { get; private set; }

        public string DestinationId { get; set; }

        public PlugInPartInfo(string id, string name)
        {
            PartId = id;
            PartName = name;
        }
    }
}
