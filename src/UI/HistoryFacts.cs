using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SharePermissions.Players;

namespace SharePermissions.UI
{
    /// <summary>A player's removals summed up for the return toast (HistoryFacts.Summarize).</summary>
    internal struct RemovalSummary
    {
        internal bool Any;
        /// <summary>When the newest removal happened; default when there is none.</summary>
        internal DateTime Last;
        /// <summary>Kicks, flood auto-kicks included.</summary>
        internal int Kicks;
        /// <summary>Bans, persistent ones included.</summary>
        internal int Bans;
    }

    /// <summary>
    /// Reads the history log's lines (the "[HH:mm:ss] ..." keys AuditEvents writes) back into facts:
    /// who was removed and by whom, what a moderator did, and the names each Steam ID went by. The
    /// shapes are HistoryPatterns'; Steam IDs come out in plain invariant digits, the key HistoryIndex
    /// files them under, and a line whose ID is missing or unreadable yields nothing.
    /// </summary>
    internal static class HistoryFacts
    {
        private const string StartRequest = "Start game request from player:";
        private const string LobbyRequest = "Return to lobby request from player:";
        private const string AdminSettings = "Admin menu settings changed from player:";
        private const string BanLifted = "Ban lifted:";

        /// <summary>A kick or ban of one player: the host's, a moderator's request, a ghost's, or a flood auto-kick.</summary>
        internal static bool TryParseRemoval(DateTime when, string key, out RemovalFact fact)
        {
            fact = default;
            Split(key, out string body, out string meta);
            if (body.Length == 0)
                return false;

            Match match = HistoryPatterns.FloodPattern.Match(body);
            if (match.Success)
            {
                if (!TryId(match.Groups["sid"].Value, out string floodId))
                    return false;
                fact = new RemovalFact
                {
                    When = when,
                    Kind = RemovalKind.FloodKick,
                    TargetSteamId = floodId,
                    TargetName = match.Groups["name"].Value.Trim(),
                    ActorSteamId = "",
                    ActorName = "",
                    ReasonCode = "",
                };
                return true;
            }

            match = HistoryPatterns.GhostPatternStrict.Match(body);
            if (!match.Success)
                match = HistoryPatterns.GhostPattern.Match(body);
            if (!match.Success)
                match = RemovalTarget(body);
            if (!match.Success || !match.Groups["sid"].Success || !TryId(match.Groups["sid"].Value, out string targetId))
                return false;

            bool ban = match.Groups["verb"].Value.StartsWith("ban", StringComparison.OrdinalIgnoreCase);
            bool persistent = ban && string.Equals(HistoryPatterns.MetaValue(meta, "Ban"), "Persistent", StringComparison.Ordinal);
            fact = new RemovalFact
            {
                When = when,
                Kind = persistent ? RemovalKind.PersistentBan : ban ? RemovalKind.Ban : RemovalKind.Kick,
                TargetSteamId = targetId,
                TargetName = match.Groups["name"].Value.Trim(),
                ActorSteamId = "",
                ActorName = "",
                ReasonCode = ReasonOf(meta),
            };
            if (TryActor(body, out string actorId, out string actorName))
            {
                fact.ActorSteamId = actorId;
                fact.ActorName = actorName;
            }
            else
            {
                fact.ByHost = body.EndsWith("by host", StringComparison.OrdinalIgnoreCase);
            }
            return true;
        }

        /// <summary>
        /// The removal as its moderator's activity: a kick, a ban or a persistent ban, and a kick
        /// for flood a moderator's client asked for as an automatic flood report. False for the
        /// host's removals, flood auto-kicks and removals with no known moderator.
        /// </summary>
        internal static bool ActivityOf(RemovalFact fact, out ActivityFact activity)
        {
            activity = default;
            if (fact.ByHost || string.IsNullOrEmpty(fact.ActorSteamId) || fact.Kind == RemovalKind.FloodKick)
                return false;
            ActivityKind kind = fact.Kind switch
            {
                RemovalKind.Ban => ActivityKind.Ban,
                RemovalKind.PersistentBan => ActivityKind.PersistentBan,
                _ => fact.ReasonCode == RemovalReasons.Flood ? ActivityKind.FloodReport : ActivityKind.Kick,
            };
            activity = new ActivityFact
            {
                When = fact.When,
                Kind = kind,
                ActorSteamId = fact.ActorSteamId,
                TargetName = fact.TargetName,
                AdminAction = "",
                ReasonCode = fact.ReasonCode,
            };
            return true;
        }

        /// <summary>
        /// A moderator's action that removed nobody: an Admin Menu action or settings change, a
        /// start or cancel of the run countdown, a return to the lobby, a lifted ban.
        /// </summary>
        internal static bool TryParseActivity(DateTime when, string key, out ActivityFact activity)
        {
            activity = default;
            Split(key, out string body, out string meta);
            if (body.Length == 0)
                return false;

            ActivityKind kind;
            string action = "";
            string target = "";
            string actorId;
            Match cancel = HistoryPatterns.CountdownCancelByPlayerPattern.Match(body);
            if (cancel.Success)
            {
                if (!TryId(cancel.Groups["sid"].Value, out actorId))
                    return false;
                kind = ActivityKind.CancelCountdown;
            }
            else
            {
                Match admin = HistoryPatterns.AdminMenuActionPattern.Match(body);
                if (admin.Success)
                {
                    kind = ActivityKind.AdminMenu;
                    action = admin.Groups["action"].Value.Trim();
                }
                else if (body.StartsWith(AdminSettings, StringComparison.Ordinal))
                    kind = ActivityKind.AdminMenu;
                else if (body.StartsWith(StartRequest, StringComparison.Ordinal))
                    kind = ActivityKind.StartCountdown;
                else if (body.StartsWith(LobbyRequest, StringComparison.Ordinal))
                    kind = ActivityKind.BackToLobby;
                else if (body.StartsWith(BanLifted, StringComparison.Ordinal))
                {
                    kind = ActivityKind.BanLift;
                    Match lifted = Target(body);
                    if (lifted.Success)
                        target = lifted.Groups["name"].Value.Trim();
                }
                else
                    return false;
                if (!TryActor(body, out actorId, out _))
                    return false;
            }

            activity = new ActivityFact
            {
                When = when,
                Kind = kind,
                ActorSteamId = actorId,
                TargetName = target,
                AdminAction = action,
                ReasonCode = ReasonOf(meta),
            };
            return true;
        }

        /// <summary>Adds every Steam ID the line names, with the name it gives: the player it is about and the one who acted.</summary>
        internal static void CollectNames(string key, List<NamedId> into)
        {
            Split(key, out string body, out _);
            if (body.Length == 0)
                return;

            Match target = HistoryPatterns.FloodPattern.Match(body);
            if (!target.Success) target = HistoryPatterns.GhostPatternStrict.Match(body);
            if (!target.Success) target = HistoryPatterns.GhostPattern.Match(body);
            if (!target.Success) target = HistoryPatterns.PossibleTeamkillPattern.Match(body);
            if (!target.Success) target = HistoryPatterns.PossibleLootLossPattern.Match(body);
            if (!target.Success) target = Target(body);
            if (target.Success && target.Groups["sid"].Success)
                Add(into, target.Groups["sid"].Value, target.Groups["name"].Value);

            Match actor = HistoryPatterns.CountdownCancelByPlayerPattern.Match(body);
            if (!actor.Success) actor = HistoryPatterns.ByPattern.Match(body);
            if (actor.Success)
                Add(into, actor.Groups["sid"].Value, actor.Groups["name"].Value);
        }

        /// <summary>The counts of a player's removals and when the last one was.</summary>
        internal static RemovalSummary Summarize(IEnumerable<RemovalFact> removals)
        {
            var summary = new RemovalSummary();
            if (removals == null)
                return summary;
            foreach (RemovalFact fact in removals)
            {
                if (fact.Kind == RemovalKind.Ban || fact.Kind == RemovalKind.PersistentBan)
                    summary.Bans++;
                else
                    summary.Kicks++;
                if (!summary.Any || fact.When > summary.Last)
                    summary.Last = fact.When;
                summary.Any = true;
            }
            return summary;
        }

        /// <summary>
        /// A moderator's counts over the last <paramref name="days"/> calendar days, today
        /// included (7 is today and the six days before it).
        /// </summary>
        internal static ActivitySummary SummarizeActivity(IEnumerable<ActivityFact> facts, DateTime now, int days)
        {
            var summary = new ActivitySummary();
            if (facts == null)
                return summary;
            foreach (ActivityFact fact in facts)
            {
                if (DaysBetween(fact.When, now) >= days)
                    continue;
                switch (fact.Kind)
                {
                    case ActivityKind.Kick: summary.Kicks++; break;
                    case ActivityKind.Ban: summary.Bans++; break;
                    case ActivityKind.PersistentBan: summary.PersistentBans++; break;
                    case ActivityKind.AdminMenu: summary.AdminMenu++; break;
                    case ActivityKind.FloodReport: summary.FloodReports++; break;
                }
            }
            return summary;
        }

        /// <summary>Calendar days from one date to a later one: 0 the same day, 1 the day before. Never negative.</summary>
        internal static int DaysBetween(DateTime earlier, DateTime later)
        {
            return Math.Max(0, (later.Date - earlier.Date).Days);
        }

        // The line without its "[HH:mm:ss] " stamp, and its trailing "[k: v | ...]" block apart.
        private static void Split(string key, out string body, out string meta)
        {
            body = key ?? "";
            meta = null;
            if (body.StartsWith("[", StringComparison.Ordinal))
            {
                int close = body.IndexOf("] ", StringComparison.Ordinal);
                if (close > 0)
                    body = body.Substring(close + 2);
            }
            Match tail = HistoryPatterns.MetaTailPattern.Match(body);
            if (tail.Success)
            {
                meta = tail.Groups["meta"].Value;
                body = body.Substring(0, tail.Index);
            }
            body = body.Trim();
        }

        // The first target shape the body takes, strict tier first.
        private static Match Target(string body)
        {
            Match match = Match.Empty;
            foreach (Regex[] tier in HistoryPatterns.TargetPatternTiers)
            {
                foreach (Regex pattern in tier)
                {
                    match = pattern.Match(body);
                    if (match.Success)
                        return match;
                }
            }
            return match;
        }

        // A target shape that removes its player: a kick or ban request, or the host's kick or ban.
        private static Match RemovalTarget(string body)
        {
            Match match = Target(body);
            if (!match.Success)
                return match;
            string verb = match.Groups["verb"].Value.ToLowerInvariant();
            return verb is "kick" or "kicked" or "ban" or "banned" or "banning" ? match : Match.Empty;
        }

        // The one who acted, from "from player:Name(sid)" or "by: Name (sid)"; false for the host and unreadable ids.
        private static bool TryActor(string body, out string steamId, out string name)
        {
            name = "";
            steamId = "";
            Match by = HistoryPatterns.ByPattern.Match(body);
            if (!by.Success || !TryId(by.Groups["sid"].Value, out steamId))
                return false;
            name = by.Groups["name"].Value.Trim();
            return true;
        }

        private static string ReasonOf(string meta)
        {
            string value = HistoryPatterns.MetaValue(meta, "Reason");
            return value == null ? "" : RemovalReasons.FromTailValue(value);
        }

        private static bool TryId(string text, out string steamId)
        {
            steamId = "";
            if (!SteamIdText.TryParse((text ?? "").Trim(), out ulong value) || value == 0)
                return false;
            steamId = value.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        private static void Add(List<NamedId> into, string sid, string name)
        {
            name = (name ?? "").Trim();
            if (into == null || name.Length == 0 || !TryId(sid, out string id))
                return;
            into.Add(new NamedId(id, name));
        }
    }
}
