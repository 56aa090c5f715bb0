using System;

namespace SharePermissions.UI
{
    /// <summary>One moderator action read from the history log, kept per actor by HistoryIndex.</summary>
    internal struct ActivityFact
    {
        internal DateTime When;
        internal ActivityKind Kind;
        internal string ActorSteamId;
        internal string TargetName;
        /// <summary>The Admin Menu action's name, for Kind AdminMenu (HistoryPageController.AdminMenuTitle).</summary>
        internal string AdminAction;
        internal string ReasonCode;
    }
}
