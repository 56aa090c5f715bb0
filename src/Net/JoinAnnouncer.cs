using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI;
using UnityEngine;

namespace SharePermissions.Net
{
    // Whenever this client joins a room it says hello to the master; the master
    // answers with a challenge, and a client holding a moderator token for this
    // host proves it against that nonce. The token itself never travels - only
    // the proof does, bound to one nonce. With no token nothing is sent. The
    // proof travels only to the master.
    internal static class JoinAnnouncer
    {
        private static bool pendingHello;
        private static bool pendingProof;
        /// <summary>
        /// This is set only from a challenge whose nonce passes IsHexToken.
        /// </summary>
        private static string challengeNonce;
        private static int challengeFrom;

        internal static TokenProofStatus ProofStatus { get; private set; }

        // The first candidate token is proved right away. If the client has not
        // become a moderator by the end of the verdict window, the earlier
        // tokens held for this host are proved one at a time; when none is
        // accepted, a fresh challenge is asked for.
        private static bool pendingVerdict;
        private static List<string> proofTokens;
        private static int proofIndex;
        private static string proofNonce;
        private static int proofMaster;
        private static string proofHost;
        private static float verdictDeadline;

        internal static void Arm()
        {
            // Arm and Clear reset the same state, but Arm leaves hello and proof pending so Tick
            // starts the handshake.
            pendingHello = pendingProof = true;
            challengeNonce = null;
            challengeFrom = 0;
            EndHelloRetry();
            EndVerdict();
            ProofStatus = TokenProofStatus.NotAsked;
        }

        private static bool awaitingChallenge;
        private static int helloRetries;
        private static float helloRetryAt;
        private const float HelloRetrySeconds = 5f;
        private const int HelloRetryMax = 24;

        // The single place a hello-retry wait is brought to an end, so waiting
        // for the challenge cannot linger past any transition that resolves the
        // handshake another way - the challenge arriving, the client becoming the
        // master, or the room going away.
        private static void EndHelloRetry()
        {
            awaitingChallenge = false;
            helloRetries = 0;
            helloRetryAt = 0f;
        }

        internal static void Clear()
        {
            pendingHello = pendingProof = false;
            challengeNonce = null;
            challengeFrom = 0;
            EndHelloRetry();
            EndVerdict();
            ProofStatus = TokenProofStatus.NotAsked;
        }

        private static void EndVerdict()
        {
            pendingVerdict = false;
            proofTokens = null;
            proofIndex = 0;
            proofNonce = null;
            proofMaster = 0;
            proofHost = null;
        }

        internal static void OnChallenge(string nonce, int fromActor)
        {
            // A nonce that is not a hex token is dropped, and the hello retries continue.
            if (!TokenGenerator.IsHexToken(nonce))
            {
                return;
            }
            challengeNonce = nonce;
            challengeFrom = fromActor;
            EndHelloRetry();

            // A verdict still running against the same master proves its
            // fallbacks against the newest nonce.
            if (pendingVerdict && fromActor == proofMaster)
            {
                proofNonce = nonce;
            }

            // The status only advances from NotAsked, so a later challenge does not undo a further
            // state.
            if (pendingProof && ProofStatus == TokenProofStatus.NotAsked)
            {
                ProofStatus = TokenProofStatus.AwaitingHostIdentity;
            }
        }

        internal static void Tick()
        {
            // With nothing pending, no checks run.
            if (!pendingHello && !pendingProof && !pendingVerdict && !awaitingChallenge)
            {
                return;
            }
            if (!PhotonNetwork.InRoom)
            {
                // Leaving the room ends the handshake.
                Clear();
                return;
            }
            // The master has nothing to prove to itself.
            if (SemiFunc.IsMasterClient())
            {
                Clear();
                return;
            }
            // Wait until the local player exists.
            if (PlayerAvatar.instance == null)
            {
                return;
            }
            // No challenge arrived: ask again on a cadence, up to HelloRetryMax times.
            if (awaitingChallenge && !pendingHello && Time.realtimeSinceStartup >= helloRetryAt)
            {
                // The first hello is followed by up to HelloRetryMax repeats, HelloRetrySeconds
                // apart. After 24 retries the wait ends about two minutes after the first hello,
                // with no challenge received.
                if (helloRetries >= HelloRetryMax)
                {
                    EndHelloRetry();
                }
                else
                {
                    helloRetries++;
                    pendingHello = true;
                }
            }

            if (pendingHello)
            {
                pendingHello = false;
                NotificationCenter.RestampGrace();
                CommandSender.Send("ModHello", ModHelloCommand.HelloArgs(), ReceiverGroup.MasterClient);
                // This is set after every send, so the retry loop runs until OnChallenge or Clear
                // ends it.
                awaitingChallenge = true;
                helloRetryAt = Time.realtimeSinceStartup + HelloRetrySeconds;
            }

            if (pendingVerdict)
            {
                // While a verdict runs, no new proof starts, though the hello above can still go
                // out in the same tick.
                TickVerdict();
                return;
            }
            if (!pendingProof)
            {
                return;
            }
            if (challengeNonce == null)
            {
                // No challenge to answer yet.
                return;
            }
            Player master = PhotonNetwork.MasterClient;
            if (master == null)
            {
                return;
            }
            if (master.ActorNumber != challengeFrom)
            {
                // A challenge is only valid when it is answered to the room's
                // current master; a switch voids it.
                challengeNonce = null;
                return;
            }

            string hostSteamId = PlayerRegistry.Instance.Resolve(master.ActorNumber);
            // The host's identity is not yet known, so the nonce is kept and the next tick tries
            // again.
            if (hostSteamId == null)
            {
                return;
            }
            Player localPlayer = PhotonNetwork.LocalPlayer;
            if (localPlayer == null)
            {
                return;
            }
            // The nonce is consumed here, so the first candidate is proved once against it.
            pendingProof = false;
            string nonce = challengeNonce;
            challengeNonce = null;

            List<string> chosen = ClientTokenStore.ProofCandidates(hostSteamId);
            if (chosen.Count == 0)
            {
                // Nothing is sent when the client holds no token for this host.
                ProofStatus = TokenProofStatus.NoTokenForHost;
                return;
            }

            SendProof(chosen[0], nonce, localPlayer.ActorNumber, master.ActorNumber);
            ProofStatus = TokenProofStatus.Sent;
            // A client that is already a moderator does not wait for a verdict.
            if (!ModerationActions.LocalIsModerator)
            {
                // Wait for the master's verdict (see pendingVerdict).
                pendingVerdict = true;
                proofTokens = chosen;
                proofIndex = 0;
                proofNonce = nonce;
                proofMaster = master.ActorNumber;
                proofHost = hostSteamId;
                verdictDeadline = Time.realtimeSinceStartup + VerdictSeconds;
            }
            // The stored label is refreshed whenever a first proof goes out for this host.
            ClientTokenStore.UpdateLabel(hostSteamId, master.NickName, GrantTokenCommand.CurrentLobbyLabel());
        }

        private static void SendProof(string token, string nonce, int localActor, int masterActor)
        {
            // The proof binds the token to the nonce, region, room name and both actor numbers;
            // only the proof goes to the master.
            string proof = TokenProof.Compute(token, nonce, PhotonNetwork.CloudRegion, PhotonNetwork.CurrentRoom?.Name, localActor, masterActor);
            NotificationCenter.RestampGrace();
            CommandSender.Send("ProveToken", new object[] { proof }, ReceiverGroup.MasterClient);
        }

        // How long a proof is given to be accepted before the next candidate is tried.
        private const float VerdictSeconds = 6f;

        private static void TickVerdict()
        {
            Player master = PhotonNetwork.MasterClient;
            Player localPlayer = PhotonNetwork.LocalPlayer;
            if (master == null || localPlayer == null)
            {
                return;
            }
            if (proofTokens == null || proofNonce == null || master.ActorNumber != proofMaster)
            {
                // Superseded by a master switch.
                EndVerdict();
                return;
            }

            // Moderator status is taken as acceptance of the token at proofIndex.
            if (ModerationActions.LocalIsModerator)
            {
                // Accepted: remember which token worked.
                ClientTokenStore.ProofAccepted(proofHost, proofTokens[proofIndex]);
                EndVerdict();
                return;
            }

            if (Time.realtimeSinceStartup < verdictDeadline)
            {
                return;
            }
            // Each candidate gets VerdictSeconds. With three candidates, a new hello goes out
            // about 18 s after the first proof.
            if (proofIndex + 1 >= proofTokens.Count)
            {
                // Nothing was accepted: ask for a fresh challenge.
                EndVerdict();
                pendingHello = pendingProof = true;
                challengeNonce = null;
                // Resetting helloRetries gives the new hello a full retry budget.
                helloRetries = 0;
                return;
            }

            // Prove the next, earlier token held for this host.
            proofIndex++;
            // A fallback reuses proofNonce, which OnChallenge replaces when the same master sends
            // a newer challenge.
            SendProof(proofTokens[proofIndex], proofNonce, localPlayer.ActorNumber, master.ActorNumber);
            ProofStatus = TokenProofStatus.SentFallback;
            Plugin.Logger.LogInfo("Moderator token proof not accepted in time - proving the earlier token held for this host");
            verdictDeadline = Time.realtimeSinceStartup + VerdictSeconds;
        }
    }
}
