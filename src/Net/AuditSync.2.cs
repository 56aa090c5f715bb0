using SharePermissions.Core;

namespace SharePermissions.Net;

/// <summary>
/// Keeps the moderation log (AuditLog) in step across the room.
///
/// The host forwards each entry it writes to the moderators in the room, and can send a
/// moderator the full backlog of entries it holds.
/// </summary>
internal static class AuditSync
{
    private static bool initialized;

    internal static void Init()
    {
        // Guarded so repeated Init calls never subscribe the handler twice, which would send each
        // entry twice.
        if (initialized) return;
        initialized = true;
        AuditLog.EntryWritten += OnEntryWritten;
    }

    private static void OnEntryWritten(string entry, string kind)
    {
        if (!SemiFunc.IsMasterClient()) return;

        // -1 excludes no actor here, so every moderator in the room is a recipient.
        int[] moderators = ModeratorActors.InRoomExcept(-1);
        if (moderators.Length == 0) return;

        // A "none" kind is dropped from the wire, so a receiver must accept both one-arg and
        // two-arg forms.
        object[] args = kind == "none" ? new object[] { entry } : new object[] { entry, kind };
        CommandSender.SendToActors("AuditSync", args, moderators);
    }

    /// <summary>Gives a moderator the backlog - host only.</summary>
    internal static void SendBacklogTo(int actorNumber)
    {
        if (!SemiFunc.IsMasterClient()) return;

        int[] single = { actorNumber };
        // Backlog entries go without a kind, one event per entry.
        foreach (string entry in AuditLog.GetEntries())
        {
            CommandSender.SendToActors("AuditSync", new object[] { entry }, single);
        }
    }
}
