/*
 * Decides whether a player avatar stands for a live room member with a usable Steam ID, returning
 * a verdict plus a readable reason. Checks run in a fixed order and the first failure wins:
 * avatar, PhotonView, owner, re-owned view, owner still in the current room, Steam ID present,
 * then Steam ID parseable.
 */
using Photon.Pun;
using SharePermissions.Core;
using Player = Photon.Realtime.Player;

namespace SharePermissions.Players
{
    internal readonly struct PlayerValidationResult
    {
        internal readonly bool IsValid;
        internal readonly string Reason;

        internal PlayerValidationResult(bool isValid, string reason)
        {
            IsValid = isValid;
            Reason = reason;
        }
    }

    internal static class PlayerValidator
    {
        internal static PlayerValidationResult Validate(PlayerAvatar player)
        {
            if (player == null)
            {
                return new PlayerValidationResult(false, "Null player");
            }

            try
            {
                PhotonView photonView = player.GetComponent<PhotonView>();
                if (photonView == null)
                {
                    return new PlayerValidationResult(false, "No PhotonView component");
                }

                if (photonView.Owner == null)
                {
                    return new PlayerValidationResult(false, "PhotonView has no owner");
                }

                // A view whose owner differs from its creator is refused, the same rule the
                // registry's avatar lookup applies.
                if (photonView.OwnerActorNr != photonView.CreatorActorNr)
                {
                    return new PlayerValidationResult(false, $"Avatar re-owned: owner actor {photonView.OwnerActorNr}, creator actor {photonView.CreatorActorNr}");
                }

                int actorNumber = photonView.Owner.ActorNumber;
                // A null current room also fails here, since the null-conditional yields null.
                if (PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber) == null)
                {
                    return new PlayerValidationResult(false, $"ActorNumber {actorNumber} not in PhotonNetwork.PlayerList");
                }

                string steamId = SemiFunc.PlayerGetSteamID(player);
                // Emptiness is tested first so a missing ID gets its own reason, apart from one
                // SteamUtils rejects.
                if (string.IsNullOrEmpty(steamId))
                {
                    return new PlayerValidationResult(false, "No Steam ID");
                }

                if (!SteamUtils.TryParseValidSteamId(steamId, out _))
                {
                    return new PlayerValidationResult(false, $"Invalid Steam ID: {steamId}");
                }

                return new PlayerValidationResult(true, "Valid");
            }
            catch (System.Exception ex)
            {
                // Any exception becomes an invalid result carrying its message, so callers get a
                // result instead of a throw.
                return new PlayerValidationResult(false, $"Exception: {ex.Message}");
            }
        }
    }
}
