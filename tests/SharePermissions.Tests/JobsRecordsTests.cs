// Jobs 22-25 (Records), run through stubs/Host as players run them: the mod log, notes, recent
// players, and the members list with its member page. Alice hosts, Bob joins; where a job has a
// moderator path Alice first promotes Bob through her own member page (Access tab), as a host does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using SharePermissions.Core;
using SharePermissions.Players;
using Xunit;
using static SharePermissions.Tests.Steps;

namespace SharePermissions.Tests
{
    public class JobsRecordsTests
    {
        // Clicks the button whose caption holds this text (captions carry counts, pings, times).
        static string ClickHolding(Runner run, string who, string text)
        {
            var screen = Do(run, who + " screen");
            var caption = screen.Split('\n').Select(l => l.Trim())
                .Where(l => l.StartsWith("[", StringComparison.Ordinal) && l.EndsWith("]", StringComparison.Ordinal))
                .Select(l => l.Substring(1, l.Length - 2)).FirstOrDefault(c => c.Contains(text, StringComparison.Ordinal));
            Assert.True(caption != null, $"{who}: no button with \"{text}\"\n{screen}");
            Do(run, $"{who} click {caption}");
            return caption;
        }

        // Alice hosts, Bob joins; with promote, Alice grants Bob moderator access for good from his
        // member page and goes back to her panel.
        static Runner Lobby(bool promote)
        {
            var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            Do(run, "wait 3");
            Do(run, "Alice click Mod");
            if (!promote) return run;
            ClickHolding(run, "Alice", "Bob ");
            Do(run, "Alice click Access");
            Do(run, "Alice click Promote to moderator");
            Do(run, "Alice click Permanently");
            Do(run, "wait 1");
            Do(run, "Alice key Escape");
            Do(run, "frames 10");
            return run;
        }

        static string FileText(GameInstance inst, string name, bool orEmpty = false)
        {
            var path = Directory.GetFiles(inst.WorkFolder, name, SearchOption.AllDirectories).FirstOrDefault();
            if (path == null && orEmpty) return "";
            Assert.True(path != null, $"{inst.Name}: no file {name}");
            return File.ReadAllText(path);
        }

        // Points the mouse at the middle of a thing on the screen and clicks (or presses another
        // mouse button), as a player does: a text field takes the keys so, an icon button is pressed
        // so. rectOf picks the thing among the live components of the type, giving its RectTransform.
        static void PointAndClick(Runner run, string who, string type, Func<object, object> rectOf, string button = "Mouse0", float height = 0.5f)
        {
            var inst = run[who];
            var (x, y) = inst.Run(() =>
            {
                var find = inst.Type("UnityEngine.Object").GetMethods()
                    .First(mi => mi.Name == "FindObjectsOfType" && mi.IsGenericMethod && mi.GetParameters().Length == 0)
                    .MakeGenericMethod(inst.Type(type));
                var rect = ((Array)find.Invoke(null, null)).Cast<object>().Select(rectOf).FirstOrDefault(r => r != null)
                    ?? throw new InvalidOperationException($"{who}: no such {type} on the screen");
                var corners = Array.CreateInstance(inst.Type("UnityEngine.Vector3"), 4);
                rect.GetType().GetMethod("GetWorldCorners").Invoke(rect, new object[] { corners });
                float X(int i) => (float)Get(corners.GetValue(i), "x");
                float Y(int i) => (float)Get(corners.GetValue(i), "y");
                return ((X(0) + X(2)) / 2f, Y(0) + (Y(2) - Y(0)) * height);
            });
            var c = System.Globalization.CultureInfo.InvariantCulture;
            Do(run, $"{who} mouse {x.ToString(c)} {y.ToString(c)}");
            Do(run, $"{who} key {button}");
        }

        // Scrolls the open list down by clicking along its scroll bar (the list jumps to the spot)
        // until a button with this caption shows.
        static void ScrollTo(Runner run, string who, string caption)
        {
            for (int step = 0; step <= 20 && !Do(run, who + " screen").Contains("[" + caption + "]"); step++)
                PointAndClick(run, who, "MenuScrollBox", box => (bool)Get(Get(box, "gameObject"), "activeInHierarchy")
                    ? Get(box, "scrollBarBackground") : null, height: 1f - step / 20f);
        }

        static void FocusField(Runner run, string who, string placeholder) =>
            PointAndClick(run, who, "SharePermissions.UI.Kit.KitInputField", field =>
            {
                var input = Get(field, "inputStringSystem");
                return (string)Get(input, "placeholder") == placeholder ? Get(input, "maskRectTransform") : null;
            });

        // The action beside the note field (Add note, Save), pressed with the mouse.
        static void ClickNoteAction(Runner run, string who) =>
            PointAndClick(run, who, "SharePermissions.UI.Kit.KitInputField", field =>
            {
                if ((string)Get(Get(field, "inputStringSystem"), "placeholder") != "add a note") return null;
                var t = Get(field, "transform");
                return t.GetType().GetMethod("Find").Invoke(t, new object[] { "Side Slot" });
            });

        static object Get(object target, string name)
        {
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, all | System.Reflection.BindingFlags.DeclaredOnly);
                if (p != null) return p.GetValue(target);
                var f = t.GetField(name, all | System.Reflection.BindingFlags.DeclaredOnly);
                if (f != null) return f.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        // Job 22: the promotion's audit line is written on the host, kept in her history store and
        // forensic log, and mirrored to the new moderator, whose Mod log tab lists it, shows its
        // detail and searches it; the host's clearing empties the kept log, not the forensic one.
        [Fact]
        public void ModLogLineIsKeptAndMirroredToTheModerator()
        {
            using var run = Lobby(promote: true);

            string line = $"Moderator granted to Bob ({run["Bob"].SteamId}) by host";
            Assert.Contains(line, FileText(run["Alice"], "sharepermissions-history.jsonl"));
            Assert.Matches(@"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] " + Regex.Escape(line), FileText(run["Alice"], "sharepermissions.log"));

            Do(run, "Bob click Mod");
            ClickHolding(run, "Bob", "Mod log");
            var log = Do(run, "Bob screen");
            Assert.Contains("Access Granted - Bob", log);

            ClickHolding(run, "Bob", "Access Granted - Bob");
            var detail = Do(run, "Bob screen");
            Assert.Contains(run["Bob"].SteamId.ToString(), detail);
            Assert.Contains("[Copy]", detail);

            Do(run, "Bob click < Back");
            FocusField(run, "Bob", "Search: name, id, action");
            Do(run, "Bob type kick");
            var searched = Do(run, "Bob screen");
            Assert.Contains("No matching events.", searched);
            Assert.DoesNotContain("Access Granted - Bob", searched);

            // The host clears the mod log (Settings, Alerts): the kept log goes, the forensic log stays.
            Do(run, "Alice click Settings");
            Do(run, "Alice click Alerts");
            ScrollTo(run, "Alice", "Clear the mod log");
            Do(run, "Alice click Clear the mod log");
            Do(run, "Alice click Delete");
            Assert.Contains("Mod log cleared. The forensic log is kept.", Do(run, "Alice screen"));
            Do(run, "Alice click Mod");
            Assert.Contains("[Mod log (0)]", Do(run, "Alice screen"));
            Assert.DoesNotContain(line, FileText(run["Alice"], "sharepermissions-history.jsonl", orEmpty: true));
            Assert.Contains(line, FileText(run["Alice"], "sharepermissions.log"));
        }
        // Job 23: the moderator writes a tagged note on the host's member page; it is sent to the
        // host (NotesUpload), who keeps it in her notes file and lists it on her Notes tab; her
        // deletion on the player's notes page reaches the moderator's copy (tombstone).
        [Fact]
        public void ModeratorsNoteReachesTheHostsNotesTab()
        {
            using var run = Lobby(promote: true);

            Do(run, "Bob click Mod");
            ClickHolding(run, "Bob", "Alice ");
            ClickHolding(run, "Bob", "Notes (");
            Do(run, "Bob click Warning");
            FocusField(run, "Bob", "add a note");
            Do(run, "Bob type camps the exit");
            ClickNoteAction(run, "Bob");
            Assert.Contains("Note added", Do(run, "Bob screen"));
            Do(run, "wait 1");

            Assert.Contains("I3dhcm5pbmcgY2FtcHMgdGhlIGV4aXQ=", FileText(run["Alice"], "SharePermissions.Notes.json")); // "#warning camps the exit"
            ClickHolding(run, "Alice", "Notes (1");
            var notes = Do(run, "Alice screen");
            Assert.Contains("camps the exit", notes);
            Assert.Contains("Warning", notes);
            string stored = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("#warning camps the exit"));
            Assert.Contains(stored, FileText(run["Bob"], "SharePermissions.Notes.json"));

            // The host deletes it on the player's notes page; the deletion reaches the moderator.
            ClickHolding(run, "Alice", "camps the exit");
            Do(run, "Alice click X");
            Do(run, "Alice click Delete");
            Do(run, "wait 1");
            Assert.Contains("Note deleted", Do(run, "Alice screen"));
            Assert.DoesNotContain(stored, FileText(run["Bob"], "SharePermissions.Notes.json"));
            Do(run, "Bob key Escape");
            Assert.Contains("[Notes (0)]", Do(run, "Bob screen"));
        }
        // Job 23, the host's side: her note on a player is kept, and when he comes back the join
        // toast tells her how many notes she holds on him.
        [Fact]
        public void HostsNoteOnAPlayerShowsWhenHeJoinsAgain()
        {
            using var run = Lobby(promote: false);
            ClickHolding(run, "Alice", "Bob ");
            ClickHolding(run, "Alice", "Notes (");
            FocusField(run, "Alice", "add a note");
            Do(run, "Alice type kicked my dog");
            ClickNoteAction(run, "Alice");
            Do(run, "Alice key Escape");
            Do(run, "Bob leave");
            Do(run, "wait 3"); // back on the main menu
            Do(run, "Bob join Alice");
            Do(run, "wait 2");
            Assert.Contains("Bob joined - notes (1)", Do(run, "Alice screen"));
        }

        // Job 24: the host's client records the joiner on presence (file), lists him on the Recent
        // tab in the lobby, keeps him with his last-seen time after he leaves, a star set on his
        // profile shows on the row, and the search finds him by Steam id.
        [Fact]
        public void RecentPlayerIsRecordedStarredAndKeptAfterLeaving()
        {
            using var run = Lobby(promote: false);

            ClickHolding(run, "Alice", "Recent (1");
            Do(run, "Alice click Bob in lobby");
            var profile = Do(run, "Alice screen");
            Assert.Contains("sessions: 1", profile);
            Assert.Contains(run["Bob"].SteamId.ToString(), profile);
            PointAndClick(run, "Alice", "SharePermissions.UI.GlyphToggleIcon",
                icon => Get(Get(icon, "glyph"), "Name") as string == "Star" ? Get(icon, "transform") : null);
            Do(run, "Alice key Escape");
            Do(run, "frames 10");
            Do(run, "Bob leave");
            Do(run, "wait 2");

            var recent = Do(run, "Alice screen");
            Assert.Contains("[Bob Starred · Last seen today]", recent);
            FocusField(run, "Alice", "Search: name, id");
            Do(run, "Alice type 7656119800000000");
            Assert.Contains("[Bob Starred · Last seen today]", Do(run, "Alice screen"));
            Do(run, "Alice type 9");
            Assert.Contains("Nobody on the list matches.", Do(run, "Alice screen"));
            Assert.Contains(run["Bob"].SteamId.ToString(), FileText(run["Alice"], "SharePermissions.RecentPlayers.dat"));
        }
        // A members row (a live button whose caption starts with the player's name).
        static Func<object, object> RowOf(string name) => row =>
            Regex.Replace((string)Get(Get(row, "labelTMP"), "text"), "<[^>]*>", "").TrimStart().StartsWith(name + " ", StringComparison.Ordinal)
            && (bool)Get(Get(row, "gameObject"), "activeInHierarchy") ? Get(row, "transform") : null;

        // Job 25: in a level the moderator's members list shows each row's health, ping and role;
        // his middle mouse on the hurt host's row heals her (ReviveMember, run by the host), on her
        // dead row revives her, and the row opens her member page with its tabs; the host's middle
        // mouse on his dead row revives him, her right mouse on it watches him until her Esc.
        [Fact]
        public void MembersRowsShowHealthAndTheirKeysHealAndSpectate()
        {
            using var run = Lobby(promote: true);
            Do(run, "Alice key Escape");
            Do(run, "Alice level level");
            Do(run, "Alice hurt 40");
            Do(run, "Bob key Escape");
            Do(run, "Bob click Mod");
            var members = Do(run, "Bob screen");
            Assert.Contains("[Alice 60 Host]", members);
            Assert.Matches(@"\[Bob 100 \d+ ms \(you\) Moderator\]", members);

            PointAndClick(run, "Bob", "SharePermissions.UI.Kit.KitButton", RowOf("Alice"), "Mouse2");
            Do(run, "wait 1");
            Assert.Contains("player 1 Alice (" + run["Alice"].SteamId + ") health 100/100", Do(run, "Alice state"));
            Assert.Contains("[Alice 100 Host]", Do(run, "Bob screen"));
            Do(run, "Alice dies");
            PointAndClick(run, "Bob", "SharePermissions.UI.Kit.KitButton", RowOf("Alice"), "Mouse2");
            Do(run, "wait 1");
            Assert.Contains("player 1 Alice (" + run["Alice"].SteamId + ") health 100/100", Do(run, "Alice state"));

            Do(run, "Bob click Alice 100 Host");
            var page = Do(run, "Bob screen");
            Assert.Contains("page Menu Page Manage Member", page);
            Assert.Contains(run["Alice"].SteamId.ToString(), page);
            Assert.Contains("[History]", page);
            Assert.Contains("[Notes (0)]", page);

            Do(run, "Alice key Escape");
            Do(run, "Alice click Mod");
            Do(run, "Bob dies");
            PointAndClick(run, "Alice", "SharePermissions.UI.Kit.KitButton", RowOf("Bob"), "Mouse2");
            Assert.Contains("player 2 Bob (" + run["Bob"].SteamId + ") health 100/100", Do(run, "Bob state"));
            Do(run, "wait 3"); // the revive's toast goes
            PointAndClick(run, "Alice", "SharePermissions.UI.Kit.KitButton", RowOf("Bob"), "Mouse1");
            Assert.Contains("Spectating Bob.", Do(run, "Alice screen"));
            Do(run, "wait 1");
            Assert.Contains("spectating: Bob", Do(run, "Alice state"));
            Do(run, "Alice key Escape");
            Assert.Contains("Spectate ended (Stopped)", Log(run, "Alice"));
        }
    }

    // The rules the records rest on: the notes' wire form and sharing limits, the recent list's
    // file and eviction, and the audit line's time prefix.
    public class RecordsRulesTests
    {
        const string Host = "76561198000000001", Mod = "76561198000000002", Other = "76561198000000003";
        const long Now = 1_800_000_000;

        static PlayerNote Note(string id, string target, string author, long created = Now, string text = "griefs") =>
            new PlayerNote(id, target, text, author, "Bob", "MyLobby", created);

        [Fact]
        public void NoteWireFormRoundTripsAndRefusesMalformedItems()
        {
            string item = PlayerNotesCore.Encode(Note("0123456789abcdef", Other, Mod, text: "#warning camps: the exit"));
            Assert.True(PlayerNotesCore.TryDecode(item, Now, out var back));
            Assert.Equal("#warning camps: the exit", back.Text);
            Assert.Equal((Other, Mod, "Bob", "MyLobby", Now), (back.TargetSteamId, back.AuthorSteamId, back.AuthorName, back.LobbyName, back.CreatedUnix));

            var parts = item.Split(':');
            string With(int i, string v) { var p = (string[])parts.Clone(); p[i] = v; return string.Join(":", p); }
            Assert.False(PlayerNotesCore.TryDecode(string.Join(":", parts.Take(6)), Now, out _));        // a part short
            Assert.False(PlayerNotesCore.TryDecode(With(0, "not-hex-id"), Now, out _));                     // id
            Assert.False(PlayerNotesCore.TryDecode(With(2, "Bob"), Now, out _));                          // author no Steam id
            Assert.False(PlayerNotesCore.TryDecode(With(4, "%%%"), Now, out _));                            // text not base64
            Assert.False(PlayerNotesCore.TryDecode(With(4, ""), Now, out _));                               // empty text
            Assert.False(PlayerNotesCore.TryDecode(With(6, (Now + 24 * 3600 + 1).ToString()), Now, out _)); // from the future
            Assert.True(PlayerNotesCore.TryDecode(With(6, (Now + 24 * 3600).ToString()), Now, out _));      // at the skew's edge
        }

        [Fact]
        public void UploadsAddWithinCapsAndDeleteOnlyTheUploadersOwnNotes()
        {
            var state = new NotesState();
            Assert.True(PlayerNotesCore.TryAdd(state, Note("00000000000000a1", Other, Host), out _));
            Assert.True(PlayerNotesCore.TryAdd(state, Note("00000000000000b1", Other, Mod), out _));
            Assert.False(PlayerNotesCore.TryAdd(state, Note("00000000000000b1", Other, Mod), out string dup));
            Assert.Equal("duplicate", dup);

            // The moderator's upload: tombstones for the host's note are refused, for his own applied.
            var vetting = new PlayerNotesCore.UploadVetting(Mod, allowance: 5, noteAllowance: 1);
            var added = new List<PlayerNote>();
            var gone = new List<string>();
            PlayerNotesCore.MergeIncoming(state, new[] { "00000000000000a1", "00000000000000b1",
                PlayerNotesCore.Encode(Note("00000000000000c1", Other, Mod)), PlayerNotesCore.Encode(Note("00000000000000c2", Other, Mod)) },
                Now, vetting, added, gone);
            Assert.Equal(new[] { "00000000000000b1" }, gone);
            Assert.Equal(1, vetting.RefusedForeign);
            Assert.Equal(new[] { "00000000000000c1" }, added.Select(n => n.Id));   // the note allowance is one
            Assert.Equal(new[] { "00000000000000a1", "00000000000000c1" }, PlayerNotesCore.For(state, Other).Select(n => n.Id).OrderBy(i => i));

            // A deleted note does not come back; a player holds at most 20 notes.
            Assert.False(PlayerNotesCore.TryAdd(state, Note("00000000000000b1", Other, Mod), out string deleted));
            Assert.Equal("deleted", deleted);
            for (int i = 0; i < PlayerNotesCore.MaxPerTarget; i++)
                PlayerNotesCore.TryAdd(state, Note(i.ToString("x16"), Host, Mod), out _);
            Assert.False(PlayerNotesCore.TryAdd(state, Note("00000000000000ff", Host, Mod), out string full));
            Assert.Equal("target-full", full);
        }

        [Fact]
        public void RecentListSurvivesItsFileAndEvictsTheLeastRecentUnstarred()
        {
            RecentPlayer P(string id, long last, bool star = false) =>
                new RecentPlayer { SteamId = id, Name = "Name|, " + id[^1], FirstUnix = last, LastUnix = last, Sessions = 2, Starred = star };
            var map = new Dictionary<string, RecentPlayer>
            {
                ["76561198000000011"] = P("76561198000000011", 100, star: true),
                ["76561198000000012"] = P("76561198000000012", 200),
                ["76561198000000013"] = P("76561198000000013", 300),
                ["76561198000000014"] = P("76561198000000014", 50),
            };
            var back = RecentPlayersCore.Parse(RecentPlayersCore.Serialize(map.Values) + ",garbage|x,");
            Assert.Equal(map.Keys.OrderBy(k => k), back.Keys.OrderBy(k => k));
            Assert.True(back["76561198000000011"].Starred);
            Assert.Equal("Name|, 2", back["76561198000000012"].Name);
            Assert.Equal(2, back["76561198000000013"].Sessions);

            // Two must go: the starred oldest stays, the one being recorded now (keep) stays.
            RecentPlayersCore.Evict(back, 2, keep: "76561198000000014");
            Assert.Equal(new[] { "76561198000000011", "76561198000000014" }, back.Keys.OrderBy(k => k));
        }

        [Fact]
        public void AuditLinesAreTimedByTheirPrefix()
        {
            Assert.True(AuditStore.TryEventTimeOf("[23:51:18] Moderator granted to Bob (76561198000000002) by host", out var when));
            Assert.Equal(new TimeSpan(23, 51, 18), when.TimeOfDay);
            Assert.False(AuditStore.TryEventTimeOf("Moderator granted to Bob", out _));
            Assert.False(AuditStore.TryEventTimeOf("[25:61:00] bad clock", out _));

            // A clock far ahead of now was read yesterday: a line is never placed in the future.
            var later = DateTime.Now.AddHours(13);
            Assert.True(AuditStore.TryEventTimeOf($"[{later:HH:mm:ss}] Kicked Bob", out var past));
            Assert.InRange(past, DateTime.Now.AddHours(-11.1), DateTime.Now);
        }
    }
}
