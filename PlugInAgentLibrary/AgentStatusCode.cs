namespace PlugInAgentLibrary
{

    /// <summary>
    /// Values are explicit and start at 100, so stored or exchanged codes keep their meaning if
    /// members are reordered. No member is 0, so default(AgentStatusCode) matches none of them, not
    /// even Undefined.
    /// </summary>
    public enum AgentStatusCode
    {
        /// <summary>
        /// プラグインエージェントのステータスは作業中.
        /// </summary>
        Working = 100,
        /// <summary>
        /// プラグインエージェントのステータスは、積み込み.
        /// </summary>
        Loading = 101,
        /// <summary>
        /// プラグインエージェントのステータスは、荷下ろし.
        /// </summary>
        Unloading = 102,
        /// <summary>
        /// プラグインエージェントのステータスは、移動.
        /// </summary>
        Moving = 103,
        /// <summary>
        /// プラグインエージェントのステータスは、待機.
        /// </summary>
        Idling = 104,
        /// <summary>
        /// プラグインエージェントのステータスは、休憩.
        /// </summary>
        Resting = 105,
        /// <summary>
        /// プラグインエージェントのステータスは、時限外.
        /// </summary>
        OutOfHours = 106,
        /// <summary>
        /// プラグインエージェントのステータスは、故障.
        /// </summary>
        Failure = 107,
        /// <summary>
        /// プラグインエージェントのステータスは、メンテナンス.
        /// </summary>
        Maintenance = 108,
        /// <summary>
        /// プラグインエージェントのステータスは、修理.
        /// </summary>
        Repairing = 109,
        /// <summary>
        /// プラグインエージェントのステータスは、休業日.
        /// </summary>
        DayOff = 110,
        /// <summary>
        /// プラグインエージェントのステータスは、旋回.
        /// </summary>
        Rotating = 111,
        /// <summary>
        /// プラグインエージェントのステータスは、輸送.
        /// </summary>
        Transporting = 112,
        /// <summary>
        /// プラグインエージェントのステータスは、終了.
        /// </summary>
        Terminated = 113,
        /// <summary>
        /// プラグインエージェントのステータスは、未定義.
        /// </summary>
        Undefined = 114
    };
}
