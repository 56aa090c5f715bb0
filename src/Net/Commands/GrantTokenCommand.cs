using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Players;

namespace SharePermissions.Net.Commands
{
    // Host → client: "Here is your moderator token."
    //
    // NOT HostOnly, by construction: its sender is the host, and a HostOnly
    // gate would drop the one command this mod exists to deliver.
    internal sealed class GrantTokenCommand : ICommandHandler
    {
        internal const string WireName = "GrantToken";

        // One accepted grant a second. Grants are a human-scale action, so
        // this is generous for real use while keeping a flood from rewriting
        // the stored token in a tight loop.
        private const float AcceptCooldownSeconds = 1f;
        /// <summary>
        /// One stamp shared by every sender. Any accepted grant blocks all grants for the next
        /// second.
        /// </summary>
        private static float nextAcceptTime;

        public string Name => WireName;
        public int MinArgs => 1;
        public bool HostOnly => false;

        public ModeratorCaps RequiredCaps => ModeratorCaps.None;

        public void Execute(CommandContext ctx)
        {
            var token = ctx.ArgString(0);

            // Validate BEFORE rate limiting: a malformed burst must not
            // consume the budget and starve the host's real grants.
            if (!TokenGenerator.IsHexToken(token)) return;

            var now = UnityEngine.Time.unscaledTime;
            // Example: accepted at 10.0 s, a grant at 10.5 s is dropped, and one at 11.0 s is
            // accepted.
            if (now < nextAcceptTime) return;
            nextAcceptTime = now + AcceptCooldownSeconds;

            // The token is stored with the sender and a label for the lobby it
            // came from.
            ClientTokenStore.Save(ctx.SenderSteamId, token, ctx.SenderName, CurrentLobbyLabel());

            Plugin.Logger.LogInfo("Received a moderator token from the host");
        }

        internal static string CurrentLobbyLabel()
        {
            var named = NamedLobbyLabel();
            if (named.Length > 0) return named;

            // Unnamed: fall back to the lobby owner's name.
            var master = PlayerNotesCore.SanitizeName(PhotonNetwork.MasterClient?.NickName, 40);
            if (master.Length > 0)
                return PlayerNotesCore.SanitizeName(master + "'s lobby", 40);
            // This is empty when neither the room nor the master client yields a name.
            return "";
        }

        internal static string NamedLobbyLabel()
        {
            var room = PhotonNetwork.CurrentRoom;
            if (room == null) return "";

            if (room.CustomProperties != null &&
                room.CustomProperties.TryGetValue("server_name", out var o) &&
                o is string name)
            {
                var server = PlayerNotesCore.SanitizeName(name, 40);
                if (server.Length > 0) return server;
            }

            var sanitized = PlayerNotesCore.SanitizeName(room.Name, 40);
            // An opaque room name yields "" here, so CurrentLobbyLabel falls back to the master
            // client's name.
            if (sanitized.Length <= 0 || PlayerNotesCore.LooksLikeOpaqueRoomName(sanitized)) return "";
            return sanitized;
        }
    }
}
