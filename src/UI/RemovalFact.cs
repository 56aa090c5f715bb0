using System;

namespace SharePermissions.UI
{
    /// <summary>One removal read from the history log (HistoryFacts.TryParseRemoval), kept per target by HistoryIndex.</summary>
    internal struct RemovalFact
    {
        internal DateTime When;
        internal RemovalKind Kind;
        internal string TargetSteamId;
        internal string TargetName;
        /// <summary>Who removed the player; empty when not known. HistoryFacts.ActivityOf files the removal under it.</summary>
        internal string ActorSteamId;
        internal string ActorName;
        /// <summary>The host removed the player; the line then reads "by Host" whatever ActorName holds.</summary>
        internal bool ByHost;
        internal string ReasonCode;
    }
}
