using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Patches;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    internal static class MenuUiHelpers
    {
        private static MenuButtonPopUp menuButtonPopup;

        // game's user-name limit, checked before the widget renders anything
        internal const int MaxPlayerNameLength = 32;
        /// <summary>
        /// Applied before StripRichText so the regex and the control-character pass only ever see
        /// at most 256 chars.
        /// </summary>
        private const int MaxRawNameLength = 256;  // bounds a hostile name before any scan

        private static float openBlockedUntil;

        internal static string StripRichText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";

            // Drops everything from '<' to the next '>', so "a<b>c" becomes "ac"; an unclosed '<'
            // stays in the text.
            string noTags = Regex.Replace(text, @"<[^>]*>", string.Empty);
            return new string(noTags.Where(c => !char.IsControl(c)).ToArray());
        }

        internal static string SanitizePlayerName(string name, string fallback = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                return fallback ?? Loc.T("Unknown");

            // Cut before stripping, so a name padded with tags is bounded first; the visible text
            // may then be shorter than 32.
            if (name.Length > MaxRawNameLength)
                name = TruncateSafe(name, MaxRawNameLength);

            var stripped = StripRichText(name).Trim();

            if (string.IsNullOrWhiteSpace(stripped))
                return fallback ?? Loc.T("Unknown");

            // Over 32 chars keeps 32 (31 if a surrogate pair would split) plus "...", so the
            // result is at most 35 chars.
            if (stripped.Length > MaxPlayerNameLength)
                stripped = TruncateSafe(stripped, MaxPlayerNameLength) + "...";

            return stripped;
        }

        /// <summary>
        /// A ban with no usable display name shows its SteamId as text.
        /// </summary>
        internal static string SanitizedBanName(BanRecord r) => SanitizePlayerName(r.DisplayName, r.SteamId.ToString());

        internal static string TruncateSafe(string text, int max)
        {
            if (text.Length <= max)
                return text;
            int cut = max;
            // Never splits a surrogate pair: with max 32 and text[31] a high surrogate, 31 chars
            // come back. A max of 0 gives "".
            if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
                cut--;
            return text.Substring(0, cut);
        }

        // whether the name has at least one code point a glyph would draw
        internal static bool HasVisibleGlyph(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            for (int i = 0; i < name.Length; i++)
            {
                int cp;
                char c = name[i];
                // A valid pair is read as one code point; a lone surrogate is skipped and never
                // counts as visible.
                if (char.IsHighSurrogate(c) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]))
                    cp = char.ConvertToUtf32(c, name[++i]);
                else if (char.IsSurrogate(c))
                    continue;
                else
                    cp = c;

                if (IsVisibleCodePoint(cp))
                    return true;
            }
            return false;
        }

        // the name shown for an actor: one with nothing visible resolves to
        // "Player_<actor>"
        internal static string ShownPlayerName(string nickName, int actor)
        {
            string fallback = Loc.T("Player_{0}", actor);
            // Checked on the tag-free text, so a name made only of tags or blank fillers shows as
            // "Player_<actor>".
            if (!HasVisibleGlyph(StripRichText(nickName)))
                return fallback;
            return SanitizePlayerName(nickName, fallback);
        }

        // blanks that draw nothing although their category says otherwise
        private static bool IsKnownInvisibleCodePoint(int cp) =>
            cp == 0x115F    // Hangul Choseong Filler
            || cp == 0x1160 // Hangul Jungseong Filler
            || cp == 0x180E // Mongolian Vowel Separator
            || cp == 0x2800 // Braille Pattern Blank
            || cp == 0x3164 // Hangul Filler
            || cp == 0xFFA0; // Halfwidth Hangul Filler

        /// <summary>
        /// Marks, format and control chars, separators, private-use and unassigned code points draw
        /// nothing on their own.
        /// </summary>
        private static bool IsVisibleCodePoint(int cp)
        {
            if (IsKnownInvisibleCodePoint(cp))
                return false;
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(cp);
            return category switch
            {
                UnicodeCategory.NonSpacingMark => false,
                UnicodeCategory.SpacingCombiningMark => false,
                UnicodeCategory.EnclosingMark => false,
                UnicodeCategory.Format => false,
                UnicodeCategory.Control => false,
                UnicodeCategory.Surrogate => false,
                UnicodeCategory.PrivateUse => false,
                UnicodeCategory.SpaceSeparator => false,
                UnicodeCategory.LineSeparator => false,
                UnicodeCategory.ParagraphSeparator => false,
                UnicodeCategory.OtherNotAssigned => false,
                _ => true
            };
        }

        internal static KitPopupPage CreatePage(string title, Action onClose, bool wide = false)
        {
            KitPopupPage page = MenuKit.CreateREPOPopupPage(title, true, ModStyle.PageSpacing);
            if (wide)
                page.Widen(ModStyle.WidePageExtra);
            AlignPopupToContentColumn(page);
            WinterDecor.Attach(page);
            // Each created page takes the next index down from -2000 (-2000, -2001, ...), so no
            // two pages get the same one.
            page.menuPage.menuPageIndex = (MenuPageIndex)nextFakePageIndex--;
            page.scrollView.scrollStep = ModStyle.ScrollStepUnits;

            MenuModalGatePatch.RegisterModalPage(page.menuPage);

            page.onEscapePressed = () =>
            {
                // a keybind capturing Esc cancels the capture, not the page
                if (SettingsPanelController.AnyKeyRowListening)
                    return false;
                // Esc closes only the page on top; it returns false when another page is current,
                // and this page stays open.
                bool open = MenuManager.instance != null && MenuManager.instance.currentMenuPage == page.menuPage;
                if (open) onClose();
                return open;
            };

            page.AddElement(transform =>
            {
                KitButton close = MenuKit.CreateREPOButton(Loc.T("Close"), () => ClosePage(page, onClose), transform,
                    new Vector2(page.bandLeft, ModStyle.BandY));
                BandRow row = BandRow.For(page);
                row.Add(close, ModStyle.BandOrderClose);
                row.Relayout();
            });
            return page;
        }

        // the columns follow the mask's content box, and the header's ink is
        // centered over it
        private static void AlignPopupToContentColumn(KitPopupPage page)
        {
            try
            {
                var corners = new Vector3[4];
                page.maskRectTransform.GetWorldCorners(corners);
                float viewLeft = page.transform.InverseTransformPoint(corners[0]).x;
                float viewRight = page.transform.InverseTransformPoint(corners[3]).x;
                // A mask under 50 wide is taken as not laid out yet, and the page keeps its
                // default band.
                if (viewRight - viewLeft < 50f)
                    return;
                page.bandLeft = viewLeft;
                page.bandRight = viewRight;
                // These statics hold the band of the most recently aligned page.
                ModStyle.BandLeft = viewLeft;
                ModStyle.BandRight = viewRight;

                TextMeshProUGUI header = page.headerTMP;
                if (header == null)
                    return;
                header.ForceMeshUpdate();
                Bounds inkBounds = header.textBounds;
                // Empty header text has no ink extent, so the rect's centre is used instead.
                Vector3 inkCenter = inkBounds.extents.x > 0f
                    ? header.transform.TransformPoint(inkBounds.center)
                    : header.rectTransform.TransformPoint(header.rectTransform.rect.center);
                float inkX = page.transform.InverseTransformPoint(inkCenter).x;
                float wantInkX = (viewLeft + viewRight) / 2f;
                Vector3 localPosition = header.rectTransform.localPosition;
                // Moves the header by the gap between ink and column centre: ink at 10, column
                // centre at 0, shift by -10.
                localPosition.x += wantInkX - inkX;
                header.rectTransform.localPosition = localPosition;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Popup column alignment failed (using fallbacks): {e.Message}");
            }
        }

        // reads where the stock mask ends up and sets the scroll padding:
        // topBand above, the mask's lift over its 56px top padding taken out
        // of the bottom padding. Returns the page-local Y of the mask's
        // second corner
        internal static float LayoutScrollMask(KitPopupPage page, float topBand)
        {
            try
            {
                var corners = new Vector3[4];
                page.maskRectTransform.GetWorldCorners(corners);
                float maskTop = page.transform.InverseTransformPoint(corners[1]).y;
                float maskBottom = page.transform.InverseTransformPoint(corners[0]).y;
                // Bottom padding grows by how far the mask sits below 56: padding 30, maskBottom 40
                // gives 30 + 16 = 46; never below 0.
                float dip = page.maskPadding.bottom + (ModStyle.MaskBottomY - maskBottom);
                page.maskPadding = new KitPadding(0f, topBand, 0f, Mathf.Max(0f, dip));
                return maskTop;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Mask layout failed, using fallback: {e.Message}");
                // If the corners can't be read, a fixed 30 bottom padding and a Y of 300 stand in.
                page.maskPadding = new KitPadding(0f, topBand, 0f, 30f);
                return ModStyle.MaskTopFallbackY;
            }
        }

        // a subtitle line under the title's last baseline, across the column.
        // drop is how far the rows below have to move so it clears clearAboveY.
        internal static KitLabel AddTitleSubtitle(KitPopupPage page, Transform parent, float clearAboveY, out float drop)
        {
            drop = 0f;
            TextMeshProUGUI header = page.headerTMP;
            if (header == null)
                return null;

            try
            {
                header.ForceMeshUpdate();
                Bounds inkBounds = header.textBounds;
                TMP_TextInfo textInfo = header.textInfo;
                // With a wrapped title this is the last line's baseline, so the subtitle sits
                // under all of it.
                float baselineLastLine = textInfo != null && textInfo.lineCount > 0
                    ? textInfo.lineInfo[textInfo.lineCount - 1].baseline
                    : inkBounds.min.y;

                // measured ink first, the rect's bottom when there is none
                Vector3 baselineWorld = inkBounds.extents.y > 0f
                    ? header.transform.TransformPoint(new Vector3(inkBounds.center.x, baselineLastLine, 0f))
                    : header.rectTransform.TransformPoint(new Vector3(header.rectTransform.rect.center.x,
                        header.rectTransform.rect.yMin, 0f));

                float baselineYLocal = page.transform.InverseTransformPoint(baselineWorld).y;
                float leftX = page.bandLeft;
                float width = page.bandRight - page.bandLeft;
                if (width < 50f)
                    return null;

                float subtitleHeight = ModStyle.SubtitleHeight;
                float gap = ModStyle.SubtitleGap;
                // The subtitle's top sits 2 below the baseline and is 14 high: baseline 100 gives
                // subtitleY 84.
                float subtitleY = baselineYLocal - gap - subtitleHeight;

                var subtitle = MenuKit.CreateREPOLabel("", parent);
                TextMeshProUGUI subtitleTmp = subtitle.labelTMP;
                // Rich text off, so a player name in the subtitle shows any tags literally.
                subtitleTmp.richText = false;
                subtitleTmp.enableAutoSizing = false;
                subtitleTmp.fontSize = ModStyle.FontSubtitle;
                subtitleTmp.color = ModStyle.Subtitle;
                subtitleTmp.raycastTarget = false;
                subtitleTmp.alignment = TextAlignmentOptions.Midline;
                ModStyle.ConfigureSingleLineEllipsis(subtitleTmp);

                subtitle.rectTransform.anchorMin = subtitle.rectTransform.anchorMax = Vector2.zero;
                subtitle.rectTransform.sizeDelta = subtitleTmp.rectTransform.sizeDelta = new Vector2(width, subtitleHeight);
                subtitle.rectTransform.localPosition = new Vector3(leftX, subtitleY, 0f);

                // Rows must move down by the overlap: clearAboveY 90, subtitleY 84 gives drop 6;
                // no overlap gives 0.
                drop = Mathf.Max(0f, clearAboveY - subtitleY);
                return subtitle;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Title subtitle skipped: {e.Message}");
                drop = 0f;
                return null;
            }
        }

        /// <summary>
        /// True for 0.1s after OpenPage, which covers the 0.05s delayed open.
        /// </summary>
        internal static bool IsOpenPending => Time.unscaledTime < openBlockedUntil;

        private static (float offset, bool atEnd)? reopenScroll;

        // reopen a page back at the scroll position it was left on
        internal static void OpenAgainAt(float offset, bool atEnd, Action open)
        {
            // OpenPage picks this up during open(); the finally clears it even if open throws, so
            // a later open can't inherit it.
            reopenScroll = (offset, atEnd);
            try
            {
                open();
            }
            finally
            {
                reopenScroll = null;
            }
        }

        // opens the page a moment later and restores its scroll position
        private static IEnumerator OpenPageDelayed(KitPopupPage page, (float offset, bool atEnd)? scrollTo)
        {
            // The page opens a short moment later; a null page or menuPage by then is dropped
            // silently.
            yield return new WaitForSeconds(0.05f);
            if (page != null && page.menuPage != null)
            {
                page.OpenPage(false);
                if (scrollTo is { } s && page.scrollView != null)
                    page.scrollView.ScrollToOffset(s.offset, s.atEnd);
            }
        }

        internal static void OpenPage(KitPopupPage page)
        {
            openBlockedUntil = Time.unscaledTime + 0.1f;
            var scrollTo = reopenScroll;
            // Cleared on read, so only the first page opened inside OpenAgainAt restores the
            // scroll.
            reopenScroll = null;
            MenuManager.instance.StartCoroutine(OpenPageDelayed(page, scrollTo));
        }

        internal static void ClosePage(KitPopupPage page, Action onClose = null)
        {
            // onClose runs even when page is null.
            onClose?.Invoke();
            if (page == null) return;
            // drop the page from the nav history (otherwise back-navigation taps this page again)
            page.ClosePage(true);
            // Both steps are needed: ClosePage closes the page, and PageRemove takes its menuPage
            // out of MenuManager.
            MenuManager.instance.PageRemove(page.menuPage);
        }

        internal static void AddLabel(KitPopupPage parent, string text) => AddLabel(parent, text, out _);

        // a wrapped rich-text row in the scroll list, sized to its text;
        // element is the built row for a later text change
        internal static KitLabel AddLabel(KitPopupPage parent, string text, out KitScrollRow element)
        {
            KitLabel made = null;
            parent.AddElementToScrollView(scrollView =>
            {
                var label = MenuKit.CreateREPOLabel(text, scrollView);
                label.labelTMP.richText = true;
                label.labelTMP.fontSize = 14f;
                SizeWrappedLabel(label, text, parent.contentWidth);
                made = label;
                return label.rectTransform;
            }, 0f, 6f);
            // null when the builder never ran, so callers must check element.
            element = made == null ? null : made.GetComponent<KitScrollRow>();
            return made;
        }

        // a text block wraps at the column width and takes the height the text
        // needs, so the page scrolls when the rows below it run out
        internal static void SizeWrappedLabel(KitLabel label, string text, float width)
        {
            TextMeshProUGUI tmp = label.labelTMP;
            tmp.enableWordWrapping = true;
            tmp.ForceMeshUpdate();
            // A height of 0 leaves it unconstrained, so this is the full wrapped height at that
            // width.
            float height = tmp.GetPreferredValues(text, width, 0f).y;
            label.rectTransform.sizeDelta = new Vector2(width, height);
            tmp.rectTransform.sizeDelta = new Vector2(width, height);
        }

        // keeps a name - full when it fits, cut down with ... when measured caption does not
        internal static string FitNameToRow(TMP_Text caption, Func<string, string> compose, string name, float width)
        {
            // Measures the composed caption, not the bare name, so prefix and suffix count against
            // the width.
            return compose(CaptionWidth.Fit("", name, width,
                n => caption.GetPreferredValues(compose(n)).x));
        }

        // a button that renders at the width it is laid out at, however long or short its
        // text is: auto-size off, wrapping on, height read for that width.
        internal static void SizeWrappedButton(KitButton button, string text, float width)
        {
            TextMeshProUGUI tmp = button.labelTMP;
            RectTransform rect = tmp.rectTransform;

            // Re-anchor the label to its bottom-left corner where it sits, and the
            // wrap width becomes what is left of the box past the label's own left inset.
            Vector3 position = rect.localPosition;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.localPosition = position;
            tmp.enableAutoSizing = false;
            tmp.enableWordWrapping = true;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.margin = Vector4.zero;
            tmp.alignment = TextAlignmentOptions.BottomLeft;

            // Width 200 with the label at x 8 wraps at 192; a negative inset counts as 0.
            float labelWidth = width - Mathf.Max(0f, position.x);
            tmp.ForceMeshUpdate();
            float height = tmp.GetPreferredValues(text, labelWidth, 0f).y;
            rect.sizeDelta = new Vector2(labelWidth, height);
            // The button's height adds the label's bottom inset to the text height.
            PinButtonSize(button, new Vector2(width, height + Mathf.Max(0f, position.y)));
        }

        // caption of a search filter button
        internal static string SearchHint(string what)
        {
            return Loc.T("Search: {0}", what);
        }

        internal static void AddScrollViewButton(
            KitPopupPage parent,
            string text,
            Action onClick,
            Action<KitButton> configure = null)
        {
            parent.AddElementToScrollView(scrollView =>
            {
                KitButton button = MenuKit.CreateREPOButton(text, onClick, scrollView);
                button.labelTMP.enableAutoSizing = false;
                button.labelTMP.fontSize = 14f;
                // Fixed at the column width and 24 high; configure may still change it afterwards.
                PinButtonSize(button, new Vector2(parent.contentWidth, 24f));
                configure?.Invoke(button);
                return button.rectTransform;
            }, 0f, 2f);
        }

        // a toggle as a scroll row, its caption fitted to the row
        internal static void AddScrollViewToggle(KitPopupPage parent, string text, bool on, Action<bool> onToggle)
        {
            parent.AddElementToScrollView(sv =>
            {
                var toggle = CreateToggle(text, onToggle, sv, on);
                toggle.labelTMP.fontSize = 14f;
                ModStyle.FitRowCaption(toggle.labelTMP);
                return toggle.rectTransform;
            }, 0f, 2f);
        }

        // the permission switches as scroll rows, one per capability with its
        // explanation under it. apply() gets the combined value to store;
        // current() is read fresh per toggle so one switch does not overwrite
        // another.
        internal static void AddPermissionSwitches(
            KitPopupPage page,
            ModeratorCaps held,
            Func<ModeratorCaps> current,
            Action<ModeratorCaps> apply)
        {
            var permissions = Permissions();
            for (int i = 0; i < permissions.Length; i++)
            {
                var (label, cap, explanation) = permissions[i];
                // Shows the state from held at build time, but a click combines with current(),
                // not held.
                AddScrollViewToggle(page, label, (held & cap) != 0,
                    on =>
                    {
                        ModeratorCaps v = current();
                        // Example: current Kick|Ban with Banning switched off stores Kick.
                        apply(on ? v | cap : v & ~cap);
                    });
                // The explanation goes inside the tags unescaped; AddLabel turns rich text on, so
                // tags in it take effect.
                AddLabel(page, "<size=75%><color=#6f7d88>" + explanation + "</color></size>");
            }
        }

        // the permission switches' rows, shared so the sub-pages that edit
        // one capability at a time read the text the full page does
        internal static (string label, ModeratorCaps cap, string explanation)[] Permissions() => new[]
        {
            (Loc.T("Kicking"), ModeratorCaps.Kick,
                Loc.T("Kick players out.")),
            (Loc.T("Banning"), ModeratorCaps.Ban,
                Loc.T("Ban players until the lobby is closed.")),
            (Loc.T("Persistent ban"), ModeratorCaps.PersistentBan,
                Loc.T("Ban for 1, 7 or 30 days or permanently, on the host's ban list. Also lifts bans.")),
            // "Admin Menu" is the other mod's own name and stays untranslated
            ("Admin Menu", ModeratorCaps.AdminMenu,
                Loc.T("Use the R.E.P.O. Admin Menu mod.")),
            (Loc.T("Notes"), ModeratorCaps.Notes,
                Loc.T("Add, edit and delete player notes.")),
            (Loc.T("Run control"), ModeratorCaps.RunControl,
                Loc.T("Start the run, cancel the countdown, return to the lobby, leave the shop.")),
            (Loc.T("1-on-1 voice"), ModeratorCaps.Voice1on1,
                Loc.T("Start private calls.")),
            (Loc.T("Revive & heal"), ModeratorCaps.ReviveHeal,
                Loc.T("Revive and heal the player they hold, with the Revive & heal key.")),
            (Loc.T("Spectating"), ModeratorCaps.Spectate,
                Loc.T("Watch a player in third person from the Members tab, and move next to them to talk.")),
            (Loc.T("Punishing"), ModeratorCaps.Punish,
                Loc.T("Knock the player they spectate into a tumble with key 5, like a hit. No damage, "
                + "and they wait between hits (Settings).")),
            (Loc.T("Banishing"), ModeratorCaps.Banish,
                Loc.T("Drop a player under the level from their page, falling until Unbanish brings them back.")),
            (Loc.T("Mic volume"), ModeratorCaps.VoiceVolume,
                Loc.T("Mute a player or turn their microphone down for everyone, from their page.")),
        };

        internal static KitToggle CreateToggle(string text, Action<bool> onToggle, Transform parent, bool on)
        {
            return MenuKit.CreateREPOToggle(text, onToggle, parent, default, Loc.T("On"), Loc.T("Off"), on);
        }

        // the text before and after a template's {0}; no {0} puts it all after
        internal static (string, string) SplitUnit(string template)
        {
            int at = template.IndexOf("{0}", StringComparison.Ordinal);
            // "{0} days" gives ("", " days"); "abc" with no {0} gives ("", "abc").
            return at < 0 ? ("", template) : (template.Substring(0, at), template.Substring(at + 3));
        }

        // the button keeps this size instead of the one it picks itself
        internal static void PinButtonSize(KitButton button, Vector2 size)
        {
            button.overrideButtonSize = size;
            button.rectTransform.sizeDelta = size;
        }

        // a disabled button takes the dimmed colour at rest, on hover and on click
        internal static void SetButtonEnabled(KitButton button, bool enabled)
        {
            if (button == null || button.menuButton == null)
                return;
            MenuButton mb = button.menuButton;
            mb.customColors = true;
            mb.disabled = !enabled;
            mb.colorNormal = enabled ? ModStyle.ControlNormal : ModStyle.DisabledControl;
            mb.colorHover = enabled ? ModStyle.ControlHover : ModStyle.DisabledControl;
            // An enabled button clicks yellow when AssetManager exists, otherwise it uses the
            // hover colour.
            mb.colorClick = !enabled ? ModStyle.DisabledControl
                : AssetManager.instance != null ? AssetManager.instance.colorYellow : ModStyle.ControlHover;
        }

        internal static void MakeDanger(KitButton button) =>
            Tint(button, ModStyle.DangerRest, ModStyle.DangerHover);

        internal static void MakeDanger(MenuButton menuButton) =>
            Tint(menuButton, ModStyle.DangerRest, ModStyle.DangerHover);

        // clickable labels use the link colours
        internal static void MakeLink(KitButton button) =>
            Tint(button, ModStyle.LinkRest, ModStyle.LinkHover);

        // destructive page actions: delete, clear, end a call
        internal static void MakeDestructive(KitButton button) =>
            Tint(button, ModStyle.DestructiveRest, ModStyle.DestructiveHover);

        internal static void MakeCaution(KitButton button) =>
            Tint(button, ModStyle.CautionRest, ModStyle.CautionHover);

        internal static void MakeSafe(KitButton button) =>
            Tint(button, ModStyle.SafeRest, ModStyle.SafeHover);

        internal static void MakeIdle(KitButton button) =>
            Tint(button, ModStyle.DisabledControl, ModStyle.DisabledControl);

        private static void Tint(KitButton button, Color rest, Color hover)
        {
            if (button == null) return;
            Tint(button.menuButton, rest, hover);
            // The label takes the rest colour too, not only the button.
            if (button.labelTMP != null) button.labelTMP.color = rest;
        }

        private static void Tint(MenuButton menuButton, Color rest, Color hover)
        {
            if (menuButton == null) return;
            menuButton.customColors = true;
            menuButton.colorNormal = rest;
            menuButton.colorHover = hover;
            menuButton.colorClick = AssetManager.instance != null ? AssetManager.instance.colorYellow : ModStyle.ControlHover;
        }

        internal static void ShowTwoOptionPopup(
            string title,
            Color headerColor,
            string message,
            Action onLeftClicked,
            Action onRightClicked,
            string leftTitle = "Yes",
            string rightTitle = "No",
            // paints the LEFT option as a danger (these confirms put the
            // destructive choice there)
            bool confirmLeft = false,
            // accepted from the callers; no code in the mod says what they change, so they are not read
            bool restoreUiTab = false,
            bool defaultToLeft = true)
        {
            // The bool cast is Unity's liveness check, so a destroyed popup component is added
            // again.
            if (!(bool)menuButtonPopup)
            {
                menuButtonPopup = MenuManager.instance.gameObject.AddComponent<MenuButtonPopUp>();
            }

            // New events for each call drop the previous confirm's listeners, so old callbacks
            // never fire.
            menuButtonPopup.option1Event = new UnityEvent();
            menuButtonPopup.option2Event = new UnityEvent();

            // either option spends the pending escape first
            menuButtonPopup.option1Event.AddListener(KitPopupPage.SpendEscape);
            // Added before the callers' listeners, so SpendEscape runs before the chosen action.
            menuButtonPopup.option2Event.AddListener(KitPopupPage.SpendEscape);
            if (onLeftClicked != null)
                menuButtonPopup.option1Event.AddListener(new UnityAction(onLeftClicked));
            if (onRightClicked != null)
                menuButtonPopup.option2Event.AddListener(new UnityAction(onRightClicked));

            MenuManager.instance.PagePopUpTwoOptions(
                menuButtonPopup,
                title,
                null,
                headerColor,
                message,
                null,
                leftTitle,
                null,
                rightTitle,
                null,
                true
            );

            if (!confirmLeft)
                return;

            // repaint the left option of the popup just opened with this title
            try
            {
                var popup = MenuPageTwoOptions.instance;
                // Repaints only if the shown popup carries this title, so a different popup's
                // button is left as it is.
                if (popup != null && popup.menuPage != null && popup.menuPage.menuHeaderName == title)
                    MakeDanger(popup.option1Button);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Painting the confirm's option failed: {e.Message}");
            }
        }

        private static int nextFakePageIndex = -2000;
    }

}
