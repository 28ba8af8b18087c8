/*
 * Contract that every plug-in agent implements. The model drives it through callbacks stamped with
 * sim_time, for situation changes, arrivals, action start and end, and the start and end of
 * operation time. Convert loads the agent from CvPlugInAgent data. Clone takes the same kind of
 * original-to-clone action table as AgentAction.Clone, so a caller can share one table across
 * both.
 */
using PlugInAgentLibrary.Action;
using PlugInAgentLibrary.Convert;
using System;
using System.Collections.Generic;

namespace PlugInAgentLibrary
{
    public interface IPlugInAgent
    {
        IPlugInAgentOwner Owner { get; set; }
        
        string AssetInfoProperty { get; }
        double Length { get; }
        double NextEventTime { get; }

        bool IsEnabledPassing { get; }
        IPlugInAgent Clone(ILxnModel clonedModel, Dictionary<AgentAction, AgentAction> clonedActionTable);
        void Convert(ILxnModel model, CvPlugInAgent cvPlugInAgent);

        double GetMovingSpeed();
        double GetRotatingSpeed(ILxnModel model, string placeId);

        void AgentOrUnitSituationChanged(ILxnModel model, double sim_time);

        void SituationChangedDuringActionExecution(ILxnModel model, double sim_time);
        void NodeOrPortArrived(ILxnModel model, double sim_time);

        void ActionStarted(ILxnModel model, double sim_time, AgentAction action);

        void ActionEnded(ILxnModel model, double sim_time, AgentAction action);

        void OperationTimeStarted(ILxnModel model, double sim_time);
        void OperationTimeEnded(ILxnModel model, double sim_time, AgentStatusCode agentStatusCode, double eventTime);

        string GetResultAtIntervalTime(double sim_time);
    }
}
