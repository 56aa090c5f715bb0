// Jobs 18-21 (lobby and run), run through stubs/Host: who can join, the server list, starting and
// stopping a run, the host hand-over.
using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;
using static SharePermissions.Tests.Steps;

namespace SharePermissions.Tests
{
    public class JobsLobbyTests
    {
        static string[] Members(Runner run, string room) =>
            run.Relay.Rooms().First(r => r.Name == room).Actors.Select(a => a.NickName).ToArray();

        // Job 18: the host's switch under the Mod button. Friends only hides the room and makes the
        // Steam lobby friends-only: a friend gets in through Steam, a stranger who joins the room by
        // its name is refused and sees why; Invites only lets an invited player in through Steam;
        // Nobody shuts the room.
        [Fact]
        public void WhoCanJoin_FriendsOnlyLetsAFriendInAndRemovesAStranger()
        {
            using var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            Do(run, "start Bob");
            Do(run, "start Carol");
            Do(run, "Bob friend Alice");

            Do(run, "Alice click Who can join: Everyone");
            Assert.Contains("[Who can join: Friends only]", Do(run, "Alice screen"));
            Assert.False(run.Relay.Rooms().First(r => r.Name == "MyLobby").IsVisible);

            Assert.Contains("joined through Steam", Do(run, "Bob join Alice"));
            Assert.Contains("Steam refused", Do(run, "Carol join Alice"));
            Do(run, "wait 2");
            Assert.Equal(new[] { "Alice", "Bob" }, Members(run, "MyLobby"));
            Assert.Contains("Join refused: Carol", Log(run, "Alice"));
            Assert.Contains("You were kicked from the lobby by the host.", Do(run, "Carol screen"));

            Do(run, "Alice click Who can join: Friends only");
            Do(run, "start Dave");
            Do(run, "Alice invite Dave");
            Assert.Contains("joined through Steam", Do(run, "Dave join Alice"));
            Do(run, "wait 2");
            Assert.Equal(new[] { "Alice", "Bob", "Dave" }, Members(run, "MyLobby"));
            Assert.Contains("Who can join: invites only", Log(run, "Alice"));

            Do(run, "Alice click Who can join: Invites only");
            Do(run, "wait 2");
            Assert.Contains("[Who can join: Nobody]", Do(run, "Alice screen"));
            Assert.False(run.Relay.Rooms().First(r => r.Name == "MyLobby").IsOpen);
        }

        // Job 19: lobbies that advertise the mod go first on another player's server list with
        // the SP badge, and stay so when another player joins one or the list is opened again; one
        // that does not (its host switched the advert off) keeps its place and no badge. Create New
        // offers the last lobby name again; a name typed there replaces it.
        [Fact]
        public void ServerList_AdvertisedLobbyFirstWithBadge_LastNameOffered()
        {
            using var run = new Runner();
            Do(run, "start Dave");
            Do(run, "Dave quit");
            string cfg = Path.Combine(run.RunFolder, "Dave", "BepInEx", "config", "RED.SharePermissions.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("AdvertiseInServerList = true", "AdvertiseInServerList = false"));
            Do(run, "start Dave");
            Do(run, "Dave host Aaa");
            Do(run, "start Alice");
            Do(run, "Alice host Zed");
            Do(run, "start Bob");
            Do(run, "Bob host Mid");

            Do(run, "start Carol");
            Do(run, "Carol click Server List");
            Do(run, "wait 1");
            string[] Rows() => Do(run, "Carol screen").Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[Aaa]") || l.StartsWith("[Zed]") || l.StartsWith("[Mid]")).ToArray();
            Assert.Equal(new[] { "[Zed] 1/6 | SP", "[Mid] 1/6 | SP", "[Aaa] 1/6" }, Rows());
            // The join's updates name only Zed (and its voice room): Mid keeps its badge, both stay first.
            Do(run, "start Erin");
            Do(run, "Erin join Alice");
            Do(run, "wait 1");
            Assert.Equal(new[] { "[Mid] 1/6 | SP", "[Zed] 2/6 | SP", "[Aaa] 1/6" }, Rows());
            // Opened again, the list holds every room.
            Do(run, "Carol click Back");
            Do(run, "Carol click Server List");
            Do(run, "wait 1");
            Assert.Equal(new[] { "[Zed] 2/6 | SP", "[Mid] 1/6 | SP", "[Aaa] 1/6" }, Rows());

            Do(run, "Alice leave");
            Do(run, "wait 1");
            Do(run, "Alice click Server List");
            Do(run, "wait 1");
            Do(run, "Alice click Create New");
            var popup = Do(run, "Alice screen");
            Assert.Matches(@"Server name\s+Zed\s+\[Confirm\]", popup);
            Do(run, "Alice type Lakeside");
            Do(run, "Alice click Confirm");
            Assert.Equal(new[] { "Alice" }, Members(run, "Lakeside"));
        }

        // The host promotes Bob through the member page (all permissions, Run control among them).
        static void Promote(Runner run, string host, string who)
        {
            foreach (var label in new[] { "Mod", who, "Access", "Promote to moderator", "Permanently" })
                Do(run, $"{host} click {label}");
            Do(run, "wait 1");
        }

        // Job 20, moderator path: Bob (Run control) asks the host to start, the host's countdown
        // runs and Bob's click on it cancels it; Carol, a plain player, has no start button. Bob's
        // second start runs the countdown out into a level; from the level Bob sends everyone
        // back to the lobby, where Dave finds the room open again. In the shop the host lets Carol
        // go of the truck screen; Bob may drive on.
        [Fact]
        public void StartAndStop_ModeratorStartsCancelsAndReturnsToLobby_ShopGateHoldsPlayers()
        {
            using var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            foreach (var p in new[] { "Bob", "Carol" }) { Do(run, $"start {p}"); Do(run, $"{p} join Alice"); }
            Do(run, "wait 2");
            Promote(run, "Alice", "Bob");
            for (int i = 0; i < 3; i++) Do(run, "Alice key Esc");

            Assert.DoesNotContain("[Start Game]", Do(run, "Carol screen"));
            Do(run, "Bob click Start Game");
            var counting = Do(run, "Alice screen");
            Assert.Contains("Start game requested by Bob", counting);
            Assert.Matches(@"\[Starts in \d\]", counting);
            var countdown = System.Text.RegularExpressions.Regex.Match(Do(run, "Bob screen"), @"\[(Starts in \d)\]").Groups[1].Value;
            Do(run, $"Bob click {countdown}");
            Do(run, "wait 3");
            var cancelled = Do(run, "Alice screen");
            Assert.Contains("Countdown cancelled - initiator: Bob", cancelled);
            Assert.Contains("[Start Game]", cancelled);

            Do(run, "Bob click Start Game");
            Do(run, "wait 7");
            Assert.StartsWith("level: Level - Manor", Do(run, "Alice state"));

            Do(run, "Bob key F7");
            Do(run, "wait 1");
            Do(run, "Bob click Lobby");
            Do(run, "Bob click Yes");
            Do(run, "wait 3");
            Assert.StartsWith("level: Level - Lobby Menu", Do(run, "Alice state"));
            Do(run, "start Dave");
            Assert.DoesNotContain("not on the server list", Do(run, "Dave join Alice"));

            Do(run, "Alice level shop");
            Do(run, "Carol grab Truck Screen");
            Do(run, "wait 4");
            Assert.StartsWith("level: Level - Shop", Do(run, "Alice state"));
            Assert.Contains("Shop truck screen: let go of Carol", Log(run, "Alice"));
            Do(run, "Bob grab Truck Screen");
            Do(run, "wait 4");
            Assert.StartsWith("level: Level - Lobby [", Do(run, "Alice state"));
        }

        // Job 21: the host makes moderator Bob the host in the lobby menu; Bob accepts the prompt
        // (Y). The room's master and the Steam lobby move to Bob, who stands in with Alice's lobby
        // copy and now has the host's switch; Alice leaves after, as set by default, and comes back.
        [Fact]
        public void HostHandover_LobbyMenuHandOverMovesTheRoomToTheModerator()
        {
            using var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            Do(run, "wait 2");
            Promote(run, "Alice", "Bob");
            Do(run, "Alice hold S 2");
            Do(run, "Alice click Make host");
            Do(run, "Alice click Hand over");
            Assert.Contains("Hand-over offered: Bob has not answered yet", Do(run, "Alice screen"));
            Assert.Contains("Alice wants to make you the host", Do(run, "Bob screen"));

            Do(run, "Bob key Y");
            Do(run, "wait 5");
            var room = run.Relay.Rooms().First(r => r.Name == "MyLobby");
            Assert.Equal(run.Net(run["Bob"]).Actor, room.MasterClientId);
            Assert.Equal(new[] { "Bob" }, Members(run, "MyLobby"));
            Assert.Contains("[Who can join: Everyone]", Do(run, "Bob screen"));
            Assert.Contains($"lobby scope: standing in for {run["Alice"].SteamId}", Log(run, "Bob"));
            Assert.Contains("Hand-over: the Steam lobby now belongs to the new host", Log(run, "Alice"));
            Assert.Contains("page Menu Page Main", Do(run, "Alice screen"));

            // Alice, the lobby's owner, comes back: her hello makes her a moderator of Bob's lobby.
            Do(run, "Alice join Bob");
            Do(run, "wait 3");
            Assert.Contains("Alice, the lobby's owner, is back", Do(run, "Bob screen"));
            Assert.Contains($"Lobby owner: actor {run.Net(run["Alice"]).Actor} is the lobby's owner", Log(run, "Bob"));
        }

        // ---- the rules the jobs rest on ----

        // An advert is read off another host's room: only a plain version and six hex digits are
        // taken; the badge colour is lifted on a dark row; advertised rooms move first, in order.
        [Fact]
        public void Advert_ReaderTakesOnlyCleanValues_AndSortsStably()
        {
            Assert.True(Net.LobbyAdvertCore.TryParseVersion(" 2.51.1-beta+3 ", out string v));
            Assert.Equal("2.51.1-beta+3", v);
            foreach (var bad in new object[] { "2.51<b>", "beta", "", "1.2.3.4.5", new string('1', 25), 251 })
                Assert.False(Net.LobbyAdvertCore.TryParseVersion(bad, out _), $"{bad}");

            Assert.True(Net.LobbyAdvertCore.TryParseColorHex("#66B2fF", out int rgb));
            Assert.Equal(0x66b2ff, rgb);
            foreach (var bad in new object[] { "66b2f", "#66b2ff0", "66b2fg", null })
                Assert.False(Net.LobbyAdvertCore.TryParseColorHex(bad, out _), $"{bad}");
            Assert.Equal(0x737373, Net.LobbyAdvertCore.LiftForDarkRow(0x000000));
            Assert.Equal(0x66b2ff, Net.LobbyAdvertCore.LiftForDarkRow(0x66b2ff));

            var rows = new System.Collections.Generic.List<string> { "a", "B", "c", "D" };
            Assert.True(Net.LobbyAdvertCore.StablePartition(rows, s => char.IsUpper(s[0])));
            Assert.Equal(new[] { "B", "D", "a", "c" }, rows);
            Assert.False(Net.LobbyAdvertCore.StablePartition(rows, s => char.IsUpper(s[0])));

            var listed = new[] { "server_name" };
            var with = Net.LobbyAdvertCore.WithAdvertKeys(listed);
            Assert.Equal(new[] { "server_name", "spmod", "spcol" }, with);
            Assert.Same(with, Net.LobbyAdvertCore.WithAdvertKeys(with));
            Assert.Equal(listed, Net.LobbyAdvertCore.WithoutAdvertKeys(with));
        }

        // The host's side of an offer: at level end it waits armed, any other mode goes on to send
        // the run state; a stale or foreign reply changes nothing; one offer at a time, and none
        // while loading unless it is for the level end; the answer may take 30 s, not longer.
        [Fact]
        public void HandoverOffers_RepliesPhasesAndTimeouts()
        {
            var offers = new Net.HandoverOffers();
            Assert.True(offers.TryStart(2, Net.HandoverMode.LobbyMenu, false, 10f, out string id, out _));
            Assert.False(offers.TryStart(3, Net.HandoverMode.LobbyMenu, false, 10f, out _, out string busy));
            Assert.Equal("busy", busy);
            offers.OnReply(3, id, true, 11f);
            offers.OnReply(2, "h0a2", true, 11f);
            Assert.Equal(Net.HandoverPhase.Offered, offers.Phase);
            Assert.False(offers.TimedOut(40f));
            Assert.True(offers.TimedOut(40.01f));
            offers.OnReply(2, id, true, 12f);
            Assert.Equal(Net.HandoverPhase.Sending, offers.Phase);

            var atEnd = new Net.HandoverOffers();
            Assert.False(atEnd.TryStart(2, Net.HandoverMode.RightNow, true, 0f, out _, out string loading));
            Assert.Equal("loading", loading);
            Assert.True(atEnd.TryStart(2, Net.HandoverMode.AtLevelEnd, true, 0f, out string id2, out _));
            atEnd.OnReply(2, id2, true, 1f);
            Assert.Equal(Net.HandoverPhase.Armed, atEnd.Phase);
            Assert.False(atEnd.TimedOut(100f));
            atEnd.OnReply(2, id2, false, 2f);
            Assert.Equal(Net.HandoverPhase.Armed, atEnd.Phase);
        }

        // The run state crosses in parts: they may arrive in any order; a part of another offer, a
        // repeat or a changed count is refused; the lines show only when all are in; the hash tells
        // line breaks apart; a field that cannot be unescaped is refused.
        [Fact]
        public void HandoverWire_PartsReassembleAndMalformedInputIsRefused()
        {
            var lines = Enumerable.Range(0, 7).Select(i => "line " + i).ToList();
            var parts = Net.HandoverWire.Chunk(lines, "h1a2", 3);
            Assert.Equal(3, parts.Count);
            var back = new Net.HandoverReassembly("h1a2", 10);
            Assert.True(back.Add(parts[2], out _));
            Assert.Empty(back.Lines);
            Assert.False(back.Add(parts[2], out string dup));
            Assert.Contains("duplicate", dup);
            Assert.False(back.Add(new object[] { "h9a2", 0, 3, "x" }, out string wrong));
            Assert.Equal("wrong offer", wrong);
            Assert.False(back.Add(new object[] { "h1a2", 0, 4, "x" }, out _));
            Assert.True(back.Add(parts[0], out _));
            Assert.True(back.Add(parts[1], out _));
            Assert.Equal(lines, back.Lines);
            Assert.NotEqual(Net.HandoverWire.Hash(new[] { "ab" }), Net.HandoverWire.Hash(new[] { "a", "b" }));

            Assert.True(Net.HandoverWire.TryUnescape(Net.HandoverWire.Escape("a\\b\tc"), out string plain));
            Assert.Equal("a\\bc", plain); // an escaped tab decodes to nothing
            Assert.False(Net.HandoverWire.TryUnescape("trailing\\", out _));
            Assert.False(Net.HandoverWire.TryUnescape("\\x", out _));
        }
    }
}
