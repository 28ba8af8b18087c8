using System;

namespace PlugInAgentLibrary.Action
{
    /// <summary>
    /// Lifecycle of one action: waiting to start, running, then finished.
    /// </summary>
    public enum ActionStatusCode
    {
        /// <summary>
        /// プラグインエージェントのステータスは、動作待機.
        /// </summary>
        Idling,
        /// <summary>
        /// プラグインエージェントのステータスは、実行中.
        /// </summary>
        Firing,
        /// <summary>
        /// プラグインエージェントのステータスは、完了済.
        /// </summary>
        Completed
    }
}
