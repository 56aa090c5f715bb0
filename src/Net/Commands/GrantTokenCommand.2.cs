using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // The receiving side of the moderator token grant: the token is stored for the sender,
    // labelled with the current lobby. A short accept cooldown drops rapid repeats.
    internal sealed class GrantTokenCommand : ICommandHandler
    {
        internal const string WireName = "GrantToken";
        private const float AcceptCooldownSeconds = 1f;
        private static float nextAcceptTime;

        public string Name { get { return WireName; } }
        public int MinArgs { get { return 1; } }
        public bool HostOnly { get { return false; } }
        public SharePermissions.Players.ModeratorCaps RequiredCaps { get { return SharePermissions.Players.ModeratorCaps.None; } }
        public void Execute(CommandContext ctx)
        {
            string token = ctx.ArgString(0);
            // The format is checked before the cooldown, so malformed tokens do not start the 1 s
            // window and cannot block a valid grant that follows.
            if (!TokenGenerator.IsHexToken(token)) return;

            float now = Time.unscaledTime;
            // The cooldown is global rather than per sender: any accepted token blocks every
            // sender's token for the next second.
            if (now < nextAcceptTime) return; // accept cooldown - drop
            nextAcceptTime = now + AcceptCooldownSeconds;

            // The token is keyed by the sender's Steam ID, and the lobby label is stored only for
            // display.
            ClientTokenStore.Save(ctx.SenderSteamId, token, ctx.SenderName, CurrentLobbyLabel());
            Plugin.Logger.LogInfo("Received a moderator token from the host");
        }

        // The lobby's display name for the token store: the server_name room property
        // (sanitized - it is peer-supplied text), else the room name when it is not opaque,
        // else the master client's nickname plus "'s lobby".
        internal static string CurrentLobbyLabel()
        {
            // Returns "" when not in a room or when no source yields a non-empty name after
            // sanitizing.
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return "";
            object serverName;
            if (room.CustomProperties != null && room.CustomProperties.TryGetValue("server_name", out serverName))
            {
                string s = serverName as string;
                if (s != null)
                {
                    string fromProperty = PlayerNotesCore.SanitizeName(s, 40);
                    // An empty property after sanitizing falls through to the room name and does
                    // not stop here.
                    if (fromProperty.Length > 0) return fromProperty;
                }
            }
            string name = PlayerNotesCore.SanitizeName(room.Name, 40);
            // Opaque room names are skipped in favour of the host label, because they would not be
            // readable in the token store.
            if (name.Length > 0 && !PlayerNotesCore.LooksLikeOpaqueRoomName(name)) return name;
            string host = PlayerNotesCore.SanitizeName(PhotonNetwork.MasterClient?.NickName, 40);
            if (host.Length <= 0) return "";
            // The name is sanitized again after the suffix is added, so the label stays within 40
            // characters even when the host name already used them.
            return PlayerNotesCore.SanitizeName(host + "'s lobby", 40);
        }
    }
}
