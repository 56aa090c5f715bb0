/*
 * Builds and reads the comma-separated capability and actor lists that clients and hosts exchange.
 * Clients advertise tokens that ParseClientCaps turns into ClientCaps flags, and hosts advertise
 * tokens that HostOffersJoin and ReadHostCaps read. Actor numbers go out through FormatActors and
 * come back through ParseActors. Tokens are trimmed and then matched ordinally and
 * case-sensitively, and unknown tokens are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SharePermissions.Players
{
    internal static class PlayerCallTokens
    {
        internal const string ClientTokenCallable = "callable";
        internal const string ClientTokenJoinable = "joinable";
        internal const string HostTokenJoinCalls = "pjoin";
        internal const string RequestJoinArg = "join";
        internal const string InviteJoinArg = "join";
        internal const string HostTokenPlayerCalls = "pcall";
        internal const string HostTokenPlayersMayCall = "pstart";

        /// <summary>
        /// Input limits: a client list longer than 256 characters is rejected whole, only its first
        /// 16 tokens are read, and an actor list keeps at most 64 entries.
        /// </summary>
        internal const int MaxClientCapsLength = 256;
        internal const int MaxClientCapsTokens = 16;
        internal const int MaxActors = 64;

        private const char Separator = ',';

        internal static string FormatClientCaps()
        {
            return ClientTokenCallable + Separator + ClientTokenJoinable;
        }

        /// <summary>
        /// Returns None for null, empty or over-long input instead of reading part of it. Otherwise
        /// it ORs in a flag for each recognised token, so "joinable, callable,x" yields both flags
        /// and repeated tokens do no harm.
        /// </summary>
        internal static ClientCaps ParseClientCaps(string csv)
        {
            if (csv == null || csv.Length == 0 || csv.Length > MaxClientCapsLength)
            {
                return ClientCaps.None;
            }
            ClientCaps caps = ClientCaps.None;
            string[] tokens = csv.Split(Separator);
            for (int i = 0, n = Math.Min(tokens.Length, MaxClientCapsTokens); i < n; i++)
            {
                string token = tokens[i].Trim();
                if (string.Equals(token, ClientTokenCallable, StringComparison.Ordinal))
                {
                    caps |= ClientCaps.Callable;
                }
                else if (string.Equals(token, ClientTokenJoinable, StringComparison.Ordinal))
                {
                    caps |= ClientCaps.Joinable;
                }
            }
            return caps;
        }

        internal static bool HostOffersJoin(string csv)
        {
            foreach (string raw in (csv ?? "").Split(Separator))
            {
                if (string.Equals(raw.Trim(), HostTokenJoinCalls, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// playersMayCall is true only when pcall is also present, so "pstart" on its own gives
        /// false for both outputs.
        /// </summary>
        internal static void ReadHostCaps(string csv, out bool playerCalls, out bool playersMayCall)
        {
            bool playerSeen = false;
            bool playersMaySeen = false;
            foreach (string raw in (csv ?? "").Split(Separator))
            {
                string token = raw.Trim();
                if (string.Equals(token, HostTokenPlayerCalls, StringComparison.Ordinal))
                {
                    playerSeen = true;
                }
                else if (string.Equals(token, HostTokenPlayersMayCall, StringComparison.Ordinal))
                {
                    playersMaySeen = true;
                }
            }
            playerCalls = playerSeen;
            playersMayCall = playerSeen && playersMaySeen;
        }

        /// <summary>
        /// Drops zero, negative and repeated numbers, sorts the rest ascending and keeps the 64
        /// smallest. For example, {5, 3, 5, -1} becomes "3,5".
        /// </summary>
        internal static string FormatActors(IEnumerable<int> actors)
        {
            return string.Join(Separator.ToString(), actors
                .Where(a => a > 0)
                .Distinct()
                .OrderBy(a => a)
                .Take(MaxActors)
                .Select(a => a.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// NumberStyles.None rejects signs, so "+4" and "-2" are skipped. Reading stops once 64
        /// distinct values are collected, so this keeps the first 64 in input order and only then
        /// sorts them.
        /// </summary>
        internal static int[] ParseActors(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
            {
                return Array.Empty<int>();
            }
            HashSet<int> set = new HashSet<int>();
            string[] parts = csv.Split(Separator);
            for (int i = 0; i < parts.Length && set.Count < MaxActors; i++)
            {
                int a;
                if (int.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out a) && a > 0)
                {
                    set.Add(a);
                }
            }
            int[] result = set.ToArray();
            Array.Sort(result);
            return result;
        }
    }
}
