using System;
using System.Collections.Generic;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;

namespace SharePermissions.UI;

/// <summary>
/// What a member page shows: whether it manages, which quick actions it offers,
/// which tabs it carries and the member's role.
/// </summary>
internal readonly struct MemberPageLayout : IEquatable<MemberPageLayout>
{
    public readonly bool Manage;
    public readonly MemberQuickAction Quick;
    public readonly int TabBits;
    public readonly int Role;

    public readonly bool ProfileOnly;

    public readonly bool Mic;

    public MemberPageLayout(bool manage, MemberQuickAction quick, int tabBits, int role,
        bool profileOnly = false, bool mic = false)
    {
        ProfileOnly = profileOnly;
        Mic = mic;
        Manage = manage;
        Quick = quick;
        TabBits = tabBits;
        Role = role;
    }

    /// <summary>
    /// Bit n of TabBits stands for the tab whose enum value is n. Building and reading the bits
    /// must use the same shift.
    /// </summary>
    public bool Has(MemberTab tab) => (TabBits & (1 << (int)tab)) != 0;

    /// <summary>
    /// None is never "had", since every Quick value contains the empty flag set.
    /// </summary>
    public bool Has(MemberQuickAction action) => (Quick & action) == action && action != MemberQuickAction.None;

    public MemberTab[] Tabs
    {
        get
        {
            // Tabs come out in TabOrder, not in bit order, so reordering TabOrder reorders the
            // band.
            var list = new List<MemberTab>(MemberPageRules.TabOrder.Length);
            foreach (var tab in MemberPageRules.TabOrder)
            {
                if (Has(tab)) list.Add(tab);
            }

            return list.ToArray();
        }
    }

    public MemberQuickAction[] QuickActions
    {
        get
        {
            var list = new List<MemberQuickAction>(MemberPageRules.QuickOrder.Length);
            foreach (var action in MemberPageRules.QuickOrder)
            {
                if (Has(action)) list.Add(action);
            }

            return list.ToArray();
        }
    }

    /// <summary>A band that selects something needs two things to select between.</summary>
    public bool HasBand => Tabs.Length >= 2;

    public bool Equals(MemberPageLayout other) =>
        Manage == other.Manage && Quick == other.Quick && TabBits == other.TabBits && Role == other.Role
        && ProfileOnly == other.ProfileOnly && Mic == other.Mic;

    public override bool Equals(object? obj) => obj is MemberPageLayout other && Equals(other);

    /// <summary>
    /// Equal layouts always hash equally. Mic sits at bit 20 so it does not cancel against
    /// ProfileOnly in the low bit.
    /// </summary>
    public override int GetHashCode() =>
        ((((((Manage ? 1 : 0) * 397 ^ (int)Quick) * 397 ^ TabBits) * 397 ^ Role) * 397)
         ^ (ProfileOnly ? 1 : 0)) ^ (Mic ? 1 << 20 : 0);

    public static bool operator ==(MemberPageLayout a, MemberPageLayout b) => a.Equals(b);
    public static bool operator !=(MemberPageLayout a, MemberPageLayout b) => !a.Equals(b);

    public override string ToString() =>
        $"{(ProfileOnly ? "Player" : Manage ? "Manage" : "Notes")} quick=[{string.Join(",", QuickActions)}] tabs=[{string.Join(",", Tabs)}] role={Role}{(Mic ? " mic" : "")}";
}

/// <summary>
/// The page's structure, as pure functions of what the viewer can do: the arithmetic
/// the panel lays itself out by, testable without a pool or a page built. Facts go in,
/// rows come out.
/// </summary>
internal static class MemberPageRules
{
    internal const float TopGap = 2f;

    /// <summary>Icon, name, status line, steam-name line, in order.</summary>
    internal const float HeaderHeight = 40f;
    internal const float NameLineHeight = 18f;
    internal const float StatusLineHeight = 12f;

    /// <summary>The row beneath the status line when there's steam name line to show.</summary>
    internal const float SteamLineHeight = 10f;
    internal const float HeaderGap = 4f;

    /// <summary>One line of buttons for acting on the member. Only shown when there is something.</summary>
    internal const float QuickRowHeight = 22f;
    internal const float QuickGap = 8f;
    internal const float BandHeight = 22f;
    internal const float BottomGap = 8f;

    internal static readonly MemberTab[] TabOrder = { MemberTab.Overview, MemberTab.History, MemberTab.Access, MemberTab.Looks, MemberTab.Notes };

    internal static readonly MemberQuickAction[] QuickOrder =
    {
        MemberQuickAction.Spectate, MemberQuickAction.SteamProfile, MemberQuickAction.Star,
        MemberQuickAction.Banish, MemberQuickAction.KickOrBan, MemberQuickAction.Ban, MemberQuickAction.Lift,
    };

    internal static MemberPageLayout For(MemberPageFacts f)
    {
        // A viewer who does not moderate gets a profile-only page. It never manages, carries no
        // Notes tab, and its only possible tab is History.
        if (!f.ViewerModerates)
        {
            var read = MemberQuickAction.None;
            if (f.HasSteamId) read |= MemberQuickAction.SteamProfile;
            if (!f.OwnRow && f.InRecent) read |= MemberQuickAction.Star;
            var readTabs = !f.OwnRow && f.InRecent ? 1 << (int)MemberTab.History : 0;
            return new MemberPageLayout(false, read, readTabs, f.Role, profileOnly: true);
        }

        var inRoom = !f.OwnRow && f.InRoom;
        // Off record means someone else, not in the room, but known by a steam id. Only these rows
        // can be banned or lifted offline.
        var offRecord = !f.OwnRow && !f.InRoom && f.HasSteamId;
        var quick = MemberQuickAction.None;
        if (inRoom && f.SpectateOffered) quick |= MemberQuickAction.Spectate;
        if (f.HasSteamId) quick |= MemberQuickAction.SteamProfile;
        if (!f.OwnRow && f.InRecent) quick |= MemberQuickAction.Star;
        if (inRoom && f.BanishOffered) quick |= MemberQuickAction.Banish;
        if (inRoom && f.KickOffered) quick |= MemberQuickAction.KickOrBan;
        // Lift wins over Ban, so an off-record row never offers both.
        if (offRecord && f.OfflineLiftOffered) quick |= MemberQuickAction.Lift;
        else if (offRecord && f.OfflineBanOffered) quick |= MemberQuickAction.Ban;

        var tabs = 0;
        if (!f.OwnRow && f.HasOverviewFacts) tabs |= 1 << (int)MemberTab.Overview;
        if (!f.OwnRow && f.InRecent) tabs |= 1 << (int)MemberTab.History;
        // Access: the host only; absent rows need a grant to show it.
        if (f.ViewerIsHost)
        {
            // An absent row shows Access only with an away grant. A row in the room always shows
            // it to the host.
            if (inRoom || (offRecord && f.HasAwayGrant)) tabs |= 1 << (int)MemberTab.Access;
        }

        // Looks: the host only, and only for people who are here or on record.
        if (f.ViewerIsHost && (inRoom || offRecord) && f.HasSteamId)
        {
            if (f.LooksOffered) tabs |= 1 << (int)MemberTab.Looks;
        }

        // Moderators always get Notes, so on this path Tabs is never empty and Landing never falls
        // back for lack of tabs.
        tabs |= 1 << (int)MemberTab.Notes;

        // Managing also needs ViewerActs, and never applies to the viewer's own row. The mic is
        // offered only for someone in the room.
        return new MemberPageLayout(
            manage: f.ViewerActs && !f.OwnRow,
            quick: quick,
            tabBits: tabs,
            role: f.Role,
            mic: f.MicOffered && inRoom);
    }

    /// <summary>
    /// The tab a page lands on: Overview when it is there (or nothing is), else
    /// History, else the first tab the layout has.
    /// </summary>
    internal static MemberTab Landing(MemberPageLayout layout)
    {
        var tabs = layout.Tabs;
        // With no tabs at all this still answers Overview, a tab the layout does not have.
        if (layout.Has(MemberTab.Overview) || tabs.Length == 0) return MemberTab.Overview;
        if (layout.Has(MemberTab.History)) return MemberTab.History;
        // Safe to index because the empty case returned above.
        return tabs[0];
    }

    /// <summary>The page's height from its header, quick row and band.</summary>
    internal static float StripHeight(bool quick, bool band) =>
        TopGap + HeaderHeight + (quick ? QuickRowHeight + HeaderGap : 0f) + (band ? BandHeight + QuickGap : 0f) + BottomGap;

    /// <summary>Where the quick actions sit: under the header, card wide.</summary>
    internal static float QuickTop => TopGap + HeaderHeight + HeaderGap;

    /// <summary>Where the band sits, from the same layout the materialized rows use.</summary>
    internal static float BandTop(bool quick) =>
        TopGap + HeaderHeight + (quick ? QuickRowHeight + HeaderGap : 0f) + QuickGap;

    /// <summary>
    /// The tab to open on: the wanted one when the layout has it, else the landing tab.
    /// </summary>
    internal static MemberTab Resolve(MemberPageLayout layout, MemberTab? wanted) =>
        wanted is { } tab && layout.Has(tab) ? tab : Landing(layout);
}

/// <summary>
/// The key to revive or heal a spectated member: the host acts at once, anyone else
/// asks the host and remembers when it asked.
/// </summary>
internal static class MemberReviveKey
{
    private const float AskWindowSeconds = 3f;
    /// <summary>
    /// Negative infinity keeps AskedJustNow false until the first request, because now minus it is
    /// positive infinity.
    /// </summary>
    private static float askedAt = float.NegativeInfinity;

    /// <summary>Whether a request to the host went out within the last few seconds.</summary>
    internal static bool AskedJustNow => UnityEngine.Time.realtimeSinceStartup - askedAt < AskWindowSeconds;

    /// <summary>
    /// The heal a key press WOULD do right now, or null when there is nothing for it
    /// to act on.
    /// </summary>
    internal static ReviveHealOutcome? Offer(PlayerAvatar? avatar, int actor)
    {
        // The local avatar is never offered. The actor must be positive, and only within a room.
        if (avatar == null || avatar.isLocal || actor <= 0 || !PhotonNetwork.InRoom) return null;
        if (!SemiFunc.IsMasterClient())
        {
            // A non-host needs both its own ReviveHeal capability and the host's ReviveMember
            // support.
            if (!ModerationActions.LocalMay(ModeratorCaps.ReviveHeal)
                || !HostCapabilities.ReviveMember)
                return null;
        }

        // The avatar and actor must name the same member, or the press would act on someone else.
        if (ReviveHeal.ActorOf(avatar) != actor) return null;
        var outcome = ReviveHeal.AssessSpectated(avatar);
        // None is a dead member who can be revived; any outcome other than that or Healed means
        // nothing to do, so it maps to null.
        return outcome == ReviveHealOutcome.None ? ReviveHealOutcome.Revived : outcome == ReviveHealOutcome.Healed ? outcome : null;
    }

    /// <summary>
    /// The press: the host acts on the avatar it names; everyone else asks the host
    /// over the command channel.
    /// </summary>
    internal static void Press(PlayerAvatar? avatar, int actor)
    {
        // Press checks Offer again, so a press with nothing on offer does nothing.
        if (Offer(avatar, actor) == null) return;
        if (SemiFunc.IsMasterClient())
        {
            // The host applies the heal through its own avatar and records the actor as the
            // target. Without a local avatar the press is dropped.
            var host = PlayerAvatar.instance;
            if (host == null) return;
            var outcome = ReviveHeal.ApplySpectated(host, actor, out var target);
            // The acting actor number is 0 when there is no local player.
            ReviveGrabbedCommand.Record(outcome, target, actor, null, null, PhotonNetwork.LocalPlayer?.ActorNumber ?? 0);
            // avatar cannot be null here because Offer returned non-null.
            ReviveGrabbedResultCommand.Toast(outcome, avatar!);
            return;
        }

        // The time is stamped before sending, so AskedJustNow turns true even when the send fails.
        askedAt = UnityEngine.Time.realtimeSinceStartup;
        // The actor travels as an invariant-culture string, so its digits do not depend on the
        // local number format.
        if (!CommandSender.Send("ReviveMember", new object[] { actor.ToString(System.Globalization.CultureInfo.InvariantCulture) }, Photon.Realtime.ReceiverGroup.MasterClient))
            Core.Plugin.Logger.LogWarning("Revive & heal: the request to the host could not be sent");
    }
}

/// <summary>
/// The key bar under the member list: the click chord and the spectate and revive
/// keys, each with its caption, scaled down as one row when it does not fit.
/// </summary>
internal sealed class MembersKeyBar
{
    private const float BarHeight = 20f;
    private const float CloseGap = 12f;
    private const float CapHeight = 14f;
    private const float CapPadding = 5f;
    private const float CapRadius = 3f;
    private const float CapGap = 4f;
    private const float ChipGap = 12f;
    private const float SidePadding = 8f;
    private const float KeyFontSize = 9f;
    private const float CaptionFontSize = 11f;
    private const int Chips = 3;

    private sealed class Chip
    {
        internal RectTransform cap = null!;
        internal RoundedBoxGraphic face = null!;
        internal TextMeshProUGUI key = null!;
        internal TextMeshProUGUI caption = null!;
    }

    private readonly KitPopupPage page;
    private readonly GameObject root;
    private readonly RectTransform rect;
    private readonly RectTransform content;
    private readonly Chip[] chips = new Chip[Chips];
    private readonly float[] capWidths = new float[Chips];
    private readonly float[] captionWidths = new float[Chips];
    private readonly float[] capLeft = new float[Chips];
    private readonly float[] captionLeft = new float[Chips];
    private readonly float width;
    private float rowTotal;
    private bool built;
    private string builtClick = "";
    private KeyCode builtSpectateKey;
    private KeyCode builtReviveKey;
    private bool builtSpectateShown;
    private bool builtSpectateLit;
    private bool builtReviveShown;
    private ReviveHealOutcome? builtRevive;
    private Language builtLanguage;
    /// <summary>
    /// A NaN position and a -1 scale match no real placement, so the first Follow always writes.
    /// </summary>
    private Vector3 placedAt = new(float.NaN, 0f, 0f);
    private float placedScale = -1f;

    private static readonly Color CapLit = new(0.90f, 0.92f, 0.93f, 1f);
    private static readonly Color CapDim = new(0.90f, 0.92f, 0.93f, 0.32f);
    private static readonly Color CapInk = new(0.07f, 0.08f, 0.09f, 1f);

    internal MembersKeyBar(KitPopupPage page)
    {
        this.page = page;
        width = page.bandRight - page.bandLeft;
        root = new GameObject("SP Members Key Bar", typeof(RectTransform));
        rect = (RectTransform)root.transform;
        rect.SetParent(page.transform, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new(0.5f, 0.5f);
        rect.sizeDelta = new(width, BarHeight);
        rect.localPosition = new((page.bandLeft + page.bandRight) / 2f, 30f, 0f);

        var contentObject = new GameObject("Chips", typeof(RectTransform));
        content = (RectTransform)contentObject.transform;
        content.SetParent(rect, false);
        content.pivot = content.anchorMin = content.anchorMax = new(0.5f, 0.5f);
        content.sizeDelta = new(width, BarHeight);

        var dataFont = page.headerTMP != null ? page.headerTMP.font : null;

        for (var i = 0; i < Chips; i++) chips[i] = NewChip(content, dataFont);
    }

    internal void SetVisible(bool visible)
    {
        if (root != null && root.activeSelf != visible) root.SetActive(visible);
    }

    internal void Sync(string clickCaption, bool spectateShown,
        KeyCode spectateKey, bool spectateLit, bool reviveShown, KeyCode reviveKey, ReviveHealOutcome? revive)
    {
        Rebuild(clickCaption, spectateShown, spectateKey, spectateLit, reviveShown, reviveKey, revive);
        Follow();
    }

    private void Rebuild(string clickCaption, bool spectateShown,
        KeyCode spectateKey, bool spectateLit, bool reviveShown, KeyCode reviveKey, ReviveHealOutcome? revive)
    {
        var language = Loc.Current;
        // Nothing is rebuilt while every input and the language stay the same. A language change
        // re-measures the captions.
        if (built && clickCaption == builtClick && spectateShown == builtSpectateShown
            && spectateKey == builtSpectateKey && spectateLit == builtSpectateLit
            && reviveShown == builtReviveShown && reviveKey == builtReviveKey
            && revive == builtRevive && language == builtLanguage) return;
        built = true;
        builtClick = clickCaption;
        builtSpectateKey = spectateKey;
        builtReviveKey = reviveKey;
        builtSpectateShown = spectateShown;
        builtSpectateLit = spectateLit;
        builtReviveShown = reviveShown;
        builtRevive = revive;
        builtLanguage = language;

        var used = 0;
        // The click chip always comes first and is always lit.
        Write(used++, Loc.T("Click"), clickCaption, true);
        // A chip with no bound key is left out, and the chips after it move up one slot.
        if (spectateShown && spectateKey != KeyCode.None)
            Write(used++, InvitePrompt.KeyName(spectateKey), Loc.T("Spectate"), spectateLit);
        // The caption names the outcome on offer; the chip stays dim when there is none.
        if (reviveShown && reviveKey != KeyCode.None)
            Write(used++, InvitePrompt.KeyName(reviveKey),
                revive == ReviveHealOutcome.Revived ? Loc.T("Revive")
                : revive == ReviveHealOutcome.Healed ? Loc.T("Heal")
                : Loc.T("Revive / heal"), revive != null);
        // Chips past the used count are hidden. The arrays still hold their stale widths, which
        // Place never reads.
        for (var i = 0; i < Chips; i++)
        {
            var show = i < used;
            if (chips[i].cap.gameObject.activeSelf != show) chips[i].cap.gameObject.SetActive(show);
            if (chips[i].caption.gameObject.activeSelf != show) chips[i].caption.gameObject.SetActive(show);
        }

        rowTotal = SpectateHintLayout.Place(capWidths, captionWidths, used,
            CapGap, ChipGap, capLeft, captionLeft);
        for (var i = 0; i < used; i++)
        {
            var v = chips[i];
            v.cap.sizeDelta = new Vector2(capWidths[i], CapHeight);
            v.cap.anchoredPosition = new Vector2(capLeft[i], 0f);
            v.caption.rectTransform.sizeDelta = new Vector2(captionWidths[i], CapHeight);
            v.caption.rectTransform.anchoredPosition = new Vector2(captionLeft[i], 0f);
        }

        // The widths may have changed, so the -1 scale makes the next Follow re-place even at the
        // same position.
        placedScale = -1f;
    }

    private void Follow()
    {
        if (page == null || rect == null) return;
        var left = page.bandLeft + SidePadding;
        // The bar follows the band row's line when there is one, and stays clear of it.
        var right = page.bandRight - SidePadding;
        var middle = (page.bandLeft + page.bandRight) / 2f;
        // Without a band row the bar keeps its current height.
        var line = rect.localPosition.y;
        var bandRow = page.GetComponent<BandRow>();
        if (bandRow != null && bandRow.TryRowLine(out var rowLeft, out var rowLine))
        {
            line = rowLine;
            // The right edge stops CloseGap short of the band row's left end.
            right = Mathf.Min(right, rowLeft - CloseGap);
        }

        // One scale for the whole row when it does not fit.
        var scale = 1f;
        var available = right - left;
        // Example: rowTotal 300 and available 200 give scale 0.667, centred between left and
        // right. A zero or negative width leaves the scale at 1.
        if (rowTotal > available && rowTotal > 0f && available > 0f)
        {
            scale = available / rowTotal;
            middle = (left + right) / 2f;
        }
        else if (middle + rowTotal / 2f > right)
            middle = right - rowTotal / 2f;

        var position = new Vector3(middle, line, 0f);
        // An unchanged place and scale skip the transform writes.
        if (position == placedAt && scale == placedScale) return;
        placedAt = position;
        placedScale = scale;
        rect.localPosition = position;
        content.localScale = new(scale, scale, 1f);
    }

    private void Write(int index, string key, string caption, bool lit)
    {
        var v = chips[index];
        v.cap.gameObject.SetActive(true);
        v.caption.gameObject.SetActive(true);
        v.face.color = lit ? CapLit : CapDim;
        v.key.text = key;
        v.caption.text = caption;
        // A dim caption keeps the body colour at 55% of its alpha.
        v.caption.color = lit ? ModStyle.ToastText : ModStyle.DimBody * new Color(1f, 1f, 1f, 0.55f);
        capWidths[index] = SpectateHintLayout.CapWidth(v.key.GetPreferredValues(key).x,
            CapHeight, CapPadding);
        // Two units of slack are added to the measured width before the ellipsis setup trims the
        // caption.
        captionWidths[index] = v.caption.GetPreferredValues(caption).x + 2f;
    }

    private static Chip NewChip(RectTransform parent, TMP_FontAsset? font)
    {
        var chip = new Chip();
        var cap = new GameObject("Cap", typeof(RectTransform), typeof(RoundedBoxGraphic));
        chip.cap = (RectTransform)cap.transform;
        chip.cap.SetParent(parent, false);
        Pin(chip.cap);
        var face = cap.GetComponent<RoundedBoxGraphic>();
        face.raycastTarget = false;
        face.Radius = CapRadius;
        face.color = CapLit;
        chip.face = face;
        chip.key = NewLabel(chip.cap, "Key", KeyFontSize, CapInk, TextAlignmentOptions.Midline, font);
        chip.key.fontStyle = FontStyles.Bold;
        var keyRect = chip.key.rectTransform;
        // The key label fills its cap, so the cap's width alone sizes the key.
        keyRect.anchorMin = Vector2.zero;
        keyRect.anchorMax = Vector2.one;
        keyRect.offsetMin = Vector2.zero;
        keyRect.offsetMax = Vector2.zero;
        chip.caption = NewLabel(parent, "Caption", CaptionFontSize,
            ModStyle.ToastText, TextAlignmentOptions.MidlineLeft, font);
        Pin(chip.caption.rectTransform);
        return chip;
    }

    private static void Pin(RectTransform rect)
    {
        rect.anchorMin = rect.anchorMax = new(0.5f, 0.5f);
        // A left-middle pivot makes anchoredPosition.x the left edge, which is what capLeft and
        // captionLeft hold.
        rect.pivot = new(0f, 0.5f);
    }

    private static TextMeshProUGUI NewLabel(RectTransform parent, string name, float fontSize,
        Color color, TextAlignmentOptions alignment, TMP_FontAsset? font)
    {
        var textObject = new GameObject(name, typeof(RectTransform));
        textObject.transform.SetParent(parent, false);
        var tmp = textObject.AddComponent<TextMeshProUGUI>();
        if (font != null) tmp.font = font;
        tmp.fontSize = fontSize;
        tmp.color = color;
        // Rich text is off, so key names and captions show literally.
        tmp.richText = false;
        ModStyle.ConfigureSingleLineEllipsis(tmp);
        tmp.alignment = alignment;
        tmp.raycastTarget = false;
        return tmp;
    }
}
