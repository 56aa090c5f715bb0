/*
 * Builds the notes part of a player's popup: a heading with the note count, then, with the Notes
 * permission, tag chips, a text field and an add button, then one clickable card per stored note.
 * Clicking a card or its X closes the popup and opens a note page or a delete prompt. Each of
 * these receives a callback that reopens the popup at its earlier scroll position. An edit is
 * stored as a delete of the old note followed by a fresh add, and both steps go to the local store
 * first and then through NotesSync or a command to the host. The static noteDraft links the add
 * field's change callback to the add action. NoteTagStyle supplies each tag's label and colour to
 * both the chips and the note text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using Photon.Realtime;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Net.Commands;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using UnityEngine;
using UnityEngine.UI;
using ModStyle = SharePermissions.UI.ModStyle;

namespace SharePermissions.UI
{
	internal static class NotesSection
	{
		/// <summary>
		/// Serves as the height of both the card button and the X button, and as the card's minimum
		/// height; the X itself is 22 wide.
		/// </summary>
		private const float DeleteWidth = 24f;

		// Tag chips sit in a grid; ChipGrid pitches its columns off the page that holds it.
		private const float ChipCellHeight = 20f;
		private const float ChipFont = 12f;
		private const int ChipColumns = 3;

		/// <summary>
		/// Used here for the counter colours, for rejecting over-long tagged notes, and in
		/// messages; shortening of untagged text is left to the store and reported via
		/// PlayerNotesCore.ExceedsMaxText.
		/// </summary>
		private const int MaxTextLength = 200;
		/// <summary>
		/// Only appears in the "target-full" message; NotesStore.TryAddLocal decides when a player
		/// is full.
		/// </summary>
		private const int MaxNotesPerPlayer = 20;

		// The note being typed in the add field; cleared whenever the section is built.
		private static string noteDraft = "";

		/// <summary>
		/// Returns the heading row, or null when there is no Steam ID. When reopen is null,
		/// Reopener yields null, so actions close the popup without reopening it.
		/// </summary>
		internal static KitScrollRow Build(KitPopupPage sub, Action closeSub, string playerName,
			string steamId, Action reopen = null)
		{
			// Reads the scroll offset and the at-end flag when called. Every caller calls it
			// before closeSub, so the captured position is the one the user was looking at.
			static Action Reopener(KitPopupPage sub, Action reopen)
			{
				if (reopen == null) return null;
				var scroll = sub.scrollView;
				float offset = scroll != null ? scroll.scrollOffset : 0f;
				bool atEnd = scroll == null || scroll.atEnd;
				return () => MenuUiHelpers.OpenAgainAt(offset, atEnd, reopen);
			}

			// Clears text left over from an earlier build so it cannot be added from this one.
			noteDraft = "";
			if (string.IsNullOrEmpty(steamId))
			{
				MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Notes need a resolved Steam ID")));
				return null;
			}

			var notes = NotesStore.For(steamId);
			// Empty when the local ID is unknown; the ownership checks require a non-empty ID, so
			// an empty author never counts as a match.
			string mySteamId = ModerationActions.LocalSteamId ?? "";
			bool mayNotes = ModerationActions.LocalMay(ModeratorCaps.Notes);
			MenuUiHelpers.AddLabel(sub, "<size=115%>" + Loc.T("Notes ({0})", notes.Count) + "</size>", out KitScrollRow heading);

			if (mayNotes)
			{
				// After the first add the popup is closing, so this flag makes a second click or
				// submit from the same build do nothing.
				bool addDone = false;
				Action<NoteTag> add = tag =>
				{
					if (addDone) return;
					// Only tagged notes are refused when too long. For example, a composed stored
					// length of 215 gives over = 15 and the message "15 characters over". Untagged
					// notes go to the store unchecked.
					if (tag != NoteTag.None)
					{
						int over = PlayerNotesCore.StoredLength(NoteTagsCore.Compose(tag, noteDraft)) - MaxTextLength;
						if (over > 0)
						{
							NotificationCenter.EnqueueReply(
								Loc.T("Too long for a tag - {0} characters over", over), ModStyle.SevInfo);
							return;
						}
					}
					addDone = true;
					TryAdd(steamId, playerName, NoteTagsCore.Compose(tag, noteDraft), false);
					noteDraft = "";
					var back = Reopener(sub, reopen);
					closeSub();
					back?.Invoke();
				};
				// Unlike the edit page, a chip here adds the note at once with that tag and the
				// current draft; None means no chip starts highlighted.
				AddTagChips(sub, NoteTag.None, add);
				sub.AddElementToScrollView(_ =>
				{
					KitInputField field = null;
					// The field is assigned only after creation, so the change callback checks for
					// null before updating the counter label.
					field = MenuKit.CreateREPOInputField(Counter(""),
						v =>
						{
							noteDraft = v ?? "";
							if (field != null) field.labelTMP.text = Counter(noteDraft);
						}, _, default(Vector2), false,
						Loc.T("add a note"), "");
					field.labelTMP.richText = true;
					field.labelTMP.fontSize = 14f;
					field.onSubmit = () =>
					{
						// Enter on a blank draft does nothing, while the button below always calls
						// add, leaving an empty draft to the store's "empty" reason.
						if (!string.IsNullOrWhiteSpace(noteDraft)) add(NoteTag.None);
					};
					return field.rectTransform;
				}, 4f, 0f);
				MenuUiHelpers.AddScrollViewButton(sub, Loc.T("Add note"), () => add(NoteTag.None));
			}

			if (!mayNotes) MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Adding or deleting notes needs the Notes permission from the host")));
			else if (notes.Exists(n => Deletable(n, mayNotes, mySteamId)))
				MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Click a note for details or to edit your own. X deletes it.")));
			else if (notes.Count > 0) MenuUiHelpers.AddLabel(sub, Hint(Loc.T("Click a note for details.")));
			foreach (var note in notes)
			{
				// Editing needs authorship plus permission, but deleting also works for the host
				// on anyone's note, so a card can be deletable without being editable.
				bool mine = mySteamId.Length > 0 && note.AuthorSteamId == mySteamId;
				bool deletable = Deletable(note, mayNotes, mySteamId);
				var open = new Action(() =>
				{
					var back = Reopener(sub, reopen);
					closeSub();
					OpenNotePage(note, playerName, mine && mayNotes, deletable, back);
				});
				var delete = new Action(() =>
				{
					var back = Reopener(sub, reopen);
					closeSub();
					ConfirmDelete(note, playerName, back);
				});
				AddCard(sub, note, mine, deletable, open, delete);
			}
			return heading;
		}

		/// <summary>
		/// Requires Notes permission; the host may delete any note, and others only notes whose
		/// non-empty author ID equals their own.
		/// </summary>
		private static bool Deletable(PlayerNote note, bool mayNotes, string mySteamId) =>
			mayNotes && (SemiFunc.IsMasterClient() || (note.AuthorSteamId.Length > 0 && note.AuthorSteamId == mySteamId));

		/// One note as a clickable card - tag, text, and who wrote it with how long ago.
		private static void AddCard(KitPopupPage sub, PlayerNote note, bool mine, bool deletable, Action open, Action delete)
		{
			// Separates the tag stored at the start of the text from the body shown after it.
			var tag = NoteTagsCore.Split(note.Text, out var body);
			string author = note.AuthorName.Length > 0 ? note.AuthorName : Loc.T("unknown");
			string authorHtml = mine ? "<color=#66b2ff>" + author + " " + Loc.T("(you)") + "</color>" : author;
			string caption = NoteTagStyle.Lead(tag) + body + "  <size=75%><color=#9aa4ad>"
				+ authorHtml + " · " + ShortDate(note.CreatedUnix) + "</color></size>";
			sub.AddElementToScrollView(sv =>
			{
				var holder = new GameObject("Note Card", typeof(RectTransform)).GetComponent<RectTransform>();
				holder.SetParent(sv, false);
				holder.anchorMin = holder.anchorMax = holder.pivot = Vector2.zero;

				// 226 for the card, plus a 2 gap, plus the 22-wide X, fills the 250-wide holder.
				float width = 226f;
				var button = MenuKit.CreateREPOButton("", open, holder);
				var open2 = button.menuButton;
				if (open2 != null)
				{
					open2.customColors = true;
					open2.colorNormal = ModStyle.DimBody;
					open2.colorHover = ModStyle.ControlHover;
					open2.colorClick = AssetManager.instance != null ? AssetManager.instance.colorYellow : ModStyle.ControlHover;
				}
				button.labelTMP.enableAutoSizing = false;
				button.labelTMP.richText = true;
				button.labelTMP.fontSize = 14f;
				// The button is pinned to one row first, then SizeWrappedButton grows its height
				// to fit the wrapped caption; cardH never drops below one row.
				MenuUiHelpers.PinButtonSize(button, new Vector2(width, DeleteWidth));
				button.labelTMP.text = caption;
				MenuUiHelpers.SizeWrappedButton(button, caption, width);
				float cardH = Mathf.Max(DeleteWidth, button.rectTransform.sizeDelta.y);
				button.rectTransform.localPosition = Vector3.zero;
				holder.sizeDelta = new Vector2(250f, cardH);

				if (deletable)
				{
					var del = MenuKit.CreateREPOButton("", delete, holder);
					var delSize = new Vector2(22f, DeleteWidth);
					if (del.menuButton != null)
					{
						del.menuButton.customColors = true;
						del.menuButton.colorNormal = DeleteRest;
						del.menuButton.colorHover = ModStyle.SevBan;
						del.menuButton.colorClick = ModStyle.SevBan;
					}
					var tmp = del.labelTMP;
					tmp.enableAutoSizing = false;
					tmp.fontSize = 14f;
					tmp.margin = Vector4.zero;
					tmp.alignment = TMPro.TextAlignmentOptions.Center;
					tmp.enableWordWrapping = false;
					tmp.overflowMode = TMPro.TextOverflowModes.Overflow;
					var tmpRt = tmp.rectTransform;
					tmpRt.anchorMin = tmpRt.anchorMax = tmpRt.pivot = Vector2.zero;
					tmpRt.sizeDelta = delSize;
					tmpRt.localPosition = Vector3.zero;
					MenuUiHelpers.PinButtonSize(del, delSize);
					tmp.text = "X";
					// Beside the card, level with its top edge.
					del.rectTransform.localPosition = new Vector3(width + 2f, cardH - DeleteWidth, 0f);
				}
				return holder;
			}, 0f, 2f);
		}

		/// <summary>
		/// The same grey as #9aa4ad, the muted caption colour.
		/// </summary>
		private static readonly Color DeleteRest = new Color(0.604f, 0.643f, 0.678f);

		/// One note's page: the tag, the full text, who wrote it and when, and its lobby when that's a name
		/// rather than an opaque ID.
		private static void OpenNotePage(PlayerNote note, string playerName, bool editable, bool deletable, Action back)
		{
			// Shared by Save and Delete so that only the first of them acts on this page.
			bool done = false;
			var page = MenuUiHelpers.CreatePage(Loc.T("Note"), () => back?.Invoke());
			MenuUiHelpers.AddLabel(page, "<size=115%>" + playerName + "</size>");

			var tag = NoteTagsCore.Split(note.Text, out var body);
			MenuUiHelpers.AddLabel(page, NoteTagStyle.Lead(tag) + "<color=#e6eaee>" + body + "</color>");

			string when = DateTimeOffset.FromUnixTimeSeconds(note.CreatedUnix).ToLocalTime()
				.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
			string author = note.AuthorName.Length > 0 ? note.AuthorName : Loc.T("unknown");
			string info = Loc.T("by {0}", author) + "\n" + when;
			// The lobby line is skipped when the name is empty or looks like an opaque room ID.
			if (note.LobbyName.Length > 0 && !PlayerNotesCore.LooksLikeOpaqueRoomName(note.LobbyName))
				info += "\n" + Loc.T("Lobby: {0}", note.LobbyName);
			MenuUiHelpers.AddLabel(page, "<size=75%><color=#9aa4ad>" + info + "</color></size>");

			if (editable)
			{
				// editTag and draft hold the working copy, while tag and body keep the originals
				// to detect an unchanged save.
				var editTag = tag;
				string draft = body;
				ChipGrid chips = null;
				KitInputField field = null;
				string Prompt() => Counter(NoteTagsCore.Compose(editTag, draft));
				void Pick(NoteTag picked)
				{
					// Clicking the chip that is already selected clears the tag, and any other
					// chip replaces it. Picking here only repaints the chips and updates the
					// counter; it does not save.
					editTag = picked == editTag ? NoteTag.None : picked;
					if (chips != null) Paint(chips, editTag);
					if (field != null) field.labelTMP.text = Prompt();
				}
				void Save()
				{
					if (done) return;
					// If the text comes out empty, done stays false and the page stays open, so
					// the user can fix the text and save again.
					var text = PlayerNotesCore.SanitizeText(NoteTagsCore.Compose(editTag, draft));
					if (text.Length == 0)
					{
						NotificationCenter.EnqueueReply(Loc.T("Note not saved - it is empty"), ModStyle.SevInfo);
						return;
					}
					done = true;
					// The note may have been removed while the page was open, for example by a
					// tombstone from elsewhere; then nothing is re-added.
					if (NotesStore.Find(note.Id) == null)
					{
						NotificationCenter.EnqueueReply(Loc.T("That note was deleted"), ModStyle.SevInfo);
						MenuUiHelpers.ClosePage(page, null);
						back?.Invoke();
						return;
					}
					var savedTag = NoteTagsCore.Split(text, out var savedBody);
					// Compares after sanitizing, so an edit that changes nothing in the stored
					// text just closes the page.
					if (savedTag == tag && savedBody == body)
					{
						MenuUiHelpers.ClosePage(page, null);
						back?.Invoke();
						return;
					}
					// Tombstone the old note, then add the new one.
					DeleteEverywhere(note.Id);
					// Keeps the note's original lobby, and edited = true selects the "saved"
					// wording in the messages.
					TryAdd(note.TargetSteamId, playerName, NoteTagsCore.Compose(editTag, draft), true, note.LobbyName);
					MenuUiHelpers.ClosePage(page, null);
					back?.Invoke();
				}
				MenuUiHelpers.AddLabel(page, "<size=115%>" + Loc.T("Edit") + "</size>");
				chips = AddTagChips(page, editTag, Pick);
				page.AddElementToScrollView(_ =>
				{
					field = MenuKit.CreateREPOInputField(Prompt(), v =>
					{
						draft = v ?? "";
						if (field != null) field.labelTMP.text = Prompt();
					}, _, default(Vector2), false, Loc.T("add a note"), body);
					field.labelTMP.richText = true;
					field.labelTMP.fontSize = 14f;
					field.onSubmit = Save;
					return field.rectTransform;
				}, 4f, 0f);
				MenuUiHelpers.AddScrollViewButton(page, "<color=#66b2ff>" + Loc.T("Save") + "</color>",
					Save, b => b.labelTMP.richText = true);
			}

			// The page closes before the prompt opens, and back is passed on, so both answers
			// return to the popup.
			if (deletable) MenuUiHelpers.AddScrollViewButton(page, "<color=#ef5350>" + Loc.T("Delete note") + "</color>", () =>
			{
				if (done) return;
				done = true;
				MenuUiHelpers.ClosePage(page, null);
				ConfirmDelete(note, playerName, back);
			}, b => b.labelTMP.richText = true);
			MenuUiHelpers.OpenPage(page);
		}

		private static void ConfirmDelete(PlayerNote note, string playerName, Action back)
		{
			// "No" also invokes back, so the popup reopens whichever option is chosen.
			MenuUiHelpers.ShowTwoOptionPopup(Loc.T("Delete note"), ModStyle.ConfirmDanger,
				Loc.T("Delete this note about {0}?", playerName), () =>
				{
					DeleteEverywhere(note.Id);
					back?.Invoke();
				}, back, Loc.T("Yes"), Loc.T("No"));
		}

		/// Drop a note locally and tell every other client to drop it too.
		private static void DeleteEverywhere(string id)
		{
			NotesStore.Delete(id);
			// The host sends the tombstone out itself; a client sends a NoteDelete command to the
			// master client only.
			if (SemiFunc.IsMasterClient()) NotesSync.BroadcastTombstone(id);
			else CommandSender.Send("NoteDelete", new object[] { id }, ReceiverGroup.MasterClient);
		}

		/// Save one note. Adding and editing reach the network the same way - as an ordinary add.
		private static void TryAdd(string steamId, string playerName, string rawText, bool edited,
			string lobbyName = null)
		{
			// New notes take the current lobby label, while edits pass in the old note's lobby.
			lobbyName ??= GrantTokenCommand.CurrentLobbyLabel();
			string who = MenuUiHelpers.SanitizePlayerName(PhotonNetwork.LocalPlayer?.NickName, "unknown");
			// Checked on the raw text before storing, only to choose the "shortened" wording.
			bool longer = PlayerNotesCore.ExceedsMaxText(rawText);
			// The author ID falls back to "0" when the local Steam ID is unknown.
			if (NotesStore.TryAddLocal(steamId, rawText, ModerationActions.LocalSteamId ?? "0",
				    who, lobbyName, out var added, out string reason))
			{
				// The host forwards the new note to everyone; a client hands it to the host.
				if (SemiFunc.IsMasterClient()) NotesSync.ForwardNew(new List<PlayerNote> { added }, new List<string>(), -1);
				else NotesSync.SendOneToHost(added);
				NotificationCenter.EnqueueReply(edited
					? (longer ? Loc.T("Note saved - shortened to {0} characters", MaxTextLength) : Loc.T("Note saved"))
					: (longer ? Loc.T("Note added - shortened to {0} characters", MaxTextLength) : Loc.T("Note added")), ModStyle.SevInfo);
			}
			else if (reason == "target-full")
				NotificationCenter.EnqueueReply(Loc.T("Note not added - {0} already has {1} notes", playerName,
					MaxNotesPerPlayer), ModStyle.SevInfo);
			else if (reason == "empty")
				NotificationCenter.EnqueueReply(edited ? Loc.T("Note not saved - it is empty") : Loc.T("Note not added - it is empty"), ModStyle.SevInfo);
		}

		/// "today", then "yesterday", then "3d ago", then the date - the age is almost always what's being
		/// asked, and the date is still there when it isn't.
		internal static string ShortDate(long createdUnix)
		{
			// Compares local calendar days, not 24-hour spans: a note from 23:50 yesterday is
			// "yesterday" at 00:10. A future timestamp gives a negative count and shows "today".
			var when = DateTimeOffset.FromUnixTimeSeconds(createdUnix).ToLocalTime().Date;
			int days = (DateTime.Now.Date - when).Days;
			if (days <= 0) return Loc.T("today");
			if (days == 1) return Loc.T("yesterday");
			if (days < 7) return Loc.T("{0}d ago", days);
			return when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}

		/// Running length, amber/red as it nears the cap. Counted tag and all, so the number matches what
		/// the note will actually store.
		private static string Counter(string text)
		{
			// With a cap of 200, a length of 185 is amber (over 180), 201 is red, and 180 stays
			// grey.
			int n = PlayerNotesCore.StoredLength(text);
			string color = n > MaxTextLength ? "#ef5350"
				: n > MaxTextLength - 20 ? "#ffa726" : "#6f7d88";
			return $"<size=75%><color={color}>{n}/{MaxTextLength}</color></size>";
		}

		private static string Hint(string text) => "<size=75%><color=#6f7d88>" + text + "</color></size>";

		/// <summary>
		/// Returns the grid assigned inside the builder callback; the result is null if that
		/// callback has not run by the time this returns.
		/// </summary>
		private static ChipGrid AddTagChips(KitPopupPage sub, NoteTag picked, Action<NoteTag> onPick)
		{
			ChipGrid grid = null;
			sub.AddElementToScrollView(sv =>
			{
				// Chip index i maps straight to NoteTagsCore.Offered[i], which is why Paint walks
				// the same array.
				grid = ChipGrid.Create(sv, 250f, ChipColumns, ChipCellHeight, ChipFont,
					NoteTagsCore.Offered.Length, i => onPick(NoteTagsCore.Offered[i]));
				Paint(grid, picked);
				return grid.rectTransform;
			}, 2f, 2f);
			return grid;
		}

		/// <summary>
		/// Sets every chip, marking only the one equal to picked, then lays the grid out again.
		/// </summary>
		private static void Paint(ChipGrid grid, NoteTag picked)
		{
			for (int i = 0; i < NoteTagsCore.Offered.Length; i++)
			{
				var tag = NoteTagsCore.Offered[i];
				grid.SetChip(i, NoteTagStyle.Label(tag), true, tag == picked, NoteTagStyle.Color(tag));
			}
			grid.Relayout();
		}
	}

	/// The note tags' one visual identity - the chips that pick one and the lines that show it both read
	/// <see cref="Hex"/>, so the same tag is never two different colours.
	internal static class NoteTagStyle
	{
		/// <summary>
		/// None and any unlisted tag get an empty label.
		/// </summary>
		internal static string Label(NoteTag tag) => tag switch
		{
			NoteTag.Good => Loc.T("Good"),
			NoteTag.Warning => Loc.T("Warning"),
			NoteTag.Toxic => Loc.T("Toxic"),
			NoteTag.Griefer => Loc.T("Griefer"),
			NoteTag.Cheater => Loc.T("Cheater"),
			_ => "",
		};

		/// <summary>
		/// None and any unlisted tag fall back to the muted caption grey.
		/// </summary>
		internal static string Hex(NoteTag tag) => tag switch
		{
			NoteTag.Good => "#66bb6a",
			NoteTag.Warning => "#e0b84d",
			NoteTag.Toxic => "#b57ae0",
			NoteTag.Griefer => "#ff7043",
			NoteTag.Cheater => "#ef5350",
			_ => "#9aa4ad",
		};

		/// <summary>
		/// Falls back to white if the hex string does not parse.
		/// </summary>
		internal static Color Color(NoteTag tag) =>
			ColorUtility.TryParseHtmlString(Hex(tag), out var c) ? c : UnityEngine.Color.white;

		/// The tag and a space, or nothing for a note without one.
		internal static string Lead(NoteTag tag) => tag == NoteTag.None ? "" : "<color=" + Hex(tag) + ">" + Label(tag) + "</color> ";
	}
}
