namespace SharePermissions.UI;

using System;
using Core;
using Kit;
using Net;
using Photon.Pun;
using Photon.Realtime;
using Players;
using UnityEngine;
using UnityEngine.UI;

// The page watch: the head animation and grid hover every frame, and on a slower cadence the
// departure check, the record watch, the header redraw and the layout watch.
internal sealed partial class MemberPage
{
    private void Watch()
    {
        if (closed) return;
        // A page without its popup closes without running afterClose.
        if (sub == null)
        {
            Closed(false);
            return;
        }

        try
        {
            // Runs every frame, ahead of the ReadInterval gate.
            EscRowHeads.Talk(head, headAvatar != null ? headAvatar : null);
            TickGrid();
            if (Time.unscaledTime < nextRead) return;
            nextRead = Time.unscaledTime + ReadInterval;
            // A departure is permanent for this page.
            if (!left && actor > 0 && PhotonNetwork.CurrentRoom?.GetPlayer(actor) == null) left = true;
            // A page closed by the record watch does no more work this frame.
            if (WatchRecord()) return;
            RewriteHeader();
            WatchLayout();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Member page watch: " + e.GetType().Name + ": " + e.Message);
            // After an error the slower checks back off 5 seconds; the per-frame ones retry next
            // frame.
            nextRead = Time.unscaledTime + 5f;
        }
    }

    // Rebuilds the page once a new layout has held steady for the settle time and the page is
    // idle on top.
    private void WatchLayout()
    {
        // A departed player's page is never rebuilt.
        if (left) return;
        var liveActor = actor > 0 ? actor : LiveActorFor(steamId);
        var member = liveActor > 0 ? PhotonNetwork.CurrentRoom?.GetPlayer(liveActor) : null;
        var now = MemberPageRules.For(FactsFor(member, liveActor, steamId));
        if (now == layout)
        {
            pending = null;
            return;
        }

        // Each new differing layout restarts the settle timer.
        if (pending is not { } seen || seen != now)
        {
            pending = now;
            pendingSince = Time.unscaledTime;
            return;
        }

        if (Time.unscaledTime - pendingSince < RebuildSettleSeconds) return;
        // Waits until nothing is being typed, opened or bound, so a rebuild never interrupts
        // input.
        if (!IdleOnTop()) return;

        Plugin.Logger.LogInfo($"Member page for actor {liveActor} rebuilt: {layout} -> {now}");
        var back = BackHere();
        CloseSub();
        back();
    }

    // The page is on top, interactable, and nothing inside it is busy.
    private bool IdleOnTop()
    {
        var screen = MenuManager.instance;
        if (screen == null || screen.currentMenuPage != sub.menuPage || !MenuKit.IsInteractable(sub.menuPage))
            return false;
        return !KitTextInput.hasAnyFocus && !MenuUiHelpers.IsOpenPending && !SettingsPanelController.AnyKeyRowListening;
    }

    // Closes the page when the record it was built on is gone and the player is not live.
    private bool WatchRecord()
    {
        if (RecentPlayers.Revision == seenRevision) return false;

        var present = !left && actor > 0 && PhotonNetwork.CurrentRoom?.GetPlayer(actor) != null;
        if (builtWithRecord && !present && RecentPlayers.Find(steamId) == null)
        {
            // Not idle: the revision is left unrecorded, so the check repeats on the next read.
            if (!IdleOnTop()) return false;
            Plugin.Logger.LogInfo($"Member page for actor {actor} closed: the player's Recent record is gone");
            Closed(true);
            MenuUiHelpers.ClosePage(sub);
            return true;
        }

        seenRevision = RecentPlayers.Revision;
        return false;
    }
}
