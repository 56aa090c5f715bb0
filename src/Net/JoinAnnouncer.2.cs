using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI;

namespace SharePermissions.Net;

/// When this client joins a lobby it did not host, announces itself as a mod (ModHello
/// to the master client), then answers the host's token challenge with a proof for the
/// moderator tokens it holds for that host.
internal static class JoinAnnouncer
{
    private static bool pendingHello;

    /// True while a ProveToken still has to be sent for the current host.
    private static bool pendingProof;
    /// <summary>
    /// Only the latest challenge is kept; a newer one replaces an unanswered nonce.
    /// </summary>
    private static string challengeNonce;
    private static int challengeFrom;

    /// How long to wait for the proof to be accepted before trying the next token.
    private const float VerdictSeconds = 6f;

    private static bool pendingVerdict;

    /// Moderator tokens to try for the current host, in the order they are presented.
    private static System.Collections.Generic.List<string> proofTokens;
    private static int proofIndex;
    private static string proofNonce;
    private static int proofMaster;
    private static string proofHost;
    private static float verdictDeadline;

    /// How the token proof for the current host turned out.
    internal static TokenProofStatus ProofStatus { get; private set; }

    internal static void Arm()
    {
        pendingHello = true;
        pendingProof = true;
        challengeNonce = null;
        challengeFrom = 0;
        // A new join drops any proof still waiting on the previous host.
        EndVerdict();
        ProofStatus = TokenProofStatus.NotAsked;
    }

    /// Forget all pending announce state.
    internal static void Clear()
    {
        pendingHello = false;
        pendingProof = false;
        challengeNonce = null;
        challengeFrom = 0;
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

    /// The nonce from a ChallengeToken sender.
    internal static void OnChallenge(string nonce, int fromActor)
    {
        // Anything not hex-shaped is ignored, so a malformed challenge cannot replace a valid
        // pending nonce.
        if (!TokenGenerator.IsHexToken(nonce))
            return;
        challengeNonce = nonce;
        challengeFrom = fromActor;
        // A challenge inside the verdict window from the same host: later fallback
        // proofs answer the new nonce.
        if (pendingVerdict && fromActor == proofMaster)
            proofNonce = nonce;

        if (pendingProof && ProofStatus == TokenProofStatus.NotAsked)
            ProofStatus = TokenProofStatus.AwaitingHostIdentity;
    }

    internal static void Tick()
    {
        if (!pendingHello && !pendingProof && !pendingVerdict)
            return;
        if (!PhotonNetwork.InRoom)
        {
            Clear();
            return;
        }
        // The host does not announce or prove to itself; becoming master cancels everything
        // pending.
        if (SemiFunc.IsMasterClient())
        {
            Clear();
            return;
        }
        if (PlayerAvatar.instance == null)
            return; // keep pending until the scene has settled

        if (pendingHello)
        {
            pendingHello = false;
            // Restamped before sending so notifications from the join round trip are not cut off
            // by an expired grace.
            NotificationCenter.RestampGrace(); // join round trips can outlast the grace
            CommandSender.Send("ModHello", ModHelloCommand.HelloArgs(), ReceiverGroup.MasterClient);
        }

        // While a proof is in flight: wait for it to be accepted, and fall back to the
        // next token once the window closes.
        if (pendingVerdict)
        {
            TickVerdict();
            return;
        }

        if (!pendingProof || challengeNonce == null)
            return;
        Player master = PhotonNetwork.MasterClient;
        if (master == null)
            return;
        // After a host change an older challenge would bind the proof to the wrong master actor.
        if (master.ActorNumber != challengeFrom)
        {
            // The challenge was not from the current master: discard it and wait for the
            // current host's own challenge.
            challengeNonce = null;
            return;
        }

        string host = PlayerRegistry.Instance.Resolve(master.ActorNumber);
        // Leaves pendingProof set and the nonce kept, so the proof goes out once the host's
        // identity resolves.
        if (host == null)
            return;

        Player local = PhotonNetwork.LocalPlayer;
        if (local == null)
            return;

        // Cleared before sending so one challenge yields at most one first proof.
        pendingProof = false;
        string nonce = challengeNonce;
        challengeNonce = null;

        // The moderator tokens held for this host, the current one first. If this client
        // is not a moderator yet, the next token is proven once a window passes without
        // acceptance.
        var tokens = ClientTokenStore.ProofCandidates(host);
        if (tokens.Count == 0)
        {
            ProofStatus = TokenProofStatus.NoTokenForHost;
            return;
        }
        SendProof(tokens[0], nonce, local.ActorNumber, master.ActorNumber);
        ProofStatus = TokenProofStatus.Sent;
        // An existing moderator needs no verdict window; only a non-moderator falls back through
        // the other tokens.
        if (!ModerationActions.LocalIsModerator)
        {
            pendingVerdict = true;
            proofTokens = tokens;
            proofIndex = 0;
            proofNonce = nonce;
            proofMaster = master.ActorNumber;
            proofHost = host;
            verdictDeadline = UnityEngine.Time.realtimeSinceStartup + VerdictSeconds;
        }
        // Store new values
        ClientTokenStore.UpdateLabel(host, master.NickName, GrantTokenCommand.CurrentLobbyLabel());
    }

    private static void SendProof(string token, string nonce, int localActor, int masterActor)
    {
        // Bound to the region, the room and both actors, so the proof only fits this
        // exchange.
        string proof = TokenProof.Compute(token, nonce, PhotonNetwork.CloudRegion, PhotonNetwork.CurrentRoom?.Name, localActor, masterActor);
        NotificationCenter.RestampGrace();
        CommandSender.Send("ProveToken", new object[] { proof }, ReceiverGroup.MasterClient);
    }

    private static void TickVerdict()
    {
        Player master = PhotonNetwork.MasterClient;
        Player local = PhotonNetwork.LocalPlayer;
        if (master == null || local == null)
            return;
        // A master change mid-window ends the fallback: the proofs were bound to the previous
        // master.
        if (proofTokens == null || proofNonce == null || master.ActorNumber != proofMaster)
        {
            EndVerdict();
            return;
        }

        // Moderator powers arrived: the proven token was accepted.
        if (ModerationActions.LocalIsModerator)
        {
            // Credits the token proven last, which, with proofIndex advancing one per window, is
            // the one that got accepted.
            ClientTokenStore.ProofAccepted(proofHost, proofTokens[proofIndex]);
            EndVerdict();
            return;
        }

        // Window closed without acceptance: prove the next token held for this host.
        if (UnityEngine.Time.realtimeSinceStartup < verdictDeadline)
            return;
        // With no tokens left the exchange ends; ProofStatus keeps its last sent value.
        if (proofIndex + 1 >= proofTokens.Count)
        {
            EndVerdict();
            return;
        }

        proofIndex++;
        SendProof(proofTokens[proofIndex], proofNonce, local.ActorNumber, master.ActorNumber);
        ProofStatus = TokenProofStatus.SentFallback;
        Plugin.Logger.LogInfo("Moderator token proof not accepted in time - proving the earlier token held for this host");
        verdictDeadline = UnityEngine.Time.realtimeSinceStartup + VerdictSeconds;
    }
}
