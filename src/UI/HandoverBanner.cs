using TMPro;
using SharePermissions.Core;
using SharePermissions.Net;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI;

/// Roster strip for an armed hand-over: a member is about to become the host, or this player is about
/// to. Own GameObject on its own overlay Canvas, nothing borrowed.
internal sealed class HandoverBanner : MonoBehaviour
{
	private const int SortingOrder = 102;
	private const float HoldSeconds = 1f;
	private const float DrainRate = 3f;

	private static readonly Color BackingColor = new(0.05f, 0.06f, 0.08f, 0.86f);
	private static readonly Color RimColor = new(ModStyle.RoleModerator.r, ModStyle.RoleModerator.g,
		ModStyle.RoleModerator.b, 0.45f);
	private static readonly Color TrackColor = new(1f, 1f, 1f, 0.10f);

	private const float MinWidth = 420f;
	private const float MaxWidth = 760f;
	private const float PadX = 30f;    // each side of the text
	private const float Height = 76f;
	private const float TopMargin = 18f;
	private const float Radius = 12f;
	private const float RimWidth = 1.5f;
	private const float AppearSeconds = 0.3f;
	private const float DepartSeconds = 0.2f;
	private const float SlidePx = 16f;
	private const float DotSize = 9f;
	private const float DotGap = 10f;
	private const float PulseSeconds = 1.8f;
	private const float CapHeight = 22f;
	private const float CapFontSize = 14f;
	private const float CapGap = 8f;
	private const float FontSize = 19f;
	private const float HintFontSize = 15f;
	// Each line sits centred in its own row, so its nudge constants are independent of the other line.
	private const float RowHeight = 28f;
	private const float LineCentreFromTop = 26f;
	private const float HintCentreFromTop = 53f;
	private const float BarHeight = 3f;
	private const float BarBottom = 6f;
	private const float BarFadeSeconds = 0.12f;

	private static HandoverBanner? instance;

	private RectTransform rect = null!;
	private CanvasGroup group = null!;
	private RectTransform lineRow = null!;
	private RoundedBoxGraphic dot = null!;
	private TextMeshProUGUI line = null!;
	private RectTransform hintRow = null!;
	private TextMeshProUGUI hint = null!;
	private OverlayKeyCap cap = null!;
	private RectTransform track = null!;
	private CanvasGroup trackGroup = null!;
	private RectTransform holdFill = null!;
	private Role role;
	private bool shown;
	private float appear;
	private float held;
	private float barAlpha;

	internal static void Init()
	{
		// Init is idempotent: a second call finds the instance and builds nothing.
		if (instance != null) return;

		// HideAndDontSave and DontDestroyOnLoad keep the banner alive across scene loads and out
		// of the hierarchy.
		var root = new GameObject("SharePermissionsHandoverBanner") { hideFlags = HideFlags.HideAndDontSave };
		DontDestroyOnLoad(root);
		OverlayFont.RegisterOwnRoot(root.transform);

		var canvas = root.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = SortingOrder;

		var scaler = root.AddComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920, 1080);
		// A match of 1 scales by screen height alone against the 1080 reference.
		scaler.matchWidthOrHeight = 1f;

		instance = root.AddComponent<HandoverBanner>();
		instance.Build(root.transform);
	}

	private void Build(Transform parent)
	{
		// Anchored by the top edge and centred, so the one line can change the width without
		// moving the top or centre.
		var self = new GameObject("Banner", typeof(RectTransform), typeof(CanvasGroup));
		rect = (RectTransform)self.transform;
		rect.SetParent(parent, false);
		rect.anchorMin = new Vector2(0.5f, 1f);
		rect.anchorMax = new Vector2(0.5f, 1f);
		rect.pivot = new Vector2(0.5f, 1f);
		rect.sizeDelta = new Vector2(MinWidth, Height);
		rect.anchoredPosition = new Vector2(0, -TopMargin);
		group = self.GetComponent<CanvasGroup>();

		// Backing ends RimWidth shorter than the rim on every side, so the border sits inside the rim.
		var rim = NewBox(rect, "Rim", Radius);
		Stretch(rim.rectTransform, Vector2.zero, Vector2.zero);
		rim.color = RimColor;
		var backing = NewBox(rect, "Backing", Radius - RimWidth);
		Stretch(backing.rectTransform, new Vector2(RimWidth, RimWidth), new Vector2(-RimWidth, -RimWidth));
		backing.color = BackingColor;

		// The line sits higher, carrying the pulsing dot. The hint sits lower, with the key cap beside it.
		lineRow = NewRow(rect, "LineRow", LineCentreFromTop);
		dot = NewBox(lineRow, "Dot", DotSize / 2f);
		PinLeft(dot.rectTransform);
		dot.rectTransform.sizeDelta = new Vector2(DotSize, DotSize);
		dot.color = ModStyle.RoleModerator;
		line = NewLabel(lineRow, "Line", FontSize);
		PinLeft(line.rectTransform);

		hintRow = NewRow(rect, "HintRow", HintCentreFromTop);
		cap = OverlayKeyCap.Build(hintRow, CapHeight, CapFontSize, 7f, 5f);
		hint = NewLabel(hintRow, "Hint", HintFontSize);
		PinLeft(hint.rectTransform);

		// The bar fills while the player's own cancel key is held.
		var trackObj = new GameObject("HoldTrack", typeof(RectTransform), typeof(CanvasGroup));
		track = (RectTransform)trackObj.transform;
		track.SetParent(rect, false);
		track.anchorMin = new Vector2(0f, 0f);
		track.anchorMax = new Vector2(1f, 0f);
		track.pivot = new Vector2(0f, 0f);
		// The track is inset 16 px on each side (SlidePx on the left, the literal 16 on the right)
		// and sits 6 px above the bottom edge.
		track.offsetMin = new Vector2(SlidePx, BarBottom);
		track.offsetMax = new Vector2(-16f, BarBottom + BarHeight);
		trackGroup = trackObj.GetComponent<CanvasGroup>();
		trackGroup.alpha = 0f;
		var trackImage = NewBox(track, "Track", RimWidth);
		Stretch(trackImage.rectTransform, Vector2.zero, Vector2.zero);
		trackImage.color = TrackColor;
		var fill = NewBox(track, "Fill", RimWidth);
		holdFill = fill.rectTransform;
		holdFill.anchorMin = new Vector2(0f, 0f);
		holdFill.anchorMax = new Vector2(0f, 1f);
		holdFill.pivot = new Vector2(0f, 0.5f);
		// The fill starts at zero width and grows rightwards from the track's left edge, because
		// its anchors and pivot are at x 0.
		holdFill.sizeDelta = Vector2.zero;
		holdFill.anchoredPosition = Vector2.zero;
		fill.color = ModStyle.SevBan;
		holdFill.gameObject.SetActive(false);

		// Built inactive. Only Show activates it.
		self.SetActive(false);
	}

	private static RectTransform NewRow(RectTransform parent, string name, float centreFromTop)
	{
		var obj = new GameObject(name, typeof(RectTransform));
		var r = (RectTransform)obj.transform;
		r.SetParent(parent, false);
		r.anchorMin = new Vector2(0.5f, 1f);
		r.anchorMax = new Vector2(0.5f, 1f);
		r.pivot = new Vector2(0.5f, 0.5f);
		r.sizeDelta = new Vector2(0f, RowHeight);
		r.anchoredPosition = new Vector2(0f, -centreFromTop);
		return r;
	}

	private static RoundedBoxGraphic NewBox(RectTransform parent, string name, float radius)
	{
		var obj = new GameObject(name, typeof(RectTransform), typeof(RoundedBoxGraphic));
		obj.transform.SetParent(parent, false);
		var box = obj.GetComponent<RoundedBoxGraphic>();
		box.Radius = radius;
		box.raycastTarget = false;
		return box;
	}

	private static TextMeshProUGUI NewLabel(RectTransform parent, string name, float fontSize)
	{
		var obj = new GameObject(name, typeof(RectTransform));
		obj.transform.SetParent(parent, false);
		var label = obj.AddComponent<TextMeshProUGUI>();
		label.fontSize = fontSize;
		label.color = ModStyle.ToastText;
		label.alignment = TextAlignmentOptions.Left;
		label.richText = true;
		ModStyle.ConfigureSingleLineEllipsis(label);
		label.raycastTarget = false;
		return label;
	}

	/// Left-middle anchoring for a child of a <see cref="NewRow"/>.
	private static void PinLeft(RectTransform r)
	{
		r.anchorMin = new Vector2(0f, 0.5f);
		r.anchorMax = new Vector2(0f, 0.5f);
		r.pivot = new Vector2(0f, 0.5f);
	}

	private static void Stretch(RectTransform r, Vector2 offsetMin, Vector2 offsetMax)
	{
		r.anchorMin = Vector2.zero;
		r.anchorMax = Vector2.one;
		r.offsetMin = offsetMin;
		r.offsetMax = offsetMax;
	}

	/// Applies the overlay font, re-applied on each font generation step.
	private static void ApplyFont(TextMeshProUGUI label, TMP_FontAsset font)
	{
		label.font = font;
		label.ForceMeshUpdate(true, true);
	}

	private enum Role { None, Outgoing, Incoming }

	/// Which hand-over demands attention right now, if any - re-evaluated every frame.
	private static Role Wanted()
	{
		// Outgoing is checked first, so it wins if both flags are ever set.
		if (HostHandover.IsWaitingForLevelEnd) return Role.Outgoing;
		if (HostHandover.IsIncomingAtLevelEnd) return Role.Incoming;
		return Role.None;
	}

	/// <summary>
	/// Starts at -1 so the first Update sees a different generation and applies the font.
	/// </summary>
	private int fontGeneration = -1;

	/// The name the banner last wrote, which may arrive after Show and would otherwise be missed.
	private string writtenName = "";

	/// What the banner last wrote, so a change of role, language or key rewrites the text.
	private Role writtenRole;
	private Language writtenLanguage;
	private KeyCode writtenKey;

	private void Update()
	{
		OverlayFont.Pump();
		if (OverlayFont.Generation != fontGeneration)
		{
			fontGeneration = OverlayFont.Generation;
			var font = OverlayFont.Font;
			if (font != null)
			{
				ApplyFont(line, font);
				ApplyFont(hint, font);
				cap.ApplyFont(font);
				// Widths are measured with GetPreferredValues, so a new font needs a fresh layout.
				if (shown) Write();
			}
		}

		var want = Wanted();
		if (want == Role.None)
		{
			// Only shown is cleared. The role and text stay so the banner can fade out with its
			// last content.
			if (shown) shown = false;   // departs
		}
		else if (!shown || want != role)
			Show(want);

		float dt = Time.unscaledDeltaTime;
		// Unscaled time keeps the fade running when timeScale is 0. It takes 0.3 s to appear and
		// 0.2 s to depart.
		appear = Mathf.MoveTowards(appear, shown ? 1f : 0f, dt / (shown ? AppearSeconds : DepartSeconds));
		// Cubic ease-out. At appear 0.5, eased is 0.875, so y = -18 + 16 * 0.125 = -16. The banner
		// slides down from -2 to -18.
		float eased = 1f - (1f - appear) * (1f - appear) * (1f - appear);
		group.alpha = appear;
		rect.anchoredPosition = new Vector2(0f, -TopMargin + SlidePx * (1f - eased));
		// Once the banner has fully faded it is deactivated, and the rest of the frame is skipped.
		if (!shown && appear <= 0f)
		{
			if (rect.gameObject.activeSelf) rect.gameObject.SetActive(false);
			return;
		}

		// The dot pulses once every PulseSeconds.
		float pulse = 0.5f + 0.5f * Mathf.Cos(Time.unscaledTime * (2f * Mathf.PI / PulseSeconds));
		dot.color = new Color(ModStyle.RoleModerator.r, ModStyle.RoleModerator.g, ModStyle.RoleModerator.b,
			0.35f + 0.65f * pulse);
		// While departing, only the dot animates. The text is frozen and the hold is not polled.
		if (!shown) return;

		// Rewrites when the role, language, key or name changes - the name can resolve after the
		// banner has shown.
		if (role != writtenRole || Loc.Current != writtenLanguage
			|| ModConfig.Voice1on1DeclineKey.Value != writtenKey || NameFor(role) != writtenName)
			Write();

		// Only the outgoing host can cancel by holding the key.
		if (role == Role.Outgoing) PollHold(dt);
	}

	private static string NameFor(Role r) => r switch
	{
		Role.Incoming => HostHandover.IncomingFromName,
		Role.Outgoing => HostHandover.ArmedTargetName,
		_ => ""
	};

	/// Arms the banner for <paramref name="want"/>: the departed state is re-activated either way, so
	/// it can never sit parked inactive while shown.
	private void Show(Role want)
	{
		role = want;
		shown = true;
		ResetHold();
		// appear resets only when the banner was inactive. A role change while visible, or a
		// return during a fade-out, continues from the current value without sliding in again.
		if (!rect.gameObject.activeSelf)
		{
			appear = 0f;
			rect.gameObject.SetActive(true);
		}
		Write();
	}

	/// The line and the hint depend on the role. Each sits centred in its own row, and a row is only as
	/// wide as the text plus, on the hint row, the key cap.
	private void Write()
	{
		writtenRole = role;
		writtenLanguage = Loc.Current;
		writtenKey = ModConfig.Voice1on1DeclineKey.Value;
		writtenName = NameFor(role);

		// 760 - 2 * 30 = 700 px for the text.
		const float maxNameWidth = MaxWidth - 2f * PadX;
		string core, hintText;
		bool holding = false;
		if (role == Role.Incoming)
		{
			core = Loc.T("You become the host at the next level change");
			string hex = ModerationActions.CallerHex(HostHandover.IncomingFromActor);
			hintText = MenuUiHelpers.FitNameToRow(hint,
				n => "<color=#9aa4ad>" + Loc.T("Offered by {0}", "<color=" + hex + ">" + n + "</color>") + "</color>",
				writtenName, maxNameWidth);
		}
		else
		{
			core = MenuUiHelpers.FitNameToRow(line,
				n => Loc.T("Hand-over to {0} at the next level change", "<color=#66b2ff>" + n + "</color>"),
				writtenName, maxNameWidth - DotSize - DotGap);
			// Read live, not at arm time: the player may bind the key while armed. Unbound shows the
			// host-side cancel instead.
			holding = writtenKey != KeyCode.None;
			string how = holding ? Loc.T("Hold to cancel") : Loc.T("Cancel it on any member page");
			hintText = "<color=#9aa4ad>" + how + "</color>";
		}
		line.text = core;

		// The line's row is sized to the text (+2 px: the extents are fractional).
		float coreWidth = line.GetPreferredValues(core).x + 2f;
		line.rectTransform.sizeDelta = new Vector2(coreWidth, RowHeight);
		dot.rectTransform.anchoredPosition = new Vector2(0f, 0f);
		line.rectTransform.anchoredPosition = new Vector2(DotGap + DotSize, 0f);
		// lineWidth covers the dot, the gap and the text, and is used for the row and the banner
		// width.
		float lineWidth = DotGap + DotSize + coreWidth;
		lineRow.sizeDelta = new Vector2(lineWidth, RowHeight);

		cap.SetActive(holding);
		float capWidth = holding ? cap.Write(InvitePrompt.KeyName(writtenKey)) : 0f;

		hint.text = hintText;
		float hintWidth = hint.GetPreferredValues(hintText).x + 2f;
		float contentWidth = holding ? capWidth + CapGap + hintWidth : hintWidth;
		float hintInset = 0f;
		if (holding)
		{
			cap.SetFace(OverlayKeyCap.Face);
			cap.Place(0f, 0f);
			hintInset = capWidth + CapGap;
		}
		hint.rectTransform.sizeDelta = new Vector2(hintWidth, LineCentreFromTop);
		hint.rectTransform.anchoredPosition = new Vector2(hintInset, 0f);
		hintRow.sizeDelta = new Vector2(hintInset + hintWidth, RowHeight);
		// Example: a 300 px line gives 300 + 60 = 360, which is clamped up to 420. Any total is
		// capped at 760.
		float width = Mathf.Clamp(Mathf.Max(lineWidth, contentWidth) + 2f * PadX, MinWidth, MaxWidth);
		rect.sizeDelta = new Vector2(width, Height);
	}

	private void ResetHold()
	{
		held = 0f;
		barAlpha = 0f;
		trackGroup.alpha = 0f;
		holdFill.gameObject.SetActive(false);
		cap.SetFace(OverlayKeyCap.Face);
	}

	/// Reads the key and drives the bar and the cap: a full second of hold cancels the hand-over, and
	/// the fill drains back when the key goes up.
	private void PollHold(float dt)
	{
		KeyCode key = ModConfig.Voice1on1DeclineKey.Value;
		// The key counts only when no text field, key-rebind row or other prompt is using it, so a
		// shared key does not cancel by accident.
		bool keyDown = key != KeyCode.None && Input.GetKey(key)
			&& !InvitePrompt.IsTyping()
			&& !SettingsPanelController.AnyKeyRowListening
			&& !InvitePrompt.Active && !HandoverPrompt.Active;
		// The fill drains three times faster than it fills: 0.6 s of hold drains in 0.2 s.
		held = keyDown ? held + dt : Mathf.Max(0f, held - dt * DrainRate);
		// The key must still be down when the threshold is reached. Draining never cancels.
		if (keyDown && held >= HoldSeconds)
		{
			// Reset first, so the bar and cap are back to rest when the banner departs.
			ResetHold();
			HostHandover.CancelArmed();   // the banner clears itself next frame
			return;
		}

		float fill = Mathf.Clamp01(held / HoldSeconds);
		barAlpha = Mathf.MoveTowards(barAlpha, held > 0f ? 1f : 0f, dt / BarFadeSeconds);
		trackGroup.alpha = barAlpha;
		float width = track.rect.width * fill;
		// Fills under 3 px are hidden. 3 px is twice the fill's 1.5 px corner radius.
		bool engaged = width >= 3f;
		if (holdFill.gameObject.activeSelf != engaged) holdFill.gameObject.SetActive(engaged);
		if (engaged) holdFill.sizeDelta = new Vector2(width, 0f);

		// The cap face shifts from its normal colour to SevBan as the fill approaches full.
		cap.SetFace(Color.Lerp(OverlayKeyCap.Face, ModStyle.SevBan, fill));
	}
}
