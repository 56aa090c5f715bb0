// Jobs 13-17 (removal), run through stubs/Host: kick, ban, the ban list, ghosts and floods, lobby
// guards. Alice hosts, Bob is the moderator she promotes on his member page, Carol and Dave are
// the players removed; each result is read off a screen, a log, a file or the room.
using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;
using static SharePermissions.Tests.Steps;

namespace SharePermissions.Tests
{
    public class JobsRemovalTests
    {
        static bool InRoom(Runner run, string player) => run.Net(run[player]).InRoom;

        // Alice hosts; each other player starts and joins her lobby.
        static Runner Lobby(params string[] others)
        {
            var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            foreach (var p in others) { Do(run, "start " + p); Do(run, p + " join Alice"); }
            Do(run, "wait 2");
            return run;
        }

        // Alice opens the mod panel and makes this player a moderator for good (member page, Access).
        static void Promote(Runner run, string who)
        {
            if (!run.Screen(run["Alice"]).Contains("Moderation")) Do(run, "Alice click Mod");
            Do(run, "Alice click In lobby");
            Do(run, "Alice click " + who);
            Do(run, "Alice click Access");
            Do(run, "Alice click Promote to moderator");
            Do(run, "Alice click Permanently");
            Do(run, "wait 1");
            Do(run, "Alice click Close");
        }

        // A moderator (or the host) opens the removal page of a player in the lobby.
        static void OpenRemoval(Runner run, string by, string target)
        {
            if (!run.Screen(run[by]).Contains("Moderation")) Do(run, by + " click Mod");
            Do(run, by + " click In lobby");
            Do(run, by + " click " + target);
            Do(run, by + " click Kick or ban");
        }

        // Clicks the first button whose text starts with this (a caption that carries a count).
        static void ClickStarting(Runner run, string who, string start)
        {
            var line = run.Screen(run[who]).Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("[" + start, StringComparison.Ordinal));
            Assert.True(line != null, $"{who}: no button {start}...\n{run.Screen(run[who])}");
            Do(run, $"{who} click {line.Substring(1, line.Length - 2)}");
        }

        static string BanFile(Runner run, string name) =>
            Directory.GetFiles(run["Alice"].WorkFolder, name, SearchOption.AllDirectories).Single();

        // Job 13: the moderator kicks with a reason; the kicked player reads the notice on the main
        // menu; the host's toast and log line name the moderator. A kick that races a promotion is
        // refused by the host and the refusal comes back to the moderator as a toast.
        [Fact]
        public void ModeratorKicksWithReasonAndTheHostRefusesAModeratorTarget()
        {
            using var run = Lobby("Bob", "Carol", "Dave");
            Promote(run, "Bob");

            OpenRemoval(run, "Bob", "Carol");
            Do(run, "Bob click Reason: none");
            Do(run, "Bob click Griefing");
            Do(run, "Bob click Kick");
            Do(run, "wait 3");
            Assert.False(InRoom(run, "Carol"));
            var carol = Do(run, "Carol screen");
            Assert.Contains("Menu Page Main", carol);
            Assert.Contains("You were kicked from the lobby by a moderator.", carol);
            Assert.Contains("Griefing", carol, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Kicked by Bob: Carol", Do(run, "Alice screen"));
            Assert.Contains($"Kick request Carol ({run["Carol"].SteamId}) from player:Bob", Log(run, "Alice"));

            // Bob has Dave's page open when Alice makes Dave a moderator: only the host may remove one.
            OpenRemoval(run, "Bob", "Dave");
            Promote(run, "Dave");
            Do(run, "Bob click Kick");
            Do(run, "wait 1");
            Assert.True(InRoom(run, "Dave"));
            Assert.Contains("Not removed: only the host can remove a moderator", Do(run, "Bob screen"));

            ClickStarting(run, "Alice", "Mod log");
            Assert.Contains("Kick Request - Carol", Do(run, "Alice screen"));
        }

        // Job 14: the moderator's session ban keeps Carol out of this lobby; his 7-day ban is kept on
        // the host's ban list, BanGate removes Dave when he comes back, and once the ban has run out
        // (its expiry moved into the past while Alice's game is closed) it is lifted and Dave gets in.
        [Fact]
        public void SessionAndTimedBansKeepPlayersOutUntilTheyExpire()
        {
            using var run = Lobby("Bob", "Carol", "Dave");
            Promote(run, "Bob");

            OpenRemoval(run, "Bob", "Carol");
            Do(run, "Bob click Ban");
            Do(run, "Bob click Until the lobby is closed");
            Do(run, "wait 3");
            Assert.Contains("You were banned from the lobby by a moderator.", Do(run, "Carol screen"));
            Do(run, "Carol join Alice");
            Assert.True(run.FramesUntil(() => !InRoom(run, "Carol"), 5), "a session-banned player got back in");

            OpenRemoval(run, "Bob", "Dave");
            Do(run, "Bob click Ban");
            Do(run, "Bob click For 7 days");
            Do(run, "wait 3");
            Assert.Contains("You were banned from this host's lobbies by a moderator.", Do(run, "Dave screen"));
            string dave = run["Dave"].SteamId.ToString();
            Assert.Contains(dave, File.ReadAllText(BanFile(run, "SharePermissions.Bans.dat")));
            Do(run, "Dave join Alice");
            Assert.True(run.FramesUntil(() => !InRoom(run, "Dave"), 5), "a banned player got back in");
            Assert.Contains("Banned player refused: Dave", Log(run, "Alice"));

            // A week later: the expiry is moved into the past while Alice's game is closed.
            string expiry = BanFile(run, "SharePermissions.BanExpiry.dat");
            Do(run, "Alice quit");
            var lines = File.ReadAllLines(expiry).Select(l =>
            {
                var w = l.Split(' ');
                return w[0] == dave ? $"{w[0]} {DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()} {w[2]}" : l;
            });
            File.WriteAllLines(expiry, lines);
            Do(run, "start Alice");
            Assert.True(run.FramesUntil(() => Log(run, "Alice").Contains($"Timed ban expired: Dave ({dave}) - lifted"), 15),
                "the expired ban was not lifted");
            Assert.DoesNotContain(dave, File.ReadAllText(BanFile(run, "SharePermissions.Bans.dat")));
            Do(run, "Alice host MyLobby");
            Do(run, "Dave join Alice");
            Do(run, "wait 2");
            Assert.True(InRoom(run, "Dave"));
        }

        // Job 15: the moderator bans an absent player from her Recent profile (BanAbsent), sees the
        // ban on the Bans band (BanListRequest/BanListSync) and lifts it (BanLift): Carol is out
        // while banned and gets in once lifted.
        [Fact]
        public void ModeratorBansAnAbsentPlayerAndLiftsTheBanFromTheList()
        {
            using var run = Lobby("Bob", "Carol");
            Promote(run, "Bob");
            Do(run, "Carol leave");
            string carol = run["Carol"].SteamId.ToString();

            Do(run, "Bob click Mod");
            ClickStarting(run, "Bob", "Recent");
            Do(run, "Bob click Carol");
            Do(run, "Bob click Ban");
            Do(run, "Bob click For 1 day"); // timed: BanGate kicks, the game's room ban stays out of it
            Do(run, "wait 1");
            Assert.Contains(carol, File.ReadAllText(BanFile(run, "SharePermissions.Bans.dat")));
            Do(run, "Carol join Alice");
            Assert.True(run.FramesUntil(() => !InRoom(run, "Carol"), 5), "a banned player got back in");

            Do(run, "Bob click Close");
            ClickStarting(run, "Bob", "Bans");
            Do(run, "wait 1");
            Do(run, "Bob click Carol");
            Do(run, "Bob click Lift");
            Do(run, "wait 1");
            var bob = Do(run, "Bob screen");
            Assert.Contains("Ban lifted by Bob: Carol", bob);
            Assert.Contains("No persistent bans on this host.", bob);
            Assert.DoesNotContain(carol, File.ReadAllText(BanFile(run, "SharePermissions.Bans.dat")));
            Do(run, "Carol join Alice");
            Do(run, "wait 2");
            Assert.True(InRoom(run, "Carol"));
        }

        // Job 16: Carol's game hangs in the lobby (her avatar is gone): while she reads as loading the
        // host refuses the moderator's kick; once the presence check marks her a ghost, his members row
        // says so and his kick goes through KickGhostPlayer.
        // Dave floods the lobby with RPCs: the host drops and auto-kicks him.
        [Fact]
        public void GhostIsKickedByTheModeratorAndAFlooderIsAutoKicked()
        {
            using var run = Lobby("Bob", "Carol", "Dave");
            Promote(run, "Bob");

            // Bob has Carol's page open as her game hangs: she reads as loading, which only the host removes.
            OpenRemoval(run, "Bob", "Carol");
            Do(run, "Carol ghost");
            Do(run, "Bob click Kick");
            Do(run, "wait 1");
            Assert.True(InRoom(run, "Carol"));
            Assert.Contains("Not removed: that player is still loading. Only the host can remove them now.", Do(run, "Bob screen"));

            Do(run, "wait 11");
            Assert.Contains("Member presence: Carol (actor 3) marked ghost (avatar lost)", Log(run, "Alice"));
            Assert.Contains("[Carol ghost]", Do(run, "Bob screen"));
            Do(run, "Bob click Carol");
            Do(run, "Bob click Kick or ban");
            Do(run, "Bob click Kick");
            Do(run, "wait 3");
            Assert.False(InRoom(run, "Carol"));
            Assert.Contains("Ghost kicked by Bob: Carol", Do(run, "Bob screen"));
            Assert.Contains("You were kicked from the lobby by a moderator.", Do(run, "Carol screen"));
            Assert.Contains("Ghost player kick event raised: Carol", Log(run, "Alice"));

            Do(run, "Dave flood 100"); // over the drop limit (50/s), under the kick limit (350/s)
            Assert.True(InRoom(run, "Dave"));
            Assert.Contains("RPC flood - ACK keep-alive engaged", Log(run, "Alice"));
            Do(run, "wait 2");
            Do(run, "Dave flood 400");
            Do(run, "wait 3");
            Assert.False(InRoom(run, "Dave"));
            Assert.Contains("RPC flood - auto-kicked: Dave", Do(run, "Alice screen"));
            Assert.Contains("flooding the connection", Do(run, "Dave screen"));
        }

        // Job 17: Dave's cheating game claims Bob's Steam id (the login's id, published by the room,
        // exposes it), speaks through Bob's character (the voice is blocked), sends a destroy of
        // Bob's avatar (dropped: the avatar stays) and makes itself host: the real host takes the
        // role back and bans him; nobody is sent to the main menu.
        [Fact]
        public void SpoofedIdVoiceDestroyAndHostTakeoverAreBlocked()
        {
            using var run = Lobby("Bob", "Dave");

            // The room publishes Steam logins; Dave's game claims Bob's Steam id.
            Do(run, $"Dave announce {run["Bob"].SteamId}");
            Do(run, "wait 2");
            Assert.Contains($"Steam ID mismatch: Dave (actor 3) announces Steam ID {run["Bob"].SteamId} but Photon's Steam login reported {run["Dave"].SteamId}", Log(run, "Alice"));
            Assert.Contains("Steam ID mismatch: Dave", Do(run, "Bob screen"));

            Do(run, "Dave voiceas Bob");
            Do(run, "wait 1");
            Assert.Matches(@"Voice blocked: Dave \(voice player \d+\) tried to speak through Bob's character", Log(run, "Alice"));

            Do(run, "Dave destroy Bob");
            Assert.Contains("player 2 Bob", Do(run, "Alice state"));
            Assert.Contains("Dropped a Photon destroy (event 204) from actor 3", Log(run, "Alice"));

            Do(run, "wait 2"); // past Dave's own join window, where his mod would adopt the switch
            Do(run, "Dave takehost");
            Assert.True(run.FramesUntil(() => run.Relay.Rooms().Single(r => r.Name == "MyLobby").MasterClientId == 1, 10),
                "the real host did not get the host role back");
            Do(run, "wait 2");
            Assert.True(InRoom(run, "Bob"));
            Assert.False(InRoom(run, "Dave"));
            var alice = Do(run, "Alice screen");
            Assert.Contains("Host takeover blocked: Dave", alice);
            Assert.Contains("Host takeover banned: Dave", alice);
            Assert.Contains("Host takeover blocked - staying in the lobby", Do(run, "Bob screen"));
            Do(run, "Dave join Alice");
            Assert.True(run.FramesUntil(() => !InRoom(run, "Dave"), 5), "the hijacker got back in");
        }

        // ---- the rules the removal jobs rest on ----

        // A timed ban's length on the wire (KickPlayer / BanAbsent arg 3): digits only, 1..8760,
        // at most five characters; an empty field is permanent. The sweep lifts at the expiry
        // second itself, drops an entry whose ban was lifted by hand or made again, and keeps the
        // rest; the expiry file keeps a line whose ticks are unreadable and skips a malformed one.
        [Fact]
        public void BanExpiryParsesWireHoursAndJudgesAtTheBoundary()
        {
            foreach (var bad in new[] { "0", "+12", " 12", "12 ", "-1", "8761", "008760", "1.5", "\uFF11\uFF12", "abc" })
                Assert.False(Players.BanExpiryCore.TryParseWireHours(bad, out _), bad);
            Assert.True(Players.BanExpiryCore.TryParseWireHours("", out int none));
            Assert.Equal(0, none);
            Assert.True(Players.BanExpiryCore.TryParseWireHours("08760", out int year));
            Assert.Equal(8760, year);
            Assert.Equal("168", Players.BanExpiryCore.FormatWireHours(168));

            var entry = new Players.BanExpiryEntry(76561198000000004UL, 1000, 555);
            Assert.Equal(Players.BanExpiryVerdict.Keep, Players.BanExpiryCore.Judge(entry, 999, true, true, 555));
            Assert.Equal(Players.BanExpiryVerdict.Lift, Players.BanExpiryCore.Judge(entry, 1000, true, true, 555));
            Assert.Equal(Players.BanExpiryVerdict.Drop, Players.BanExpiryCore.Judge(entry, 999, true, false, 0));
            Assert.Equal(Players.BanExpiryVerdict.Drop, Players.BanExpiryCore.Judge(entry, 2000, true, true, 777));
            Assert.Equal(Players.BanExpiryVerdict.Lift, Players.BanExpiryCore.Judge(entry, 2000, false, true, 777));

            var read = Players.BanExpiryCore.Parse("# header\n76561198000000004 1000 x\n+76561198000000005 1000 1\n76561198000000006 -5 1\n0 1000 1\n");
            Assert.Equal(new[] { 76561198000000004UL }, read.Keys.ToArray());
            Assert.Equal(0, read[76561198000000004UL].CreatedTicks);
            var again = Players.BanExpiryCore.Parse(Players.BanExpiryCore.Serialize(read.Values));
            Assert.Equal(1000, again[76561198000000004UL].ExpiresUnix);
        }

        // Ghost detection: a member whose join was seen turns Ghost when the 60 s load grace runs
        // out (Loading a moment before), one whose avatar was lost after 10 s; with no live epoch
        // everyone is Loading. The host takes a moderator's kick from 5 s before the ghost verdict
        // (30 s when the clock started at the epoch, not at a seen join), never of a present member.
        [Fact]
        public void PresenceMarksGhostsAfterTheirGraceAndBoundsTheModeratorKick()
        {
            var core = new Players.MemberPresenceCore();
            core.ObserveEpoch(7, 100f);
            core.NoteJoined(2, 130f);
            core.Observe(2, false, false, 189.9f);
            Assert.Equal(Players.MemberPresenceState.Loading, core.StateOf(2));
            Assert.False(core.AcceptsModeratorKick(2, 184.9f));
            Assert.True(core.AcceptsModeratorKick(2, 185.1f));
            core.Observe(2, false, false, 190f);
            Assert.Equal(Players.MemberPresenceState.Ghost, core.StateOf(2));
            Assert.Equal(Players.GhostReason.NeverArrived, core.ReasonOf(2));

            core.NoteJoined(3, 90f);                          // before the epoch: its clock runs from 100
            core.Observe(3, false, false, 159f);
            Assert.Equal(Players.MemberPresenceState.Loading, core.StateOf(3));
            Assert.True(core.AcceptsModeratorKick(3, 131f)); // 29 s left, within the 30 s allowance
            core.Observe(3, false, false, 160f);
            Assert.Equal(Players.MemberPresenceState.Ghost, core.StateOf(3));

            core.Observe(4, true, true, 110f);
            Assert.Equal(Players.MemberPresenceState.Present, core.StateOf(4));
            Assert.False(core.AcceptsModeratorKick(4, 500f));
            core.Observe(4, false, false, 111f);
            core.Observe(4, false, false, 120.9f);
            Assert.Equal(Players.MemberPresenceState.Loading, core.StateOf(4));
            core.Observe(4, false, false, 121f);
            Assert.Equal(Players.GhostReason.AvatarLost, core.ReasonOf(4));

            core.ObserveEpoch(null, 130f);
            core.Observe(5, false, false, 500f);
            Assert.Equal(Players.MemberPresenceState.Loading, core.StateOf(5));
            Assert.True(core.AcceptsModeratorKick(4, 130f));
        }

        // The spoof guard's rules: ownership updates only from the master; a destroy from the trusted
        // host or the object's own owner-creator (not from an actor an object was handed on to, nor
        // from a master that took the role); a destroy-player only for oneself, "everyone" (-1) only
        // from the trusted host.
        [Fact]
        public void SpoofGuardTakesDestroysAndOwnershipOnlyFromTheirRightfulSenders()
        {
            Assert.True(Players.AvatarOwnership.AcceptsOwnershipUpdate(1, 1));
            Assert.False(Players.AvatarOwnership.AcceptsOwnershipUpdate(3, 1));
            Assert.False(Players.AvatarOwnership.AcceptsOwnershipUpdate(0, 0));

            Assert.True(Players.AvatarOwnership.AcceptsDestroy(1, 1, true, 2, 2));
            Assert.True(Players.AvatarOwnership.AcceptsDestroy(2, 1, true, 2, 2));
            Assert.False(Players.AvatarOwnership.AcceptsDestroy(3, 1, true, 2, 2));
            Assert.False(Players.AvatarOwnership.AcceptsDestroy(3, 1, true, 3, 2));
            Assert.False(Players.AvatarOwnership.AcceptsDestroy(3, 3, false, 2, 2));

            Assert.True(Players.AvatarOwnership.AcceptsDestroyPlayer(3, 1, true, 3));
            Assert.False(Players.AvatarOwnership.AcceptsDestroyPlayer(3, 1, true, 2));
            Assert.False(Players.AvatarOwnership.AcceptsDestroyPlayer(3, 1, true, -1));
            Assert.True(Players.AvatarOwnership.AcceptsDestroyPlayer(1, 1, true, -1));
            Assert.False(Players.AvatarOwnership.AcceptsDestroyPlayer(3, 3, false, -1));
        }

        // What a peer's removal request may carry into the host's log and the kicked player's
        // notice: a reason only from the preset codes (exact, lower case), and ids and names with
        // rich text and control characters stripped, clamped to 40 characters.
        [Fact]
        public void RemovalReasonsAndLoggedArgsAreClosedToPeerText()
        {
            Assert.Equal("grief", Players.RemovalReasons.Normalize("grief"));
            Assert.Equal("age", Players.RemovalReasons.Normalize("age"));
            foreach (var bad in new[] { "Grief", " grief", "griefing", "<b>grief</b>", "You are banned, pay here", null })
                Assert.Equal("", Players.RemovalReasons.Normalize(bad));

            Assert.Equal("7656", Net.Commands.KickRefusals.SafeArg("<color=red>7656</color>"));
            Assert.Equal("ab", Net.Commands.KickRefusals.SafeArg("a\nb"));
            Assert.Equal("none", Net.Commands.KickRefusals.SafeArg("<b></b>  "));
            Assert.Equal(new string('x', 40) + "...", Net.Commands.KickRefusals.SafeArg(new string('x', 100)));
        }
    }
}
