namespace PlugInAgentLibrary
{
    /// <summary>
    /// Selection rule. An agent can hold several of them at once, as a HashSet.
    /// </summary>
    public enum PlugInSelectType
    {
        /// <summary>
        /// FIFO
        /// </summary>
        FI,
        /// <summary>
        /// Near Distance
        /// </summary>
        ND,
        /// <summary>
        /// Large Worktime
        /// </summary>
        LW,
        /// <summary>
        /// Short Worktime
        /// </summary>
        SW,
        /// <summary>
        /// Priority 
        /// </summary>
        PR
    }
}
