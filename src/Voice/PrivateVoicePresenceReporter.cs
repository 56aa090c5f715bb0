using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;

namespace SharePermissions.Voice;

/// <summary>
/// Tells the master client whether the local player is connected to the private voice channel, and
/// only when the channel epoch or the connection state has changed since the last report. The
/// master records its own presence directly, while other clients send a PrivateVoicePresence
/// command. The last reported pair is kept only after a successful report, so a failed send is
/// retried on the next call.
/// </summary>
internal static class PrivateVoicePresenceReporter
{
    private static int lastReportedEpoch = -1;
    private static bool lastReportedConnected;

    /// <summary>
    /// Listening counts as connected as well as Live.
    /// </summary>
    internal static bool IsConnected(PrivateVoiceDriver.Health state) =>
        state == PrivateVoiceDriver.Health.Live || state == PrivateVoiceDriver.Health.Listening;

    internal static void Report(PrivateVoiceDriver.Health state)
    {
        if (!PrivateVoiceChannel.Active || !PrivateVoiceChannel.LocalActive)
        {
            // Clearing the last report means the next activation always reports, even with the
            // same epoch.
            lastReportedEpoch = -1;
            lastReportedConnected = false;
            return;
        }

        int epoch = PrivateVoiceChannel.Epoch;
        bool connected = IsConnected(state);
        if (epoch == lastReportedEpoch && connected == lastReportedConnected)
            return;

        if (SemiFunc.IsMasterClient())
        {
            lastReportedEpoch = epoch;
            lastReportedConnected = connected;
            PrivateVoiceSync.NoteLocalPresence(connected);
            return;
        }

        // Nothing is recorded when the send is not possible, so the next call tries again.
        if (!CommandSender.CanSend)
            return;
        bool sent = CommandSender.Send(
            "PrivateVoicePresence",
            new object[] { epoch.ToString(), connected ? "1" : "0" },
            Photon.Realtime.ReceiverGroup.MasterClient);
        if (!sent)
            return;
        lastReportedEpoch = epoch;
        lastReportedConnected = connected;
    }

    internal static void Reset()
    {
        lastReportedEpoch = -1;
        lastReportedConnected = false;
    }
}
