using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using SharePermissions.Core;
using SharePermissions.Players;
using SharePermissions.Patches;
using TMPro;
using SharePermissions.UI.Kit;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections;

namespace SharePermissions.UI;

/// <summary>
/// Small instruments for the native menu: pages that close like REPO's own, labels
/// that make room for themselves, and name cleanup -- none of it mod-specific.
/// </summary>
internal static class MenuUiHelpers
{
	// The mod's own page IDs start here, counting down: nothing in the game uses
	// negative page indices.
	private static int nextFakePageIndex = -2000;

	private static MenuButtonPopUp? menuButtonPopup;

	internal const int MaxPlayerNameLength = 32;
	// Hard cap applied before any other processing: a malicious name can carry
	// tens of thousands of characters, and line-splitting it first freezes the game.
	private const int MaxRawNameLength = 256;

	internal static string StripRichText(string text)
	{
		if (string.IsNullOrEmpty(text))
			return "";

		// Tags go first, then control characters, so a tag split by a control character is not
		// rebuilt into a live tag.
		string stripped = Regex.Replace(text, @"<[^>]*>", string.Empty);
		return new string(stripped.Where(c => !char.IsControl(c)).ToArray());
	}

	internal static string SanitizePlayerName(string name, string? fallback = null)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return fallback ?? SharePermissions.Core.Loc.T("Unknown");
		}

		if (name.Length > MaxRawNameLength)
		{
			// A cut to 256 before stripping bounds the regex and the trim, whatever the input
			// size.
			name = TruncateSafe(name, MaxRawNameLength);
		}

		string cleaned = StripRichText(name).Trim();
		// A name made only of tags or control characters is empty after stripping and falls back
		// like a blank one.
		if (string.IsNullOrWhiteSpace(cleaned))
		{
			return fallback ?? SharePermissions.Core.Loc.T("Unknown");
		}

		// Cap the length.
		if (cleaned.Length > MaxPlayerNameLength)
		{
			// The ellipsis comes after the cut, so a shortened name is at most 35 characters.
			cleaned = TruncateSafe(cleaned, MaxPlayerNameLength) + "...";
		}

		return cleaned;
	}

	/// <summary>
	/// A ban with no usable display name shows its Steam ID instead.
	/// </summary>
	internal static string SanitizedBanName(BanRecord record) => SanitizePlayerName(record.DisplayName, record.SteamId.ToString());

	internal static string TruncateSafe(string text, int max)
	{
		if (text.Length <= max)
		{
			return text;
		}

		int cut = max;
		// A cut between a surrogate pair would leave a lone high surrogate, so the cut moves back
		// one; the result may be one shorter than max.
		if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
		{
			cut--;
		}

		return text.Substring(0, cut);
	}

	/// <summary>
	/// True if the name has at least one character that actually draws, rather than
	/// only spaces, fillers, marks or control characters.
	/// </summary>
	internal static bool HasVisibleGlyph(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return false;
		}

		for (int i = 0; i < name.Length; i++)
		{
			char ch = name[i];
			int code;
			if (char.IsHighSurrogate(ch) && i + 1 < name.Length && char.IsLowSurrogate(name[i + 1]))
			{
				// The pre-increment skips the low surrogate so the pair is judged once as one code
				// point.
				code = char.ConvertToUtf32(ch, name[++i]);
			}
			else if (char.IsSurrogate(ch))
			{
				// A lone surrogate is unpaired and draws nothing, so it is skipped rather than
				// tested.
				continue;
			}
			else
			{
			code = ch;
			}
			if (IsVisibleCodePoint(code))
			{
				return true;
			}
		}

		return false;
}

/// <summary>
/// These code points are letters or symbols by category yet render blank, so the category check
/// alone would call them visible.
/// </summary>
private static bool IsKnownInvisibleCodePoint(int cp) => cp switch
{
	0x115F =>true, // Hangul Choseong Filler
	0x1160 =>true, // Hangul Jungseong Filler
	0x180E => true, // Mongolian vowel separator
	0x3164 => true, // Hangul filler
	0x2800 => true, // Braille pattern blank
	0xFFA0 =>true,  // half-width Hangul filler
	_ => false
};

private static bool IsVisibleCodePoint(int cp)
{
if (IsKnownInvisibleCodePoint(cp))
{
return false;
}
// The int overload judges whole code points, including those above the Basic Multilingual Plane.
UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(cp);
// Marks, separators, Control, Format, Surrogate, Private-use and Unassigned
// draw nothing on their own: the rest (letters, digits, punctuation, symbols) draws.
if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
or UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
or UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate
or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
{
return false;
}

return true;
}

// A page the game's own back button and escape key both close, with the mod's
	// title bar and a close button the items do not have to know about.
	internal static KitPopupPage CreatePage(string title, Action onClose)
	{
		KitPopupPage page = MenuKit.CreateREPOPopupPage(title, true, 4f);
		// Takes the band from the popup's own mask and centres the heading on it.
		AlignPopupToContentColumn(page);
		// An index nothing defines -- MenuPageIndex has no negative members --
		// counting down from -2000.
		page.menuPage.menuPageIndex = (MenuPageIndex)nextFakePageIndex--;
		// A scroll of 60 per step moves several list rows at once.
		page.scrollView.scrollStep = 60f;
		// Registering the page as modal lets the gate patch treat it as one the game must not
		// steal input from.
		MenuModalGatePatch.RegisterModalPage(page.menuPage);
		page.onEscapePressed = () =>
		{
			// While a settings row listens for a key, the press belongs to that
			// listener --- binding Escape at least --- not to the popup.
			if (SettingsPanelController.AnyKeyRowListening)
			{
				return false;
			}
			// Only when it is the page on show. REPO may push its own page between
			// checks, and closing over that page strands it on the stack.
			bool shown = MenuManager.instance != null
				&& MenuManager.instance.currentMenuPage == page.menuPage;
			if (shown)
			{
				onClose();
			}
			// Returning false leaves the press unhandled for whichever page or listener is
			// actually on show.
			return shown;
		};
		page.AddElement(t =>
		{
			KitButton close = MenuKit.CreateREPOButton(SharePermissions.Core.Loc.T("Close"), () => ClosePage(page, onClose), t, new Vector2(ModStyle.BandLeft, 20f));
			BandRow shelf = BandRow.For(page);
			// The close button takes a 50-unit slot on the row aligned to the content band.
			shelf.Add(close, 50);
			shelf.Relayout();
		});
		return page;
	}

	// Fixed offsets assume every popup has the same geometry --- the game's own ones
	// are wider, so the column's words sat off-centre and the column showed as ragged.
	// Each popup measures its own mask instead.
	private static void AlignPopupToContentColumn(KitPopupPage page)
	{
		// Any failure leaves the earlier band values and the header where the popup put it.
		try
		{
			Vector3[] corners = new Vector3[4];
			page.maskRectTransform.GetWorldCorners(corners);
			Transform popup = page.transform;
			// World corners come out bottom-left, top-left, top-right, bottom-right, so 0 and 3
			// give the left and right edges.
			float left = popup.InverseTransformPoint(corners[0]).x;
			float right = popup.InverseTransformPoint(corners[3]).x;
			// A mask with no real width would turn every later section inside-out.
			if (right - left < 50f)
			{
				return;
			}

			// The band is shared static state: each new page overwrites it for every section laid
			// out after.
			ModStyle.BandLeft = left;
			ModStyle.BandRight = right;
				TextMeshProUGUI heading = page.headerTMP;
				if (heading == null)
				{
					return;
				}

				// Centre the visible ink, not the full layout box.
				heading.ForceMeshUpdate();
				Bounds ink = heading.textBounds;
				// Empty text has zero-width ink bounds, so the rect's centre is used instead.
				Vector3 inkCentre = ink.extents.x > 0f
					? heading.transform.TransformPoint(ink.center)
					: heading.rectTransform.TransformPoint(heading.rectTransform.rect.center);
				float header = popup.InverseTransformPoint(inkCentre).x;
				float target = (left + right) / 2f;
				Vector3 headerNow = heading.rectTransform.localPosition;
				// Only x moves; the heading keeps its height.
				headerNow.x += target - header;
				heading.rectTransform.localPosition = headerNow;
			}
			catch (Exception e)
			{
				// Layout is cosmetic: the popup still opens with its own geometry.
				Plugin.Logger.LogWarning("[SharePermissions] Popup column alignment failed (using fallbacks): " + e.Message);
			}
		}

	// The mask's height is fixed by whoever built the popup and takes no room for
	// anything placed under the caption. This reserves the top band, lifts the
	// mask's bottom edge to 56 and returns the mask's top.
	internal static float LayoutScrollMask(KitPopupPage page, float topBand)
	{
		try
		{
			Vector3[] corners = new Vector3[4];
			page.maskRectTransform.GetWorldCorners(corners);
			Transform popup = page.transform;
			// Corner 1 is top-left and corner 0 bottom-left, giving the mask's top and bottom in
			// popup space.
			float top = popup.InverseTransformPoint(corners[1]).y;
			float bottom = popup.InverseTransformPoint(corners[0]).y;
			// The bottom padding grows by however far the mask's bottom sits below 56; if the
			// bottom is 40, padding rises by 16. It never goes negative.
			page.maskPadding = new KitPadding(0f, topBand, 0f, Mathf.Max(0f, page.maskPadding.bottom + (56f - bottom)));
			return top;
		}
		catch (Exception e)
		{
			Plugin.Logger.LogWarning("[SharePermissions] Mask layout failed, using fallback: " + e.Message);
			page.maskPadding = new KitPadding(0f, topBand, 0f, 30f);
			// Fixed fallbacks stand in for the measured geometry when measuring throws.
			return 300f;
		}
	}

	private static float openBlockedUntil;

	/// <summary>
	/// Unscaled time keeps the window working while the game is paused.
	/// </summary>
	internal static bool IsOpenPending => Time.unscaledTime < openBlockedUntil;

	// A scroll position for the next OpenPage, set only while OpenAgainAt runs.
	private static (float offset, bool atEnd)? reopenScroll;

	/// <summary>
	/// Runs <paramref name="open"/> with a pending scroll position, so a page it opens
	/// through <see cref="OpenPage"/> jumps to that position once shown.
	/// </summary>
	internal static void OpenAgainAt(float offset, bool atEnd, Action open)
	{
		reopenScroll = (offset, atEnd);
		try
		{
			open();
		}
		finally
		{
			// Cleared in finally, so an exception in open cannot leave the position for a later,
			// unrelated page.
			reopenScroll = null;
		}
	}

	internal static void OpenPage(KitPopupPage page)
	{
		// Marks an opening as pending for a moment, for callers that check IsOpenPending.
		openBlockedUntil = Time.unscaledTime + 0.1f;
		// Read and cleared now, so the request cannot reach an unrelated opening.
		(float offset, bool atEnd)? scrollTo = reopenScroll;
		reopenScroll = null;
		// The coroutine runs on the menu manager, so it keeps going after the caller's object goes
		// away.
		MenuManager.instance.StartCoroutine(OpenPageDelayed(page, scrollTo));
		}

		private static IEnumerator OpenPageDelayed(KitPopupPage page, (float offset, bool atEnd)? scrollTo)
		{
			// The 0.05 s wait falls inside the 0.1 s pending window set by OpenPage.
			yield return new WaitForSeconds(0.05f);
			// The page may be destroyed during the wait; a destroyed Unity object compares equal
			// to null here.
			if (page != null && page.menuPage != null)
			{
				page.OpenPage();
				if (scrollTo.HasValue && page.scrollView != null)
				{
					page.scrollView.ScrollToOffset(scrollTo.Value.offset, scrollTo.Value.atEnd);
				}
			}
		}

		internal static void ClosePage(KitPopupPage page, Action? onClose = null)
		{
		// The close callback runs even when the page is already gone.
		onClose?.Invoke();
		if (page == null)
		{
			return;
		}

		page.ClosePage(true);
		// Remove from the manager's stack too, so the page does not linger as
		// history that escape would pop back into.
		MenuManager.instance.PageRemove(page.menuPage);
	}

	internal static void AddLabel(KitPopupPage parent, string text)
	{
		AddLabel(parent, text, out _);
	}

	/// <summary>
	/// Adds a rich-text caption to the scroll view, wrapped at 250 and sized to its
	/// wrapped height.
	/// </summary>
	internal static KitLabel AddLabel(KitPopupPage parent, string text, out KitScrollRow? element)
	{
		// Filled in by the callback; it stays null if the scroll view never builds the element.
		KitLabel made = null!;
		parent.AddElementToScrollView(scrollView =>
		{
			KitLabel label = MenuKit.CreateREPOLabel(text, scrollView);
			// Section headers carry inline colour tags and would otherwise show
			// the tag text verbatim.
			label.labelTMP.richText = true;
			label.labelTMP.fontSize = 14f;

			SizeWrappedLabel(label, text, 250f);

			made = label;
			return label.rectTransform;
		}, 0f, 6f);
		// The label's scroll row, for callers that move or hide it.
		element = made == null ? null : made.GetComponent<KitScrollRow>();
		return made;
	}

	/// <summary>Wraps a label at <paramref name="width"/> and sizes its box to the wrapped height.</summary>
	internal static void SizeWrappedLabel(KitLabel label, string text, float width)
	{
		TextMeshProUGUI tmp = label.labelTMP;
		tmp.enableWordWrapping = true;
		tmp.ForceMeshUpdate();
		// Height is measured with the final text and width, so the box matches the wrapped lines.
		float height = tmp.GetPreferredValues(text, width, 0f).y;
		label.rectTransform.sizeDelta = new Vector2(width, height);
		tmp.rectTransform.sizeDelta = new Vector2(width, height);
	}

	/// <summary>The composed caption, with the name shortened until it draws within
	/// <paramref name="width"/>.</summary>
	internal static string FitNameToRow(TMP_Text caption, Func<string, string> compose, string name, float width) =>
		compose(CaptionWidth.Fit("", name, width, n => caption.GetPreferredValues(compose(n)).x));

	/// <summary>
	/// Wrapping and sizing a button yourself. Anchors and pivot go to the label's
	/// bottom-left corner at the label's own position, and the button is pinned to
	/// the wrapped text's size.
	/// </summary>
	internal static void SizeWrappedButton(KitButton button, string text, float width)
	{
		TextMeshProUGUI tmp = button.labelTMP;
		RectTransform rect = tmp.rectTransform;
		Vector3 pos = rect.localPosition;
		rect.anchorMin = rect.anchorMax = Vector2.zero;
		rect.pivot = Vector2.zero;
		// Changing anchors and pivot moves the rect, so the saved position is restored afterwards.
		rect.localPosition = pos;
		tmp.enableAutoSizing = false;
		tmp.enableWordWrapping = true;
		tmp.overflowMode = TextOverflowModes.Overflow;
		tmp.margin = Vector4.zero;
		tmp.alignment = TextAlignmentOptions.BottomLeft;

		// Room left of the label's x offset is taken off the wrap width; a label at x 10 in a 250
		// button wraps at 240.
		float innerWidth = width - Mathf.Max(0f, pos.x);
		tmp.ForceMeshUpdate();
		float height = tmp.GetPreferredValues(text, innerWidth, 0f).y;
		rect.sizeDelta = new Vector2(innerWidth, height);

		// The button spans the full width and adds the label's y offset to the text height.
		PinButtonSize(button, new Vector2(width, height + Mathf.Max(0f, pos.y)));
	}

	/// <summary>The localized search prompt for <paramref name="what"/>.</summary>
	internal static string SearchHint(string what) => SharePermissions.Core.Loc.T("Search: {0}", what);

	/// <summary>
	/// A button inside the scroll view at the list's row size, with a hook for the
	/// caller to adjust it before it is placed.
	/// </summary>
	internal static void AddScrollViewButton(KitPopupPage parent, string text, Action onClick, Action<KitButton>? configure = null)
	{
		parent.AddElementToScrollView(scrollView =>
		{
			KitButton button = MenuKit.CreateREPOButton(text, onClick, scrollView, Vector2.zero);
			button.labelTMP.enableAutoSizing = false;
			button.labelTMP.fontSize = 14f;
			// A 250 by 24 row matches the list's other rows before the caller's hook adjusts it.
			PinButtonSize(button, new Vector2(250f, 24f));
			configure?.Invoke(button);
			return button.rectTransform;
		}, 0f, 2f);
	}

	/// <summary>
	/// The kit's toggle with the settings page's words and the caption's fit.
	/// Every player row's one switch comes through here, so the settings columns and
	/// the popups' cannot drift apart.
	/// </summary>
	internal static void AddScrollViewToggle(KitPopupPage parent, string text, bool on, Action<bool> onToggle)
	{
		parent.AddElementToScrollView(scrollView =>
		{
			KitToggle toggle = CreateToggle(text, onToggle, scrollView, on);
			toggle.labelTMP.fontSize = 14f;
			ModStyle.FitRowCaption(toggle.labelTMP);
			return toggle.rectTransform;
		}, 0f, 2f);
	}

	/// <summary>
	/// One switch per moderator permission, each with a short description under it.
	/// </summary>
	internal static void AddPermissionSwitches(KitPopupPage page, ModeratorCaps held
		, Func<ModeratorCaps> current, Action<ModeratorCaps> apply)
	{
		void AddSwitch(string label, ModeratorCaps cap, string what)
		{
			AddScrollViewToggle(page, label, (held & cap) != 0, on =>
			{
				// Caps are read fresh on each click rather than from held, so a switch flipped
				// after another does not undo it.
				ModeratorCaps caps = current();
				// Only this switch's bit changes; the other bits keep their current values.
				apply(on ? caps | cap : caps & ~cap);
			});
			AddLabel(page, "<size=75%><color=#6f7d88>" + what + "</color></size>");
		}

		AddSwitch(SharePermissions.Core.Loc.T("Kicking"), ModeratorCaps.Kick, SharePermissions.Core.Loc.T("Kick players out."));
		AddSwitch(SharePermissions.Core.Loc.T("Banning"), ModeratorCaps.Ban, SharePermissions.Core.Loc.T("Ban players for this session."));
		AddSwitch(SharePermissions.Core.Loc.T("Persistent ban"), ModeratorCaps.PersistentBan, SharePermissions.Core.Loc.T("Ban through BanEnforcer, which survives restarts. Also lifts bans."));
		AddSwitch("Admin Menu", ModeratorCaps.AdminMenu, SharePermissions.Core.Loc.T("Use the R.E.P.O. Admin Menu mod."));
		AddSwitch(SharePermissions.Core.Loc.T("Notes"), ModeratorCaps.Notes, SharePermissions.Core.Loc.T("Add, edit and delete player notes."));
		AddSwitch(SharePermissions.Core.Loc.T("Run control"), ModeratorCaps.RunControl, SharePermissions.Core.Loc.T("Start the run, cancel the countdown, return to the lobby."));
		AddSwitch(SharePermissions.Core.Loc.T("1-on-1 voice"), ModeratorCaps.Voice1on1, SharePermissions.Core.Loc.T("Start private calls."));
		AddSwitch(SharePermissions.Core.Loc.T("Revive & heal"), ModeratorCaps.ReviveHeal, SharePermissions.Core.Loc.T("Revive and heal the player they hold, with the Revive & heal key."));
	}

	internal static KitToggle CreateToggle(string text, Action<bool> onToggle, Transform parent, bool on)
	{
		return MenuKit.CreateREPOToggle(
			text,
			onToggle,
			parent,
			labelOnValue: SharePermissions.Core.Loc.T("On"),
			labelOffValue: SharePermissions.Core.Loc.T("Off"),
			initialValue: on);
	}

	/// <summary>Splits a template such as "{0} min" at its placeholder; a template
	/// without one is all unit.</summary>
	internal static (string prefix, string unit) SplitUnit(string template)
	{
		int at = template.IndexOf("{0}", StringComparison.Ordinal);
		// The unit is the text after the three-character placeholder; "{0} min" gives ("", "
		// min").
		return at < 0 ? ("", template) : (template.Substring(0, at), template.Substring(at + 3));
	}

	/// <summary>
	/// Fixes the click area to the given size. The prefab's collider follows the
	/// button rect, so a button stretched to its label's text would otherwise put
	/// the hotspot elsewhere while the art stays put.
	/// </summary>
	internal static void PinButtonSize(KitButton button, Vector2 size)
	{
		// Both the override and the rect are set, so the collider and the art agree.
		button.overrideButtonSize = size;
		button.rectTransform.sizeDelta = size;
	}

	/// <summary>
	/// Dims a button REPO keeps interactable --- the discord pair and the profile
	/// preset buttons repaint their colours and ignore the cleared flag, so a held,
	/// known-inactive or mid-reconnect control changes nothing when pressed.
	/// Dims via customColors rather than the kit's SetColor, which caches the shared
	/// AssetManager colors asset.
	/// </summary>
	internal static void SetButtonEnabled(KitButton button, bool enabled)
	{
		if (button == null || button.menuButton == null)
		{
			return;
		}

		MenuButton mb = button.menuButton;
		mb.customColors = true;
		// The disabled flag alone is ignored by some buttons, so the colours carry the dimmed look
		// too.
		mb.disabled = !enabled;
		mb.colorNormal = enabled ? ModStyle.ControlNormal : ModStyle.DisabledControl;
		mb.colorHover = enabled ? ModStyle.ControlHover : ModStyle.DisabledControl;
		// The inactive colour is the one a pressed button rests on, so a dead
		// control must not hand it back the way REPO's own blocked Yes/No click does.
		mb.colorClick = !enabled ? ModStyle.DisabledControl
			: AssetManager.instance != null ? AssetManager.instance.colorYellow : ModStyle.ControlHover;
	}

	// REPO's own two-option popup, with one reusable MenuButtonPopUp on the menu
	// manager carrying the two callbacks.
	internal static void ShowTwoOptionPopup(string title, Color headerColor, string message, Action onLeftClicked, Action onRightClicked, string leftTitle = "Yes", string rightTitle = "No")
	{
		// Unity's bool conversion also catches a component destroyed with the old manager.
		if (!menuButtonPopup)
		{
			menuButtonPopup = MenuManager.instance.gameObject.AddComponent<MenuButtonPopUp>();
		}

		// Fresh events each time drop the previous popup's callbacks from the shared component.
		menuButtonPopup.option1Event = new UnityEvent();
		menuButtonPopup.option2Event = new UnityEvent();
		if (onLeftClicked != null)
		{
			menuButtonPopup.option1Event.AddListener(new UnityAction(onLeftClicked));
		}
		if (onRightClicked != null)
		{
			menuButtonPopup.option2Event.AddListener(new UnityAction(onRightClicked));
		}

		MenuManager.instance.PagePopUpTwoOptions(menuButtonPopup, title, null, headerColor, message, null, leftTitle, null, rightTitle, null, true);
	}
}
