using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    /// <summary>
    /// My head, in the order a player thinks about it: see it, pick each bit, then
    /// put it on or take it off.
    ///
    /// One round head at the top of the page follows the draft. Picking a different bit
    /// changes it straight away, and hovering a colour previews it on the head.
    ///
    /// This is the player's own page. Where the host's rule decides a piece, the row says so
    /// and the preview leaves that piece out.
    /// </summary>
    internal sealed class MyHeadPage
    {
        // The strip that holds the preview, the slot tabs and the saved looks sits above the
        // scroll area. The head, the tabs and the saved looks build once on the same layout pass.

        private static bool drawerLogged;

        private readonly KitPopupPage page;
        private readonly RectTransform strip;
        private readonly ChipRow chips;

        private bool bigPreviewDue;
        private readonly SwapPreview big = new SwapPreview();
        /// <summary>
        /// Frame of the last big build; -1 matches no frame, so the first hover is never held back.
        /// </summary>
        private int bigBuildFrame = -1;

        // --- saved looks ---------------------------------------------------------
        //
        // The five slots sit at the bottom of the strip. A slot tap acts straight away:
        // a saved slot tries the look on, an empty one saves the look you are wearing.
        // Removing is a switch, so it cannot happen by accident.
        private const float StripHeight = 106f;
        private const float BigScale = 0.6f;
        private const float ChipsY = 2f;
        private const float SlotSize = 26f;
        private const float SlotPitch = 31f;
        private const float SlotsY = 50f;
        private const float RemoveY = 30f;
        private const float RemoveHeight = 16f;
        private const float SavedLabelY = 80f;
        private const float SavedLabelHeight = 18f;
        // The label and the switch share one width so they sit above the column of five slots.
        private const float SavedColumnWidth = 150f;
        private const float SlotScale = 0.2f;
        /// <summary>
        /// Always the five entries from SavedLooksCore.Parse; a stock entry is an empty slot.
        /// </summary>
        private readonly HeadLook[] saved;
        private KitLabel savedLabel;
        private KitButton[] slotButtons = new KitButton[SavedLooksCore.SlotCount];
        private RectTransform[] slotThumbs = new RectTransform[SavedLooksCore.SlotCount];
        private KitButton removeButton;
        private KitLabel[] slotPlus = new KitLabel[SavedLooksCore.SlotCount];
        private bool removing;
        private bool savedStale = true;

        // --- colour drawer -------------------------------------------------------
        // The drawer is a row, so it slides with the page. rows is indexed by slot;
        // lastColor remembers, per slot, the colour that slot last wore, so coming back to a
        // slot you recoloured restores your pick.
        private const float DrawerRadius = 4f;
        private const float NotchSize = 7f;
        private const float NotchX = 13f;
        private const float SampleRadius = 2f;
        private const float SampleEdge = 0.6f;
        private const float DrawerLabelFont = 10.5f;
        private const float DrawerNameFont = 12.6f;
        private const float DrawerLabelMaxWidth = 70f;
        private const string HoverNameHex = "#ffffff";
        private const float PillInsetX = 1.5f;
        private const float PillInsetY = 2f;
        private const float PillRadius = 6f;
        private const float PillRingRadius = 9f;
        private const int LazyThumbsPerFrame = 4;
        private const float ChipDotSize = 5f;

        private readonly List<PieceRow>[] rows = PerSlot<PieceRow>();
        private readonly List<KitScrollRow>[] slotElems = PerSlot<KitScrollRow>();
        /// <summary>
        /// Every slot starts stale, so the first Refresh of a tab builds all its thumbs.
        /// </summary>
        private readonly bool[] stale = Enumerable.Repeat(true, AvatarSlotsCore.SlotCount).ToArray();
        /// <summary>
        /// Counts the dirty rows per slot; MarkDirty keeps it equal to the rows with thumbDirty
        /// set.
        /// </summary>
        private readonly int[] dirtyThumbs = new int[AvatarSlotsCore.SlotCount];

        private KitScrollRow drawerElem;
        private bool drawerCompact;
        private KitLabel drawerName;
        private GameObject drawerSample;
        private RoundedBoxGraphic drawerSampleFill;
        private float drawerLabelWidth;
        private float drawerChipWidth;

        private sealed class PieceRow
        {
            internal string id;
            internal KitButton button;
            internal KitScrollRow elem;
            internal bool thumbDirty;
            internal GameObject mark;
            internal readonly SwapPreview thumb = new SwapPreview();

            // The little preview beside the piece's name. Rebuilt when that slot changes, and
            // for the pieces you colour just when their colour changes.
        }

        /// <summary>A preview that keeps the old one on screen until the new one is ready.</summary>
        /// <remarks>
        /// A head whose fill arrives later would otherwise flash blank while it fills. So a head
        /// with nothing showing yet is a placeholder, shown only until something filled replaces
        /// it, and a head that replaces a filled one is swapped in only once it has filled.
        ///
        /// A pick that only changes a colour needs no rebuild: the head repaints the colourable
        /// layers it already draws. <c>Look</c> updates only by a repaint that succeeded.
        /// </remarks>
        private sealed class SwapPreview
        {
            private RectTransform drawn;
            private bool drawnFilled;
            private RectTransform next;

            internal HeadLook Look { get; private set; }

            // Asked, not shown: a head drawn the same as one already asked for needs no rebuild.
            internal bool Asked { get; private set; }

            internal bool Pending => next != null;

            internal void Build(RectTransform parent, HeadLook want, float scale, Vector2 centre)
            {
                // A newer request replaces any head still waiting to fill. Only the most recent
                // build can ever be swapped in.
                Discard(ref next);
                Look = want;
                Asked = true;

                RectTransform root = null;
                var filledNow = false;
                // The callback can run inside HeadPreview.Build, before root is assigned, or on a
                // later frame. A null root here means the fill came inline, so the flag hands the
                // work to the code after the call.
                root = HeadPreview.Build(parent, want, scale, centre, () =>
                {
                    if (root == null)
                    {
                        filledNow = true; // filled inline, so the root is still a local here
                        return;
                    }

                    // A late fill for the head waiting in next swaps it in. A late fill for the
                    // head already drawn only marks it filled. A fill for a head that was
                    // discarded since matches neither and does nothing.
                    if (root == next) Swap(root);
                    else if (root == drawn) drawnFilled = true;
                });

                // An inline fill has nothing to flash over, so the root goes in now.
                if (filledNow)
                {
                    Swap(root);
                    return;
                }

                // The first head and one standing on nothing both draw bare, so there is no old
                // preview to keep.
                if (drawn == null || !drawnFilled)
                {
                    Discard(ref drawn);
                    drawn = root;
                    drawnFilled = false;
                    return;
                }

                // The filled head stays drawn, and this one waits in next until its callback calls
                // Swap.
                next = root;
            }

            // Repaints the drawn head when only a colourable slot's hex moved: no decode, no
            // new child.
            internal bool TryRetint(HeadLook want, AvatarSlot slot)
            {
                // A retint needs a filled head on screen and nothing waiting. Otherwise the
                // waiting build would later replace the repainted head with the old colour.
                if (!Asked || next != null || drawn == null || !drawnFilled) return false;
                // IsRetintOnly is what limits this to a hex change in one slot. Any change of
                // piece falls through to a full Build.
                if (!AvatarSlotsCore.IsRetintOnly(Look, want, slot)) return false;
                if (!NameColors.TryParseHex(want.ColorOf(slot), out var colour)) return false;
                if (!HeadPreview.TryRetint(drawn, slot, colour)) return false;

                // Look moves only after every step has succeeded. A false return leaves Look at
                // the old head, so the caller rebuilds.
                Look = want;
                return true;
            }

            private void Swap(RectTransform root)
            {
                // Swap can be called with the head already drawn, when it fills before anything
                // newer arrives. Destroying it in that case would blank the preview.
                if (drawn != root) Discard(ref drawn);
                drawn = root;
                drawnFilled = true;
                if (next == root) next = null;
            }

            private static void Discard(ref RectTransform root)
            {
                if (root != null)
                {
                    // The head is deactivated first because Destroy only takes effect at the end
                    // of the frame. Without this, the old head would still draw for that frame
                    // next to the new one.
                    root.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(root.gameObject);
                }

                root = null;
            }
        }

        private sealed class StatusWatcher : MonoBehaviour
        {
            internal Action OnTick;

            private void Update()
            {
                OnTick?.Invoke();
            }
        }

        private static List<T>[] PerSlot<T>()
        {
            var lists = new List<T>[AvatarSlotsCore.SlotCount];
            for (var i = 0; i < lists.Length; i++) lists[i] = new List<T>();
            return lists;
        }

        private static readonly AvatarSlot[] Slots =
        {
            AvatarSlot.Hat, AvatarSlot.Face, AvatarSlot.Upper, AvatarSlot.Nose, AvatarSlot.Moustache, AvatarSlot.Bottom
        };

        private readonly RoundedBoxGraphic[] chipDots = new RoundedBoxGraphic[Slots.Length];

        private sealed class DrawerChoice
        {
            internal string hex;
            internal KitButton button;
            internal GameObject worn, halo, dot;

            // The Original reverts, so it is a pill rather than a circle.
            internal RoundedBoxGraphic edge, pill;
        }

        private readonly List<DrawerChoice> drawerChoices = new List<DrawerChoice>();

        private const float HoverGrace = 0.15f;

        // Where the pointer was when a pick or a tab change handed hover back to the game.
        // While the pointer stays there, the game's hover is not read.
        private bool hoverBroken;
        private bool hoverHeld;
        private Vector2 hoverHeldAt;
        private float hoverHeldTime;
        private float hoverModeCheckedAt;
        private const float HoldSlop = 2f;

        // A click shortly after a pick, with the pointer still where it was, is not a new pick.
        private const float MisclickWindow = 0.35f;
        private const float HoldModeRecheck = 0.25f;
        /// <summary>
        /// The index into drawerChoices under hover, or -1 for none.
        /// </summary>
        private int hovered = -1;
        /// <summary>
        /// Time the hover was first missed, or -1 while it is held; it starts the HoverGrace delay.
        /// </summary>
        private float hoverLostAt = -1f;

        // The slot and piece the layer cache was last warmed for.
        private AvatarSlot? prewarmedSlot;
        private string prewarmed;
        private KitLabel statusLabel;
        private KitScrollRow statusElem;
        private string statusShown;
        private bool statusWritten;
        private KitLabel nowLabel;
        private KitScrollRow nowElem;
        private KitScrollRow clearElem;
        private HeadLook look;
        private AvatarSlot shown;
        private readonly bool hasSignature;
        private readonly string[] lastColor = new string[AvatarSlotsCore.SlotCount];

        internal static void Open()
        {
            new MyHeadPage();
        }

        private MyHeadPage()
        {
            look = AvatarSlotsCore.ParseConfig(ModConfig.MyAvatar.Value);
            RememberColors();
            saved = SavedLooksCore.Parse(ModConfig.MySavedLooks.Value);
            hasSignature = HeadStylesCore.SignatureFor(ModerationActions.LocalSteamId) != null;
            ReadRule();

            // The close callback does nothing, so closing the page leaves the config as it was
            // last written.
            page = MenuUiHelpers.CreatePage(Loc.T("My head"), () => { });

            // The preview, the tabs and the saved looks sit above the scroll area.
            // Built once, on the layout pass that has the strip's size.
            var maskTopY = MenuUiHelpers.LayoutScrollMask(page, StripHeight);
            RectTransform madeStrip = null;
            ChipRow madeChips = null;
            // This builder may run later, on the layout pass; until then strip is null, and
            // ShowBig waits for it.
            page.AddElement(t =>
            {
                madeStrip = HeadPreview.NewRect("SP My Head Strip", t);
                madeStrip.anchorMin = madeStrip.anchorMax = Vector2.zero;
                madeStrip.pivot = Vector2.zero;
                madeStrip.sizeDelta = new Vector2(250f, StripHeight);
                madeStrip.localPosition = new Vector3(ModStyle.BandLeft, maskTopY - StripHeight, 0f);

                madeChips = ChipRow.Create(madeStrip, 250f, 24f, 14f, Slots.Length, i =>
                    {
                        ShowSlot(Slots[i]);
                    }, true);
                madeChips.rectTransform.anchoredPosition = new Vector2(0f, ChipsY);
                BuildChipDots(madeChips);
                BuildSavedLooks(madeStrip);
            });
            // If the builder has not run yet these stay null, and every use of strip and chips
            // checks for null.
            strip = madeStrip;
            chips = madeChips;

            // The status line can change while the page is open, so it is written once here,
            // then rewritten only when its text changes.
            statusLabel = MenuUiHelpers.AddLabel(page, "", out statusElem);
            var watcher = page.gameObject.AddComponent<StatusWatcher>();
            watcher.OnTick = RefreshTick;

            if (hasSignature)
            {
                MenuUiHelpers.AddLabel(page, SignatureLine);
            }

            // "Now wearing" is also live.
            nowLabel = MenuUiHelpers.AddLabel(page, "", out nowElem);
            AddClearRow();

            // Every slot's pieces are built now, not a slot at a time. Tapping a slot only
            // shows its rows; it does not rebuild anything.
            foreach (var slot in Slots)
            {
                AddPieceRow(slot, null);
                var sections = AvatarSlotsCore.Sections(slot);
                foreach (var section in sections)
                {
                    var (group, ids) = section;
                    if (sections.Count > 1)
                    {
                        MenuUiHelpers.AddLabel(page,
                            "<size=75%><color=#6f7d88>" + HeadPickerPage.GroupName(group) + "</color></size>",
                            out var header);
                        if (header != null) slotElems[(int)slot].Add(header);
                    }

                    // A slot's "None" row comes first, then each section's pieces with a grey
                    // header when the slot has more than one section.
                    foreach (var id in ids) AddPieceRow(slot, id);
                }

                Recaption(slot);
            }

            AddColorDrawer();

            // Raises the active tab, hides the rest, and places the drawer. Every tab is laid
            // out before this.
            ShowSlot(shown);

            RefreshHeader();
            RebuildBig();
            RefreshSaved();

            MenuUiHelpers.OpenPage(page);
        }

        // --- saved looks ---------------------------------------------------------

        private void BuildSavedLooks(RectTransform parent)
        {
            var label = MenuKit.CreateREPOLabel("", parent, default(Vector2));
            label.labelTMP.richText = true;
            label.labelTMP.fontSize = 14f;
            label.labelTMP.enableWordWrapping = false;
            label.labelTMP.alignment = TextAlignmentOptions.MidlineLeft;
            ModStyle.ConfigureSingleLineEllipsis(label.labelTMP);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = Vector2.zero;
            var labelSize = new Vector2(SavedColumnWidth, SavedLabelHeight);
            label.labelTMP.rectTransform.sizeDelta = labelSize;
            label.rectTransform.sizeDelta = labelSize;
            label.rectTransform.localPosition = new Vector3(0f, SavedLabelY, 0f);
            label.labelTMP.text = "<size=75%><color=#6f7d88>" + Loc.T("Saved looks") + "</color></size>";
            savedLabel = label;

            // Worked example: slot i sits at x = i × 31, so the last starts at 124 and ends at 124
            // + 26 = 150, SavedColumnWidth.
            for (var i = 0; i < SavedLooksCore.SlotCount; i++)
            {
                var index = i;
                var button = MenuKit.CreateREPOButton("", () => TapSaved(index), parent,
                    new Vector2(i * SlotPitch, SlotsY));
                MenuUiHelpers.PinButtonSize(button, new Vector2(SlotSize, SlotSize));

                if (button.menuButton != null)
                {
                    button.menuButton.resizeButton = false;
                    try
                    {
                        // Exact: the pixels are the hit, not the game's padded box.
                        ExactHoverArea(button.menuButton);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger.LogWarning(
                            "My head: the saved looks keep the game's hover padding (" + ex.GetType().Name + ")");
                    }
                }

                // The image under a menu button is what the game hit-tests for the pointer.
                var slotImage = button.GetComponent<Image>();
                if (slotImage != null)
                {
                    // Raycasts are forced on, since the game hit-tests this image for the pointer.
                    slotImage.raycastTarget = true;
                }

                slotButtons[i] = button;

                // The empty slot has no look to preview, so it shows a plus. The plus is a
                // label over the same slot, never hit.
                var plusLabel = MenuKit.CreateREPOLabel("+", button.rectTransform, default(Vector2));
                plusLabel.labelTMP.richText = true;
                plusLabel.labelTMP.fontSize = 15f;
                plusLabel.labelTMP.alignment = TextAlignmentOptions.Center;
                // The plus takes no raycast, so taps pass through to the slot button under it.
                plusLabel.labelTMP.raycastTarget = false;
                plusLabel.labelTMP.text = "<color=#ff8500>+</color>";
                plusLabel.rectTransform.anchorMin = plusLabel.rectTransform.anchorMax = Vector2.zero;
                var plusSize = new Vector2(SlotSize, SlotSize);
                plusLabel.labelTMP.rectTransform.sizeDelta = plusSize;
                plusLabel.rectTransform.sizeDelta = plusSize;
                plusLabel.rectTransform.localPosition = Vector3.zero;
                slotPlus[i] = plusLabel;
            }

            // The switch is its own row, below the slots.
            var switchButton = MenuKit.CreateREPOButton("", ToggleRemoving, parent,
                new Vector2(0f, RemoveY));
            switchButton.labelTMP.richText = true;
            switchButton.labelTMP.enableAutoSizing = false;
            switchButton.labelTMP.fontSize = 11.2f;
            switchButton.labelTMP.margin = Vector4.zero;
            MenuUiHelpers.PinButtonSize(switchButton, new Vector2(SavedColumnWidth, RemoveHeight));

            if (switchButton.menuButton != null)
            {
                try
                {
                    // The game's padded box would reach over the rows above and below.
                    ExactHoverArea(switchButton.menuButton);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning(
                        "My head: the remove switch keeps the game's hover padding (" + ex.GetType().Name + ")");
                }
            }

            removeButton = switchButton;
        }

        /// <summary>Shows the slots that hold a look, plus the next free one to save into.</summary>
        /// <remarks>
        /// The thumbnails only rebuild after the saved looks or the rule change.
        /// </remarks>
        private void RefreshSaved()
        {
            // A saved look that matches the worn one shows in the moderator colour. It is not
            // offered again as a new save.
            var match = SavedLooksCore.IndexOf(saved, look);
            var free = SavedLooksCore.FirstFree(saved);

            // The free slot is offered only for a look that is not saved yet.
            var offerSave = !removing && !look.IsStock && match < 0 && free >= 0;

            var any = false;
            for (var i = 0; i < slotButtons.Length; i++)
            {
                var button = slotButtons[i];
                if (button == null) continue;

                var filled = !saved[i].IsStock;
                any |= filled;
                var show = filled || (!filled && offerSave && i == free);
                if (button.gameObject.activeSelf != show) button.gameObject.SetActive(show);

                var plusLabel = slotPlus[i];
                var showPlus = !filled && offerSave && i == free;
                if (plusLabel != null && plusLabel.gameObject.activeSelf != showPlus)
                    plusLabel.gameObject.SetActive(showPlus);

                var image = button.GetComponent<Image>();
                if (image != null)
                {
                    image.color = !filled
                        ? SlotIdle
                        : removing ? SlotRemove
                        : i == match ? NameColors.Dimmed(ModStyle.RoleModerator, 0.7f)
                        : SlotIdle;
                }

                // Empty slots always drop their thumb. A saved slot keeps its thumb until
                // savedStale says the saved looks or the rule changed.
                if (savedStale || !filled)
                {
                    if (slotThumbs[i] != null) UnityEngine.Object.Destroy(slotThumbs[i].gameObject);
                    slotThumbs[i] = filled
                        ? HeadPreview.Build(button.rectTransform, Shown(saved[i]), SlotScale, SlotCentre, null)
                        : null;
                }
            }

            savedStale = false;

            if (savedLabel != null && savedLabel.gameObject.activeSelf != (any || offerSave))
            {
                savedLabel.gameObject.SetActive(any || offerSave);
            }

            // Removing turns itself off once the last look is gone, so the switch cannot be left
            // armed while it is hidden.
            if (removing && !any) removing = false;

            // The switch only shows when there is a look to remove.
            if (removeButton != null)
            {
                if (removeButton.gameObject.activeSelf != any)
                    removeButton.gameObject.SetActive(any);
                removeButton.labelTMP.text = removing
                    ? "<color=#ef5350>" + Loc.T("Cancel") + "</color>"
                    : "<color=#6f7d88>" + Loc.T("Remove a look") + "</color>";

                // The switch takes only the width of its own words.
                var width = Mathf.Min(SavedColumnWidth, Mathf.Ceil(removeButton.GetLabelSize().x) + 4f);
                MenuUiHelpers.PinButtonSize(removeButton, new Vector2(width, RemoveHeight));
            }
        }

        /// <summary>Flips between removing a look and wearing one.</summary>
        private void ToggleRemoving()
        {
            removing = !removing;
            RefreshSaved();
        }

        /// <summary>
        /// A saved slot: remove it, try the look on, or save the look you are wearing into an
        /// empty slot.
        /// </summary>
        private void TapSaved(int index)
        {
            if (index < 0 || index >= saved.Length) return;

            // Another page may have changed the same config while this one was open.
            ReloadSlots();

            if (removing)
            {
                // Removing is turned off after one tap, whatever the outcome; each removal needs
                // the switch pressed again.
                if (SavedLooksCore.Remove(saved, index)) SaveSlots();
                removing = false;
                RefreshSaved();
                return;
            }

            if (saved[index].IsStock)
            {
                // TrySave picks the slot itself, so a tap on any empty slot saves into whatever
                // slot SavedLooksCore chooses.
                if (SavedLooksCore.TrySave(saved, look)) SaveSlots();
                RefreshSaved();
                return;
            }

            var tried = saved[index];
            HoldHover();
            SyncRule();

            KitScrollRow pickedHead = null;
            // Trying on the look already worn skips the config write, but still refreshes the
            // header and scrolls to the worn row.
            if (tried != look)
            {
                look = tried;
                ModConfig.MyAvatar.Value = AvatarSlotsCore.ToConfig(look);
                // A saved look can change every slot at once, so every slot is marked stale and
                // rebuilds when next shown.
                for (var i = 0; i < stale.Length; i++) stale[i] = true;
                foreach (var slot in Slots) Recaption(slot);
            }

            RememberColors();
            if (stale[(int)shown]) Refresh(shown);
            RefreshDrawer();
            RefreshHeader();

            pickedHead = WornRow(shown);
            if (pickedHead != null)
            {
                page.scrollView.ScrollToRow(pickedHead, DrawerReserve());
            }

            RebuildBig();
            RefreshSaved();
        }

        private void SaveSlots()
        {
            // Marked stale before writing, so the next RefreshSaved redraws every saved thumb.
            savedStale = true;

            // Written whole, every change.
            ModConfig.MySavedLooks.Value = SavedLooksCore.ToConfig(saved);
        }

        private void ReloadSlots()
        {
            var onFile = SavedLooksCore.Parse(ModConfig.MySavedLooks.Value);
            for (var i = 0; i < saved.Length; i++)
            {
                // Only changed slots mark the thumbs stale, so a reload with nothing new costs no
                // rebuild.
                if (onFile[i] != saved[i])
                {
                    saved[i] = onFile[i];
                    savedStale = true;
                }
            }
        }

        internal static string PieceName(string id)
        {
            return id == null ? Loc.T("None") : HeadPickerPage.DisplayName(id);
        }

        internal static string PieceNames(HeadLook look, string separator = " · ")
        {
            var names = new string[Slots.Length];
            for (var i = 0; i < Slots.Length; i++)
                names[i] = PieceName(Piece(look, Slots[i]));
            return string.Join(separator, names);
        }

        internal static string SignatureLine =>
            "<size=75%><color=#6f7d88>" +
            Loc.T("Your signature head always shows in lobbies") +
            "</color></size>";

        private static string SlotName(AvatarSlot slot)
        {
            switch (slot)
            {
                case AvatarSlot.Hat: return Loc.T("Hat");
                case AvatarSlot.Face: return Loc.T("Eyes");
                case AvatarSlot.Bottom: return Loc.T("Bottom");
                case AvatarSlot.Nose: return Loc.T("Nose");
                case AvatarSlot.Moustache: return Loc.T("Mustache");
                case AvatarSlot.Upper: return Loc.T("Extras");
                default: return slot.ToString();
            }
        }

        private static string Piece(HeadLook look, AvatarSlot slot)
        {
            return look.PieceOf(slot);
        }

        private static HeadLook With(HeadLook look, AvatarSlot slot, string id)
        {
            return look.WithPiece(slot, id);
        }

        /// <summary>The look this slot's pick gives, remembered colour applied.</summary>
        private HeadLook Tapped(AvatarSlot slot, string id)
        {
            return AvatarSlotsCore.WithRememberedColor(With(look, slot, id), slot, lastColor[(int)slot]);
        }

        private void RememberColors()
        {
            // A whole head carries no per-slot colours, so the remembered colours are kept as they
            // were.
            if (look.IsWhole) return;
            foreach (var slot in Slots)
            {
                if (AvatarSlotsCore.IsColorable(slot, Piece(look, slot)))
                    lastColor[(int)slot] = look.ColorOf(slot);
            }
        }

        private bool ReadRule()
        {
            // The local player counts as under a host rule when the host advertises its rule, or
            // when this player is the master client.
            var host = PhotonNetwork.InRoom
                       && (HeadStyles.Advertised || SemiFunc.IsMasterClient());

            var role = !host
                ? HeadRole.None
                : HeadStyles.ToHeadRole(RoleResolver.ResolveByPlayer(PhotonNetwork.LocalPlayer));

            var hostHead = host ? HeadStyles.HostHead : "";
            var moderatorHead = host ? HeadStyles.ModeratorHead : "";

            // Outside a host's rule the heads are compared as empty strings, so leaving a room
            // counts as a change only once.
            if (host == strips && role == this.role && hostHead == this.hostHead
                && moderatorHead == this.moderatorHead) return false;
            strips = host;
            this.role = role;
            this.hostHead = hostHead;
            this.moderatorHead = moderatorHead;
            return true;
        }

        private bool strips;
        private HeadRole role;
        private string hostHead = "";
        private string moderatorHead = "";

        /// <summary>
        /// The rule may have moved since the page opened: join a lobby and the role lookalikes
        /// lose their pieces; leave one and they come back. Returns whether anything changed,
        /// so the call site decides where the redraw has to go.
        /// </summary>
        private bool SyncRule()
        {
            if (!ReadRule()) return false;
            for (var i = 0; i < stale.Length; i++) stale[i] = true;

            // Saved thumbs follow the rule too; the stored look is untouched.
            savedStale = true;

            foreach (var slot in Slots) Recaption(slot);
            return true;
        }

        /// <summary>What the rule draws now, for a look the player holds</summary>
        private HeadLook Shown(HeadLook look)
        {
            // Role lookalikes are stripped only while a rule applies. Outside a room the look
            // draws exactly as held.
            return strips ? AvatarSlotsCore.WithoutRoleLookAlikes(look, role, hostHead, moderatorHead) : look;
        }

        private string Caption(string id, bool isCurrent)
        {
            var caption = HeadPickerPage.RowCaption(PieceName(id), isCurrent);
            var lookAlike = strips
                ? AvatarSlotsCore.RoleLookAlikeOf(id, role, hostHead, moderatorHead)
                : RoleLookAlike.None;
            // A piece that looks like no role keeps its plain caption; the note is added only for
            // host or moderator lookalikes.
            if (lookAlike == RoleLookAlike.None) return caption;

            var note = lookAlike == RoleLookAlike.HostHead ? Loc.T("(host only)") : Loc.T("(moderators only)");
            return caption + "  <size=75%><color=#6f7d88>" + note + "</color></size>";
        }

        private void AddPieceRow(AvatarSlot slot, string id)
        {
            var row = new PieceRow { id = id };
            page.AddElementToScrollView(sv =>
            {
                var button = MenuKit.CreateREPOButton("", () => Pick(slot, id), sv, default(Vector2));
                button.labelTMP.richText = true;
                button.labelTMP.enableAutoSizing = false;
                button.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(button, new Vector2(250f, 24f));
                row.button = button;

                // A row you can add a colour to carries a small mark drawn as its own shapes.
                if (AvatarSlotsCore.IsColorable(slot, id)) row.mark = AddColorMark(button.rectTransform);

                return button.rectTransform;
            }, 0f, 2f);

            rows[(int)slot].Add(row);
            // The row's KitScrollRow is read after the builder ran. If the builder did not run,
            // the row stays in rows with no element and is skipped where a button is needed.
            var elem = row.button != null ? row.button.GetComponent<KitScrollRow>() : null;
            row.elem = elem;
            if (elem != null) slotElems[(int)slot].Add(elem);
        }

        // The three colours of the colourable mark.
        private static readonly Color[] MarkColors = { Rgb(0xE8303A), Rgb(0xFFD93A), Rgb(0x5AB8FF) };

        private void AddClearRow()
        {
            // A moderator with an own pick of their own may go back to it, unless the host set
            // an override for them.
            var canWear = ModerationActions.LocalIsModerator
                          && HostCapabilities.OwnHead
                          && HeadStylesCore.TryParseOwnPick(
                              ModConfig.MyModeratorHead.Value, out var taken) && taken != null
                          && (!HeadStyles.Advertised || HeadStyles.GetOverride(ModerationActions.LocalSteamId) == null);
            // The caption is fixed when the row is built, so it does not follow a change of role
            // or host while the page is open.
            var caption = hasSignature ? Loc.T("Clear my head")
                          : canWear ? Loc.T("Use your own head")
                          : Loc.T("Use the host's choice");

            KitButton made = null;
            page.AddElementToScrollView(sv =>
            {
                made = MenuKit.CreateREPOButton("", UseHostChoice, sv, default(Vector2));
                made.labelTMP.enableAutoSizing = false;
                made.labelTMP.fontSize = 14f;
                MenuUiHelpers.PinButtonSize(made, new Vector2(250f, 24f));
                made.labelTMP.text = caption;
                return made.rectTransform;
            }, 0f, 2f);
            clearElem = made != null ? made.GetComponent<KitScrollRow>() : null;
        }

        private void Pick(AvatarSlot slot, string id)
        {
            removing = false;

            // A pick hands hover back to the game once the pointer moves on.
            HoldHover();
            SyncRule();
            page.scrollView.StopSlide();

            var row = RowOf(slot, id);
            // The row's position is read before the change so the page can be shifted back by
            // however far the row moved. The tapped piece then stays under the pointer.
            var moves = row != null && row.visibility;
            var before = moves ? ContentTop(row) : 0f;

            var wasColor = lastColor[(int)slot];

            // A tap on the piece you already wear changes nothing.
            if (Piece(look, slot) != id)
            {
                look = Tapped(slot, id);
                ModConfig.MyAvatar.Value = AvatarSlotsCore.ToConfig(look);

                // Every other slot's thumbnails show this look, so they go stale.
                foreach (var other in Slots)
                    if (other != slot) stale[(int)other] = true;

                Recaption(slot); // only this slot's rows changed
            }

            RememberColors();
            if (stale[(int)shown]) Refresh(shown);
            else if (lastColor[(int)slot] != wasColor) RefreshColorable(slot);
            RefreshDrawer();
            RefreshHeader();

            var view = page.scrollView;
            // The row is checked again, since the refresh may have hidden it; a hidden row has no
            // position to compare.
            if (moves && row.visibility)
            {
                var drift = ContentTop(row) - before;
                if (Mathf.Abs(drift) > 0.01f) view.ShiftBy(drift);
            }

            if (drawerElem != null && drawerElem.visibility)
            {
                // Keep the worn row and the drawer below it in view.
                var worn = WornRow(shown);
                if (worn != null) view.RevealRange(worn, drawerElem, true);
            }

            RebuildBig();
            RefreshSaved();
        }

        private KitScrollRow RowOf(AvatarSlot slot, string id)
        {
            foreach (var row in rows[(int)slot]) if (row.id == id) return row.elem;
            return null;
        }

        /// <summary>A colour swatch was clicked.</summary>
        private void PickColor(AvatarSlot slot, string hex)
        {
            // A click right after a pick, with the pointer still resting where it was, is the
            // game's hover catching up rather than a new pick. Mouse only: with a gamepad the
            // guard could not tell the move from a pick.
            if (hoverHeld && Time.unscaledTime - hoverHeldTime < MisclickWindow
                && HoverStillHeld() && MouseDrivesMenu()) return;

            removing = false;
            SyncRule();

            var changed = false;
            if (look.ColorOf(slot) != hex)
            {
                var want = look.WithColor(slot, hex);
                // WithColor may return the same look, for instance for a slot that takes no
                // colour. In that case nothing is written or marked.
                if (want != look)
                {
                    look = want;
                    ModConfig.MyAvatar.Value = AvatarSlotsCore.ToConfig(look);
                    foreach (var other in Slots)
                        if (other != slot) stale[(int)other] = true;

                    // The open slot's rows repaint themselves (RefreshColorable) instead of
                    // rebuilding.
                    if (slot != shown) stale[(int)slot] = true;
                    changed = true;
                }
            }

            RememberColors();
            if (stale[(int)shown]) Refresh(shown);
            else if (changed) RefreshColorable(shown);
            RefreshDrawer();
            RefreshHeader();
            RebuildBig();
            RefreshSaved();
        }

        private void UseHostChoice()
        {
            removing = false;
            var shifted = SyncRule();
            // An unchanged rule and a stock look leave nothing to do. After a rule change the page
            // still redraws, even with a stock look.
            if (look.IsStock && !shifted) return;

            // Keep the clear row, or the line that replaces it, where it was on screen.
            var reveal = clearElem;
            var was = reveal != null && reveal.visibility;
            var before = was ? ContentTop(reveal) : 0f;

            if (!look.IsStock)
            {
                look = HeadLook.Stock;
                // The stock look is stored as an empty config value, not as the text of
                // HeadLook.Stock.
                ModConfig.MyAvatar.Value = "";
                for (var i = 0; i < stale.Length; i++) stale[i] = true;
            }

            // Remembered colours are dropped as well, so picking a piece after going back to the
            // host's choice starts from no colour.
            Array.Clear(lastColor, 0, lastColor.Length);
            Refresh(shown);
            RefreshDrawer();
            RefreshHeader();

            // The clear row hides once the look is stock, so the "Now wearing" line, which shows
            // up in its place, becomes the anchor for keeping the screen still.
            var anchor = reveal != null && reveal.visibility ? reveal
                : nowElem != null && nowElem.visibility ? nowElem : null;
            if (was && anchor != null)
            {
                var drift = ContentTop(anchor) - before;
                if (Mathf.Abs(drift) > 0.01f) page.scrollView.ShiftBy(drift);
            }

            RebuildBig();
            RefreshSaved();
        }

        private void ShowSlot(AvatarSlot slot)
        {
            // Whether a hover was live is read before HoldHover clears it. Only then does the big
            // head need rebuilding without the previewed colour.
            var holding = hovered >= 0;
            HoldHover();
            shown = slot;
            if (removing)
            {
                removing = false;
                RefreshSaved();
            }

            // A rule change redraws the header, the big head and the saved looks here. The rows
            // are covered by the stale flags that SyncRule sets.
            if (SyncRule())
            {
                RefreshHeader();
                RebuildBig();
                RefreshSaved();
            }

            foreach (var s in Slots)
            {
                // Every row of every slot already exists; switching tabs only flips visibility.
                // The drawer is not in any slotElems list, so RefreshDrawer sets it apart.
                foreach (var elem in slotElems[(int)s])
                    if (elem != null) elem.visibility = s == slot;
            }

            // The drawer is placed before scrolling, because DrawerReserve reads its visibility
            // and height.
            RefreshDrawer();
            if (holding) RebuildBig();
            if (stale[(int)slot]) Refresh(slot);

            if (chips != null)
            {
                for (var i = 0; i < Slots.Length; i++)
                {
                    var name = SlotName(Slots[i]);
                    chips.SetChip(i,
                        Slots[i] == slot ? "<color=#e6eaee>" + name + "</color>" : "<color=#6f7d88>" + name + "</color>",
                        true);
                }

                chips.Relayout();
                WarnIfChipsWrap(chips);
            }

            // Scroll to the worn piece of this tab, with room for the drawer below it.
            var scrolled = WornRow(slot);
            if (scrolled != null) page.scrollView.ScrollToRow(scrolled, DrawerReserve());
            else page.scrollView.SetScrollPosition(0f); // none worn: top
        }

        /// <summary>
        /// Room ScrollToRow should keep free below the piece, so the drawer lands on the page.
        /// Zero while it is hidden.
        /// </summary>
        private float DrawerReserve()
        {
            // Worked example: with spacing 2 and a drawer 60 tall, ScrollToRow keeps 2 + 2 + 60 =
            // 64 units free below the row.
            return drawerElem != null && drawerElem.visibility
                ? 2f + page.scrollView.spacing + drawerElem.rectTransform.rect.height
                : 0f;
        }

        /// <summary>
        /// The row of the piece worn in this slot. Null when that slot has no piece.
        ///
        /// Every row of the tab exists, so this is a lookup by piece id.
        /// </summary>
        private KitScrollRow WornRow(AvatarSlot slot)
        {
            var id = Piece(look, slot);
            if (id == null) return null;
            foreach (var row in rows[(int)slot]) if (row.id == id) return row.elem;
            return null;
        }

        /// <summary>
        /// Logs, once per language, when the tab row has no room for its chips on one line.
        /// </summary>
        private static readonly LogThrottle<Language> chipsWrapLog = new LogThrottle<Language>(float.PositiveInfinity);

        private static void WarnIfChipsWrap(ChipRow row)
        {
            // A single row of chips is 24 tall, and 24.5 leaves room for rounding. A height of 48
            // logs as "2 lines".
            if (row.rectTransform.sizeDelta.y <= 24.5f) return;
            // The throttle never expires, so each language logs at most once per run.
            if (!chipsWrapLog.TryTake(Loc.Current, Time.realtimeSinceStartup, out _)) return;

            Plugin.Logger.LogWarning(
                $"My head: the slot chips wrap onto {row.rectTransform.sizeDelta.y / 24f:0} lines in " +
                $"{Loc.Current}, so they draw over the saved looks and the preview");
        }

        /// <summary>Repaints one slot's rows: every name and every thumbnail.</summary>
        private void Refresh(AvatarSlot slot)
        {
            stale[(int)slot] = false;
            Recaption(slot);
            foreach (var row in rows[(int)slot]) RebuildThumb(slot, row);
        }

        /// <summary>Repaints the colourable pieces only, after the worn slot's hex changes.</summary>
        private void RefreshColorable(AvatarSlot slot)
        {
            foreach (var row in rows[(int)slot])
            {
                if (row.button == null || !AvatarSlotsCore.IsColorable(slot, row.id)) continue;

                var want = Shown(Tapped(slot, row.id));
                // && binds tighter than ||. A thumb already asked for in this look is just marked
                // clean; otherwise a retint is tried.
                if (row.thumb.Asked && want == row.thumb.Look || row.thumb.TryRetint(want, slot))
                {
                    // Marking the row clean here also lowers the slot's dirty count. This keeps
                    // RebuildDirtyThumbs from rebuilding a thumb that is already right.
                    MarkDirty(slot, row, false); // already on screen in the new colour, or repainted in place
                }
                else if (RowActive(row))
                {
                    RebuildThumb(slot, row);
                }
                else
                {
                    // A row that is hidden or inactive is not built now. It waits for
                    // RebuildDirtyThumbs, which only handles rows that are visible in the shown
                    // slot.
                    MarkDirty(slot, row, true);
                }
            }
        }

        private static bool RowActive(PieceRow row)
        {
            return row.elem != null && row.elem.visibility && row.elem.gameObject.activeSelf;
        }

        private void MarkDirty(AvatarSlot slot, PieceRow row, bool dirty)
        {
            // The same-state check keeps dirtyThumbs an exact count of dirty rows per slot.
            // Marking a row twice would count it twice and stop the early return in
            // RebuildDirtyThumbs from ever firing.
            if (row.thumbDirty == dirty) return;
            row.thumbDirty = dirty;
            dirtyThumbs[(int)slot] += dirty ? 1 : -1;
        }

        /// <summary>At most a few rows a frame, so a long drag cannot synchronously decode dozens.</summary>
        private void RebuildDirtyThumbs()
        {
            if (dirtyThumbs[(int)shown] <= 0) return;
            var budget = LazyThumbsPerFrame;
            foreach (var row in rows[(int)shown])
            {
                if (row.thumbDirty && RowActive(row))
                {
                    RebuildThumb(shown, row);
                    // The budget counts only rebuilds, not rows skipped. So each tick rebuilds at
                    // most LazyThumbsPerFrame thumbs, however many rows are scanned.
                    if (--budget == 0) return;
                }
            }
        }

        private void RebuildThumb(AvatarSlot slot, PieceRow row)
        {
            // Marked clean before the null check, so a row without a button never holds the dirty
            // count above zero.
            MarkDirty(slot, row, false);
            if (row.button == null) return;
            row.thumb.Build(row.button.rectTransform, Shown(Tapped(slot, row.id)), 0.24f,
                HeadPickerPage.PreviewCentre);
        }

        // --- colour drawer -------------------------------------------------------

        /// <summary>
        /// Built after every row, so the drawer lands after the last one in the scroll view and,
        /// being a row, slides with the page.
        /// </summary>
        /// <remarks>
        /// The drawer and its swatches are built once, hidden until a colourable piece is worn.
        /// </remarks>
        private void AddColorDrawer()
        {
            var maskHeight = page.maskRectTransform.rect.height;
            // The geometry is chosen once from the mask height at build time. Resizing later keeps
            // the drawer in the same layout.
            drawerCompact = ColorDrawerLayout.Compact(maskHeight);
            if (!drawerLogged)
            {
                drawerLogged = true;
                Plugin.Logger.LogInfo($"My head: the scroll mask is {maskHeight:0.#} units tall, " +
                                      "so the color drawer uses its " + (drawerCompact ? "compact" : "regular") + " geometry");
            }

            RectTransform drawer = null;

            page.AddElementToScrollView(sv =>
            {
                var made = HeadPreview.NewRect("SP My Head Color Drawer", sv);
                made.anchorMin = made.anchorMax = made.pivot = Vector2.zero;
                made.sizeDelta = new Vector2(250f, ColorDrawerLayout.For(drawerCompact).Height);

                BuildColorDrawer(made);
                drawer = made;
                return made;
            }, 0f, 2f);

            drawerElem = drawer != null ? drawer.GetComponent<KitScrollRow>() : null;
            // Built hidden, so the first RefreshDrawer decides both where the drawer goes and
            // whether it shows.
            if (drawerElem != null) drawerElem.visibility = false; // shown the moment a colourable piece is worn
        }

        // Everything here is rounded, drawn with the mod's own RoundedBoxGraphic.
        private static readonly Color DrawerBacking = Rgb(0x1B1F25);
        private static readonly Color DrawerEdge = Rgb(0x565E6A);
        private static readonly Color DrawerEdgeHover = Rgb(0xCDD2D8);
        private static readonly Color DrawerRing = Rgb(0xE6EAEE);
        private static readonly Color DotDark = Rgb(0x15181C);
        private static readonly Color DotLight = Rgb(0xF5F5F5);
        private static readonly Color DrawerHalo = new Color(1f, 1f, 1f, 0.18f);
        private static readonly Color ChipHover = Rgb(0x373D47);
        private static readonly Vector2 ChipDotOffset = new Vector2(1.5f, 6f);
        private static readonly Vector2 BigCentre = new Vector2(205f, 56f);
        private static readonly Vector2 SlotCentre = new Vector2(13f, 10f);
        private static readonly Color SlotIdle = new Color(0.16f, 0.18f, 0.21f);
        private static readonly Color SlotRemove = new Color(0.55f, 0.18f, 0.17f);

        /// <summary>
        /// The drawer, piece by piece.
        ///
        /// A notch and one backing, then the "Color" label and the sample swatch, then one chip
        /// per swatch colour and the Original pill. Each chip has a fill, a thin border, a ring
        /// shown while it is worn, a hover halo and a dot.
        /// </summary>
        private void BuildColorDrawer(RectTransform drawer)
        {
            var compact = drawerCompact;
            var geo = ColorDrawerLayout.For(compact);

            // The notch, and behind it one rounded backing for the whole drawer
            var notch = NewBox(drawer, "Notch", DrawerBacking, 0f);
            notch.rectTransform.anchorMin = notch.rectTransform.anchorMax = Vector2.zero;
            notch.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            notch.rectTransform.sizeDelta = new Vector2(NotchSize, NotchSize);
            notch.rectTransform.anchoredPosition = new Vector2(NotchX, geo.Height);
            notch.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);

            Place(NewBox(drawer, "Backing", DrawerBacking, DrawerRadius).rectTransform,
                ColorDrawerLayout.Drawer(compact), geo.Height);

            var labelText = NewHeaderLabel(drawer, DrawerLabelFont);
            var labelWords = "<color=#6f7d88>" + Loc.T("Color") + "</color>";
            labelText.labelTMP.text = labelWords;
            // Worked example: words 31.2 wide give ceil(31.2) + 1 = 33, capped at
            // DrawerLabelMaxWidth, 70.
            drawerLabelWidth = Mathf.Min(
                Mathf.Ceil(labelText.labelTMP.GetPreferredValues(labelWords).x) + 1f,
                DrawerLabelMaxWidth);
            PlaceLabel(labelText, ColorDrawerLayout.Label(drawerLabelWidth, compact), geo.Height);

            // The swatch and the colour name share one row.
            var sample = ColorDrawerLayout.Sample(drawerLabelWidth, compact);
            var sampleRoot = HeadPreview.NewRect("Sample", drawer);
            Place(sampleRoot, sample, geo.Height);
            AddBox(sampleRoot, "Edge", SampleEdge, SampleRadius + SampleEdge, DrawerEdge);
            drawerSampleFill = AddBox(sampleRoot, "Fill", 0f, SampleRadius, Color.white);
            drawerSample = sampleRoot.gameObject;
            sampleRoot.gameObject.SetActive(false);

            // At most 16 swatches get a chip, and ColorDrawerLayout.Cell lays them out by index.
            for (var i = 0; i < AvatarSlotsCore.Swatches.Count && i < 16; i++)
            {
                var hex = AvatarSlotsCore.Swatches[i];
                var cell = ColorDrawerLayout.Cell(i, compact);

                // Each chip is a button owning its square, with a worn ring and a hover halo.
                var choice = NewChoiceButton(hex, drawer, new Vector2(cell.Width, cell.Height));
                Place(choice.rectTransform, cell, geo.Height);
                // An unparsed hex leaves the fill at default(Color), so a bad swatch draws as a
                // clear chip and is not skipped.
                NameColors.TryParseHex(hex, out var color);

                var chip = new DrawerChoice { hex = hex, button = choice };
                var chipWorn = HeadPreview.NewRect("Worn", choice.rectTransform);
                Stretch(chipWorn, 0f);
                AddBox(chipWorn, "Ring", geo.RingOutset - geo.FillInset, geo.RingRadius, DrawerRing);
                AddBox(chipWorn, "Gap", geo.GapOutset - geo.FillInset, geo.GapRadius, DrawerBacking);
                chip.worn = chipWorn.gameObject;

                chip.halo = AddBox(choice.rectTransform, "Halo", 0f, geo.HaloRadius,
                    DrawerHalo).gameObject;

                // The fill and its thin border.
                chip.edge = AddBox(choice.rectTransform, "Edge", 0.75f - geo.FillInset, 5.5f, DrawerEdge);
                AddBox(choice.rectTransform, "Fill", -geo.FillInset, geo.FillRadius, color);

                var ink = ColorDrawerLayout.DarkInk(hex);
                chip.dot = AddBox(choice.rectTransform, "Dot",
                    -(geo.CellSize - geo.DotSize) / 2f, geo.DotSize / 2f,
                    ink ? DotDark : DotLight).gameObject;
                // The label is moved to the end so it draws above the boxes added after the button
                // was made.
                choice.labelTMP.rectTransform.SetAsLastSibling();

                // The worn ring, the halo and the dot start hidden; ApplyChoice shows them by hex
                // and hover.
                chipWorn.gameObject.SetActive(false);
                chip.halo.SetActive(false);
                chip.dot.SetActive(false);
                drawerChoices.Add(chip);
            }

            // Original: a pill hugging its words rather than a circle.
            var revert = NewChoiceButton(null, drawer,
                new Vector2(40f, geo.ChipBottom - PillInsetX));

            var originalTMP = revert.labelTMP;
            originalTMP.richText = true;
            originalTMP.enableAutoSizing = false;
            originalTMP.fontSize = DrawerLabelFont;
            originalTMP.margin = Vector4.zero;
            originalTMP.alignment = TextAlignmentOptions.Center;
            originalTMP.enableWordWrapping = false;
            originalTMP.overflowMode = TextOverflowModes.Overflow;
            originalTMP.raycastTarget = false;

            // Pinned as well as anchored, so the label cannot size the button back to the words.
            var originalRect = originalTMP.rectTransform;
            originalRect.anchorMin = originalRect.anchorMax = Vector2.zero;
            originalRect.pivot = Vector2.zero;
            originalRect.localPosition = Vector3.zero;
            originalTMP.text = OriginalCaption(false);
            // The mesh is forced so GetLabelSize measures the caption just set, not the button's
            // empty text.
            originalTMP.ForceMeshUpdate();

            // The pill width follows the measured caption, so a longer translation of "Original"
            // widens the pill.
            var original = ColorDrawerLayout.OriginalChip(Mathf.Ceil(revert.GetLabelSize().x), compact);
            drawerChipWidth = original.Width;
            var originalSize = new Vector2(original.Width, original.Height);
            MenuUiHelpers.PinButtonSize(revert, originalSize);
            originalRect.sizeDelta = originalSize;
            Place(revert.rectTransform, original, geo.Height);

            // A null hex makes this chip the one that reverts to the piece's own colours.
            // PickColor stores null for it.
            var reset = new DrawerChoice { hex = null, button = revert };
            var worn = HeadPreview.NewRect("Worn", revert.rectTransform);
            Stretch(worn, 0f);
            AddBox(worn, "Ring", PillInsetX, PillRingRadius, DrawerRing);
            AddBox(worn, "Gap", 0f, 7.5f, DrawerBacking);
            reset.worn = worn.gameObject;
            reset.halo = AddBox(revert.rectTransform, "Halo", 0f, geo.HaloRadius,
                DrawerHalo).gameObject;

            reset.pill = AddBox(revert.rectTransform, "Pill",
                -PillInsetX, -PillInsetY, PillRadius, SlotIdle);

            // Sibling order is build order, so the label goes last to sit above the ring.
            originalRect.SetAsLastSibling();

            worn.gameObject.SetActive(false);
            reset.halo.SetActive(false);
            drawerChoices.Add(reset);

            drawerName = NewHeaderLabel(drawer, DrawerNameFont);
        }

        private KitButton NewChoiceButton(string hex, RectTransform parent, Vector2 size)
        {
            var choice = MenuKit.CreateREPOButton("", () => PickColor(shown, hex), parent, default(Vector2));
            MenuUiHelpers.PinButtonSize(choice, size);

            if (choice.menuButton != null)
            {
                choice.menuButton.resizeButton = false;
                try
                {
                    ExactHoverArea(choice.menuButton);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning(
                        "My head: the color drawer keeps the game's hover padding (" + ex.GetType().Name + ")");
                }
            }

            // The image under the button is what the game hit-tests.
            var background = choice.GetComponent<Image>();
            if (background != null) background.raycastTarget = true;
            return choice;
        }

        /// <summary>
        /// Makes the game hit-test the button's own pixels instead of its padded box.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ExactHoverArea(MenuButton button)
        {
            button.customHoverArea = true;
        }

        /// <summary>
        /// The game's own hover flag, which moves with the pointer and with a gamepad alike.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsHovering(MenuButton button)
        {
            return button.hovering;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Vector2 PointerPos()
        {
            return SemiFunc.UIMousePosToUIPos();
        }

        /// <summary>True while the menu is navigated with a mouse, not a gamepad or keys.</summary>
        /// <remarks>
        /// Looked up by reflection once: the game's input mode, and the menu's own keyboard
        /// navigation flag.
        /// </remarks>
        private static readonly MethodInfo inputModeMethod = typeof(SemiFunc).GetMethod(
            "InputMode", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);

        // The menu manager's keyboard flag: with a pointer present the input mode can still read
        // MouseAndKeyboard while keys drive the menu.
        private static readonly FieldInfo keyboardNavField = typeof(MenuManager).GetField(
            "isKeyboardNavigating", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private static bool MouseDrivesMenu()
        {
            try
            {
                // A missing method leaves the input mode unchecked and only the keyboard flag is
                // looked at. A mode other than MouseAndKeyboard means the menu is not under the
                // mouse.
                if (inputModeMethod != null && inputModeMethod.Invoke(null, null)?.ToString() != "MouseAndKeyboard")
                {
                    return false;
                }

                var manager = MenuManager.instance;
                if (keyboardNavField != null && manager != null &&
                    keyboardNavField.GetValue(manager) is bool navKeyboard && navKeyboard)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Unknown: treat it as a mouse.
            }

            return true;
        }

        private void HoldHover()
        {
            hovered = -1;
            hoverLostAt = -1f;
            hoverHeld = false;
            // Under a gamepad or keys no hold is recorded. The game's hover is then read straight
            // away, since there is no resting pointer to compare against.
            if (!MouseDrivesMenu()) return; // the pointer only moves under a mouse
            try
            {
                hoverHeldAt = PointerPos();
                hoverHeldTime = Time.unscaledTime;
                hoverModeCheckedAt = hoverHeldTime;
                hoverHeld = true;
            }
            catch (Exception)
            {
                // No pointer to compare against: stay with the game's hover.
                hoverHeld = false;
            }
        }

        private bool HoverStillHeld()
        {
            if (!hoverHeld) return false;
            try
            {
                var now = Time.unscaledTime;
                var modeStillValid = true;
                // The input mode is only checked every HoldModeRecheck seconds, because it is read
                // by reflection and this runs every frame.
                if (now - hoverModeCheckedAt >= HoldModeRecheck)
                {
                    hoverModeCheckedAt = now;
                    modeStillValid = MouseDrivesMenu();
                }

                // The comparison uses squared distance. With HoldSlop 2, the pointer may drift up
                // to 2 UI units, a squared distance of 4, and still count as resting.
                if (modeStillValid && (PointerPos() - hoverHeldAt).sqrMagnitude <= HoldSlop * HoldSlop) return true;
            }
            catch (Exception) { }

            // Any move, a change of input mode or a failed read ends the hold for good. It is only
            // set again by the next HoldHover.
            hoverHeld = false;
            return false;
        }

        /// <summary>Sets a label's font and the common alignment and ellipsis.</summary>
        private static KitLabel NewHeaderLabel(RectTransform parent, float fontSize)
        {
            var label = MenuKit.CreateREPOLabel("", parent, default(Vector2));
            var text = label.labelTMP;
            text.richText = true;
            text.fontSize = fontSize;
            text.raycastTarget = false;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            ModStyle.ConfigureSingleLineEllipsis(text);
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = Vector2.zero;
            return label;
        }

        /// <summary>Sizes a label and sets its position off the drawer's own height.</summary>
        private static void PlaceLabel(KitLabel label, DrawerBox box, float drawerHeight)
        {
            var root = label.rectTransform;
            var text = label.labelTMP.rectTransform;
            var boxSize = new Vector2(box.Width, box.Height);
            text.sizeDelta = boxSize;
            root.sizeDelta = boxSize;
            // Drawer boxes are measured from the top; the drawer height minus the box bottom turns
            // that into a bottom-left position.
            label.rectTransform.localPosition = new Vector3(box.X, drawerHeight - box.Bottom, 0f);
        }

        private static void Place(RectTransform rect, DrawerBox box, float drawerHeight)
        {
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(box.Width, box.Height);
            rect.localPosition = new Vector3(box.X, drawerHeight - box.Bottom, 0f);
        }

        /// <summary>
        /// Negative offsets here grow the rect beyond its parent by outset on each side.
        /// </summary>
        private static void Stretch(RectTransform rect, float outset)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(-outset, -outset);
            rect.offsetMax = new Vector2(outset, outset);
        }

        /// <summary>An empty rounded box, sized with <see cref="Stretch"/> or by offsets.</summary>
        private static RoundedBoxGraphic NewBox(RectTransform parent, string name, Color color, float radius)
        {
            var made = new GameObject(name, typeof(RectTransform), typeof(RoundedBoxGraphic));
            var rect = (RectTransform)made.transform;
            rect.SetParent(parent, false);

            var box = made.GetComponent<RoundedBoxGraphic>();
            box.raycastTarget = false;
            box.Radius = radius;
            box.color = color;
            return box;
        }

        /// <summary>A rounded box stretched over its parent, outset by <paramref name="outset"/> on every side.</summary>
        private static RoundedBoxGraphic AddBox(RectTransform parent, string name, float outset, float radius,
            Color color)
        {
            return AddBox(parent, name, outset, outset, radius, color);
        }

        private static RoundedBoxGraphic AddBox(RectTransform parent, string name, float outsetX, float outsetY,
            float radius, Color color)
        {
            var box = NewBox(parent, name, color, radius);
            var rect = box.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(-outsetX, -outsetY);
            rect.offsetMax = new Vector2(outsetX, outsetY);
            return box;
        }

        /// <summary>0xRRGGBB as a colour.</summary>
        private static Color Rgb(int rgb)
        {
            // Worked example: 0x102030 gives 16/255, 32/255 and 48/255, with alpha 1.
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        /// <summary>
        /// Three rounded bars on a row, one per colour, marking a piece that takes a colour.
        /// </summary>
        private static GameObject AddColorMark(RectTransform button)
        {
            var mark = HeadPreview.NewRect("SP Color Mark", button);
            mark.anchorMin = mark.anchorMax = mark.pivot = Vector2.zero;
            mark.sizeDelta = new Vector2(250f, 24f);
            mark.anchoredPosition = Vector2.zero;

            // Bars stop at the shorter of the two tables, so a layout with fewer positions draws
            // fewer bars.
            for (var i = 0; i < ColorDrawerLayout.MarkXs.Length && i < MarkColors.Length; i++)
            {
                var bar = NewBox(mark, "Bar", MarkColors[i], 1.1f).rectTransform;
                bar.anchorMin = bar.anchorMax = bar.pivot = Vector2.zero;
                bar.sizeDelta = new Vector2(2.6f, 8f);
                bar.anchoredPosition = new Vector2(ColorDrawerLayout.MarkXs[i], 8f);
            }

            return mark.gameObject;
        }

        // --- tab chips: one colour dot per slot -----------------------------------

        /// <summary>One colour dot on every tab chip, showing the slot's colour.</summary>
        /// <remarks>
        /// The dot takes no clicks, so the chip stays one full button. All are built up front
        /// and hidden until their slot carries a colour.
        /// </remarks>
        private void BuildChipDots(ChipRow row)
        {
            for (var i = 0; i < Slots.Length; i++)
            {
                var dot = NewBox(row.ChipRect(i), "SP Chip Color", Color.white, 2.5f);
                var rect = dot.rectTransform;

                // Anchored to the chip's right edge, so the dot follows each chip's own width
                // after relayout.
                rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(ChipDotSize, ChipDotSize);
                rect.anchoredPosition = ChipDotOffset;

                dot.gameObject.SetActive(false);
                chipDots[i] = dot;
            }
        }

        private void RefreshChipDots()
        {
            for (var i = 0; i < Slots.Length; i++)
            {
                var dot = chipDots[i];
                if (dot == null) continue;

                // A whole head shows no slot dots. Each dot hides when its slot has no colour or
                // the hex fails to parse.
                var hex = look.IsWhole ? null : look.ColorOf(Slots[i]);
                var show = hex != null && NameColors.TryParseHex(hex, out var color) && SetColor(dot, color);

                if (dot.gameObject.activeSelf != show) dot.gameObject.SetActive(show);
            }
        }

        /// <summary>Repaints in place.</summary>
        private static bool SetColor(RoundedBoxGraphic box, Color color)
        {
            // Writing only on change avoids dirtying the graphic each refresh. It always returns
            // true, so it can be chained in a condition.
            if (box.color != color) box.color = color;
            return true;
        }

        // --- colour drawer: hover and readout ------------------------------------

        private static string ColorName(string hex)
        {
            switch (hex)
            {
                case "f2f2f2": return Loc.T("White");
                case "a8adb8": return Loc.T("Silver");
                case "3a3a42": return Loc.T("Charcoal");
                case "8a5a3a": return Loc.T("Brown");
                case "f0d08a": return Loc.T("Blonde");
                case "ff8ac0": return Loc.T("Pink");
                case "e040c8": return Loc.T("Magenta");
                case "8a4ae8": return Loc.T("Purple");
                case "e8303a": return Loc.T("Red");
                case "ff8a2a": return Loc.T("Orange");
                case "ffd93a": return Loc.T("Yellow");
                case "9ee04a": return Loc.T("Lime");
                case "2fae5a": return Loc.T("Green");
                case "2ac2b0": return Loc.T("Teal");
                case "5ab8ff": return Loc.T("Sky");
                case "3a62e8": return Loc.T("Blue");
                default: return "#" + hex; // keeps every swatch readable if the palette grows
            }
        }

        private static string OriginalCaption(bool lit)
        {
            return "<color=" + (lit ? "#e6eaee" : "#8a94a0") +
                   ">" + Loc.T("Original") + "</color>";
        }

        /// <summary>Shows the drawer under the worn colourable piece, or hides it.</summary>
        private void RefreshDrawer()
        {
            var elem = drawerElem;
            if (elem == null) return;

            var piece = Piece(look, shown);
            var wants = !look.IsWhole && piece != null && AvatarSlotsCore.IsColorable(shown, piece);

            // The drawer belongs under the row whose colour it edits. PlaceAfter moves only the
            // drawer; the scroll view is told once the move is done.
            var row = wants ? WornRow(shown) ?? RowOf(shown, null) : null;
            if (row == null) wants = false;
            var moved = wants && PlaceAfter(elem, row);
            // Changing visibility makes the scroll view lay itself out again. UpdateElements is
            // called by hand only when the drawer moved without a visibility change.
            if (elem.visibility != wants) elem.visibility = wants;
            else if (moved) page.scrollView.UpdateElements();
            if (!wants)
            {
                // A hidden drawer can keep no hover. Clearing it here stops BigTarget from
                // previewing a colour for a drawer that is off screen.
                hovered = -1;
                hoverLostAt = -1f;
                return;
            }

            var worn = look.ColorOf(shown);
            for (var i = 0; i < drawerChoices.Count; i++) ApplyChoice(i, worn);
            RefreshReadout();
        }

        /// <summary>
        /// Moves the drawer to sit right after its row. Returns whether it moved.
        /// </summary>
        private static bool PlaceAfter(KitScrollRow drawer, KitScrollRow anchor)
        {
            // Worked example: the anchor is at index 3 and the drawer at 1. Removing the drawer
            // shifts the anchor to 2, so the drawer goes to 3 and sits right below it. If the
            // drawer is already at index 4, it stays put.
            var dt = drawer.transform;
            var ai = anchor.transform.GetSiblingIndex();
            var di = dt.GetSiblingIndex();
            // This only adjusts for the case where the drawer sits above the anchor. When it sits
            // below, removing it leaves the anchor's index unchanged.
            if (di < ai) ai--; // we are taken out first; the hole then sits below the anchor
            if (di == ai + 1) return false;

            dt.SetSiblingIndex(ai + 1);
            return true;
        }

        private void ApplyChoice(int index, string worn)
        {
            var chip = drawerChoices[index];
            // Original's null hex matches a null worn colour, so Original shows as worn whenever
            // the slot has no colour.
            var isWorn = chip.hex == worn;
            var over = index == hovered;

            if (chip.worn != null && chip.worn.activeSelf != isWorn) chip.worn.SetActive(isWorn);
            if (chip.dot != null && chip.dot.activeSelf != isWorn) chip.dot.SetActive(isWorn);
            if (chip.halo != null && chip.halo.activeSelf != over) chip.halo.SetActive(over);

            if (chip.edge != null)
            {
                var geo = ColorDrawerLayout.For(drawerCompact);
                // On hover the border grows from 0.75 to 1.2 outside the fill, and shrinks back
                // when the hover leaves.
                var edge = (over ? 1.2f : 0.75f) - geo.FillInset;
                chip.edge.rectTransform.offsetMin = new Vector2(-edge, -edge);
                chip.edge.rectTransform.offsetMax = new Vector2(edge, edge);
                chip.edge.color = over ? DrawerEdgeHover : DrawerEdge;
            }
            if (chip.pill != null) chip.pill.color = over ? ChipHover : SlotIdle;

            // The Original lights its words while worn or hovered.
            if (chip.hex == null && chip.button != null)
            {
                var caption = OriginalCaption(isWorn || over);
                if (chip.button.labelTMP.text != caption) chip.button.labelTMP.text = caption;
            }
        }

        /// <summary>The hovered colour, the worn one, or "Original", in one place.</summary>
        private void RefreshReadout()
        {
            if (drawerName == null) return;

            var pointing = hovered >= 0 && hovered < drawerChoices.Count;
            // The hovered chip wins over the worn colour, so the readout names a colour before it
            // is picked.
            var hex = pointing ? drawerChoices[hovered].hex : look.ColorOf(shown);
            var haveSwatch = hex != null && NameColors.TryParseHex(hex, out var color)
                             && drawerSampleFill != null && SetColor(drawerSampleFill, color);

            if (drawerSample != null && drawerSample.activeSelf != haveSwatch)
            {
                drawerSample.SetActive(haveSwatch);
            }

            // A hex outside the known palette is shown as a hash and the raw hex, never as a blank
            // name.
            var name = hex == null ? Loc.T("Original") : ColorName(hex);
            var word = "<color=" + (pointing ? HoverNameHex : "#e6eaee") + ">" + name + "</color>";
            if (drawerName.labelTMP.text != word) drawerName.labelTMP.text = word;

            // One row: the swatch sits before the name, so a colour that is not set leaves the
            // name where the swatch was.
            PlaceLabel(drawerName, ColorDrawerLayout.Name(drawerLabelWidth, haveSwatch, drawerChipWidth, drawerCompact),
                ColorDrawerLayout.For(drawerCompact).Height);
        }

        /// <summary>Moves the drawer's hover to another chip, or to none.</summary>
        private void SetHovered(int index)
        {
            // A repeated index does nothing. RefreshHover calls this every frame while a chip
            // stays hovered.
            if (index == hovered) return;

            var was = hovered;
            hovered = index;

            var worn = look.ColorOf(shown);
            // Only the chip losing hover and the chip gaining it are repainted, not the whole
            // drawer.
            if (was >= 0 && was < drawerChoices.Count) ApplyChoice(was, worn);
            if (index >= 0 && index < drawerChoices.Count) ApplyChoice(index, worn);
            RefreshReadout();

            // The big head previews the hovered colour.
            ShowBig(true);
        }

        // --- lifecycle -----------------------------------------------------------

        private void RefreshTick()
        {
            // Called every frame through StatusWatcher, so each step returns early when it has
            // nothing to do.
            RefreshStatus();
            RebuildDirtyThumbs();

            // A hover preview that was refused while a build was in flight is retried here.
            if (bigPreviewDue) ShowBig(true);

            // Hover and prewarming only matter while the drawer shows.
            if (drawerElem == null || !drawerElem.visibility) return;
            RefreshHover();
            PrewarmLayers();
        }

        private void RefreshHover()
        {
            if (hoverBroken) return;

            // While the pointer rests where a pick left it, the game's hover is not read.
            var held = HoverStillHeld();

            var found = -1;
            try
            {
                // The held check sits in the loop condition. While the pointer rests where a pick
                // left it, no chip is read as hovered, and the current hover then runs out through
                // the grace period below.
                for (var i = 0; !held && found < 0 && i < drawerChoices.Count; i++)
                {
                    var mb = drawerChoices[i].button != null ? drawerChoices[i].button.menuButton : null;
                    if (mb == null) continue;
                    if (IsHovering(mb)) found = i;
                }
            }
            catch (Exception ex)
            {
                // If the flag cannot be read the drawer simply shows no hover.
                hoverBroken = true;
                Plugin.Logger.LogWarning("My head: the color drawer cannot read the game's hover state (" +
                                         ex.GetType().Name + "); it shows no hover");
                SetHovered(-1);
                return;
            }

            if (found >= 0)
            {
                hoverLostAt = -1f;
                SetHovered(found);
                return;
            }

            // Held briefly, so moving between two chips does not read as the pointer leaving.
            if (hovered < 0) return;
            // The first tick without a hover only starts the clock. The hover is dropped after
            // HoverGrace seconds of unscaled time, so a pause in game time does not hold it.
            if (hoverLostAt < 0f)
            {
                hoverLostAt = Time.unscaledTime;
                return;
            }

            if (Time.unscaledTime - hoverLostAt < HoverGrace) return;

            hoverLostAt = -1f;
            SetHovered(-1);
        }

        /// <summary>
        /// Warms the worn piece's colourable layers, ahead of the hover that wants them.
        /// </summary>
        /// <remarks>
        /// Only a finished pair counts: one that is still decoding is asked for again on a
        /// later tick.
        /// </remarks>
        private void PrewarmLayers()
        {
            var id = Piece(look, shown);
            if (id == null) return;
            // The check is per slot and piece, so switching tabs or picks warms the new piece once
            // and then stops asking.
            if (prewarmedSlot == shown && prewarmed == id) return;

            // The bottom slot warms the mouth art and every other slot the eyes. This mirrors
            // HeadArt's split of parts.
            var part = shown == AvatarSlot.Bottom ? HeadArt.Part.JawOverlay : HeadArt.Part.Eyes;
            var tinted = HeadArt.TryPreviewLayer(id, part, HeadArt.Layer.Tint, out _);
            var trimmed = HeadArt.TryPreviewLayer(id, part, HeadArt.Layer.Trim, out _);

            // The cache key is stored only when both layers are ready. A pair still decoding is
            // asked for again on the next tick.
            if (!(tinted && trimmed)) return;
            prewarmedSlot = shown;
            prewarmed = id;
        }

        private float ContentTop(KitScrollRow row)
        {
            // This gives distance from the mask top to the row's top, so a shift by the difference
            // keeps a row still on screen.
            return page.maskRectTransform.rect.height
                   - (row.rectTransform.localPosition.y + row.rectTransform.rect.yMax);
        }

        private void Recaption(AvatarSlot slot)
        {
            var id = Piece(look, slot);
            foreach (var row in rows[(int)slot])
            {
                if (row.button == null) continue;
                var caption = Caption(row.id, row.id == id);
                row.button.labelTMP.text = caption;

                // The widest names keep no colour mark, so it never sits on the words.
                if (row.mark != null)
                {
                    // A mark is shown only when the caption measures 190 wide or less. With a 250
                    // wide row, this leaves room for the mark.
                    var show = row.button.labelTMP.GetPreferredValues(caption).x <= 190f;
                    if (row.mark.activeSelf != show) row.mark.SetActive(show);
                }
            }
        }

        /// <summary>
        /// Rewrites the status line, the chip dots, the clear row and the "Now wearing" line.
        /// </summary>
        private void RefreshHeader()
        {
            RefreshStatus();
            RefreshChipDots();

            // "Now wearing" shows only when the player's own look draws nothing, to name the
            // head the game gives them instead.
            var stock = Shown(look).IsStock;
            // With a signature head, the player has a head that always shows, so "Now wearing" is
            // not needed.
            var worn = stock && !hasSignature;
            // The clear row follows the held look, not the drawn one, since a look hidden by the
            // rule can still be cleared.
            if (clearElem != null) clearElem.visibility = !look.IsStock;
            if (nowElem != null) nowElem.visibility = worn;
            if (nowLabel == null || !worn) return;

            var calling = PhotonNetwork.LocalPlayer;
            var resolved = HeadStyles.ResolveLook(
                ModerationActions.LocalSteamId,
                RoleResolver.ResolveByPlayer(calling),
                calling?.ActorNumber ?? -1,
                HeadLook.Stock);

            // Only a whole resolved head names itself by its face; any other result is described
            // as the default head.
            var name = resolved.IsWhole && resolved.Face != null ? resolved.Face : "default";
            var line = "<size=75%><color=#6f7d88>" + Loc.T("Now wearing") +
                "</color>  <color=#e6eaee>" + HeadPickerPage.DisplayName(name) +
                "</color></size>";
            nowLabel.labelTMP.text = line;
            MenuUiHelpers.SizeWrappedLabel(nowLabel, line, 250f);
        }

        /// <summary>
        /// Null when a line is pointless: signature, outside a room, or nothing to say.
        /// </summary>
        private string StatusLine()
        {
            // A signature or no room means no line. A null line hides the status row in
            // RefreshStatus.
            if (hasSignature || !PhotonNetwork.InRoom) return null;

            var host = SemiFunc.IsMasterClient();
            if (host && !ModConfig.PlayersBuildHeads.Value)
            {
                return Loc.T("You turned built heads off in Settings. Yours is hidden too.");
            }

            if (!host && !HostCapabilities.Avatar)
            {
                return Loc.T("This host does not show built heads");
            }

            if (host || HeadStyles.Advertised)
            {
                if (HeadStyles.GetOverride(ModerationActions.LocalSteamId) != null)
                    return Loc.T("The host chose your head here");
            }

            return null;
        }

        /// <summary>Only when the text changes.</summary>
        private void RefreshStatus()
        {
            var line = StatusLine();
            // statusWritten makes the first call always write, even when the line is null, so the
            // empty label starts hidden.
            if (statusWritten && line == statusShown) return;

            statusWritten = true;
            statusShown = line;
            if (statusElem != null) statusElem.visibility = line != null;
            if (statusLabel != null && line != null)
            {
                var markup = "<size=75%><color=#6f7d88>" + line + "</color></size>";
                statusLabel.labelTMP.text = markup;
                MenuUiHelpers.SizeWrappedLabel(statusLabel, markup, 250f);
            }
        }

        private void RebuildBig()
        {
            ShowBig(false);
        }

        /// <summary>
        /// The look to draw in the head at the top.
        ///
        /// Hovering previews a different colour on the wearer's own head; a new piece is
        /// never taken on a hover, only on click.
        /// </summary>
        private HeadLook BigTarget()
        {
            var target = look;
            if (hovered >= 0 && hovered < drawerChoices.Count && drawerElem != null && drawerElem.visibility)
            {
                var hex = drawerChoices[hovered].hex;
                // The null hex of the Original chip also previews. WithColor receives null, and
                // that is what a click on Original stores too.
                if (hex != look.ColorOf(shown)) target = look.WithColor(shown, hex);
            }

            return Shown(target);
        }

        /// <summary>
        /// Draws the big head for the current target.
        ///
        /// A hover never builds twice in one frame, nor over a pending build that a retint
        /// could finish: it marks the preview due instead, and the next tick tries again, so
        /// the last colour hovered or picked always reaches the head.
        /// </summary>
        private void ShowBig(bool fromHover)
        {
            // The strip may not exist yet while the page is being built.
            if (strip == null) return;

            var target = BigTarget();
            // The flag is cleared before any early return. A preview that is already showing, or
            // that a retint has finished, leaves nothing due.
            bigPreviewDue = false;

            // Asked is checked because the default Look before the first Build could equal the
            // target. Without it, the first head would never be drawn.
            if (big.Asked && target == big.Look) return;
            if (big.TryRetint(target, shown)) return;

            // Only hover builds are throttled; clicks always build. Of two hovers in one frame,
            // the second waits for the next tick. A hover that differs from the waiting build only
            // by colour also waits, so it can be finished by a retint once that build fills.
            if (fromHover &&
                (bigBuildFrame == Time.frameCount
                 || big.Pending && AvatarSlotsCore.IsRetintOnly(big.Look, target, shown)))
            {
                bigPreviewDue = true;
                return;
            }

            bigBuildFrame = Time.frameCount;
            big.Build(strip, target, BigScale, BigCentre);
        }
    }
}
