/*
 * Checks a player avatar for a PhotonView, an owner, an owner equal to the view's creator, an
 * owner who is still in the room, and a non-empty Steam ID that passes
 * SteamUtils.TryParseValidSteamId. It reports the first check that fails as the Reason. An
 * exception thrown during the checks becomes an invalid result carrying the message.
 */
using Photon.Pun;
using Steamworks;
using UnityEngine;

namespace SharePermissions.Players
{
    /// <summary>
    /// IsValid is true only together with the Reason "Valid"; every other Reason text describes why
    /// the check failed.
    /// </summary>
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
                var pv = player.GetComponent<PhotonView>();
                if (pv == null)
                {
                    return new PlayerValidationResult(false, "No PhotonView component");
                }

                if (pv.Owner == null)
                {
                    return new PlayerValidationResult(false, "PhotonView has no owner");
                }

                // A view whose owner differs from its creator is rejected before the owner's actor
                // number is used.
                if (pv.OwnerActorNr != pv.CreatorActorNr)
                {
                    return new PlayerValidationResult(false,
                        $"Avatar re-owned: owner actor {pv.OwnerActorNr}, creator actor {pv.CreatorActorNr}");
                }

                var actorNumber = pv.Owner.ActorNumber;
                // With no current room this lookup is null, so the avatar is reported invalid.
                if (PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber, false) == null)
                {
                    return new PlayerValidationResult(false, $"ActorNumber {actorNumber} not in PhotonNetwork.PlayerList");
                }

                var steamId = SemiFunc.PlayerGetSteamID(player);
                if (string.IsNullOrEmpty(steamId))
                {
                    return new PlayerValidationResult(false, "No Steam ID");
                }

                // Only the validity result matters here; the parsed value is discarded.
                if (!SteamUtils.TryParseValidSteamId(steamId, out _))
                {
                    return new PlayerValidationResult(false, "Invalid Steam ID: " + steamId);
                }

                return new PlayerValidationResult(true, "Valid");
            }
            catch (System.Exception ex)
            {
                // The exception is not rethrown; the caller gets an invalid result instead.
                return new PlayerValidationResult(false, "Exception: " + ex.Message);
            }
        }
    }
}
