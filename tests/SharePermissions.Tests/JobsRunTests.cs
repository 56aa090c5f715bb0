// Jobs 31-37 (In a run, Beside other mods), run through stubs/Host the way players run them: Alice
// hosts, promotes Bob to moderator through her member page (Access tab), Carol plays; Alice starts a
// level and Bob moderates Carol from his Mod panel and the spectate keys.
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using SharePermissions.Players;
using Xunit;
using static SharePermissions.Tests.Steps;

namespace SharePermissions.Tests
{
    public class JobsRunTests
    {
        static string Log(Runner run, string who) => string.Join("\n", run[who].AllLog());

        static string State(Runner run, string who) => Do(run, who + " state");

        // Clicks the Mod panel's member row of this player (its caption carries health and ping).
        static void ClickRow(Runner run, string who, string member)
        {
            var row = Regex.Match(Do(run, who + " screen"), @"\[(" + member + @" \d+[^\]\n]*)\]");
            Assert.True(row.Success, $"{who} sees no row for {member}");
            Do(run, $"{who} click {row.Groups[1].Value}");
        }

        // Alice hosts, Bob (moderator) and Carol join; Bob is promoted through Alice's member page.
        static Runner Lobby(params string[] mods)
        {
            var run = new Runner();
            string with = mods.Length > 0 ? " " + string.Join(" ", mods) : "";
            Do(run, "start Alice" + with);
            Do(run, "Alice host MyLobby");
            Do(run, "start Bob" + with);
            Do(run, "Bob join Alice");
            Do(run, "start Carol" + with);
            Do(run, "Carol join Alice");
            Do(run, "wait 3");
            Do(run, "Alice click Mod");
            ClickRow(run, "Alice", "Bob");
            Do(run, "Alice click Access");
            Do(run, "Alice click Promote to moderator");
            Do(run, "Alice click Permanently");
            Do(run, "wait 1");
            Assert.Contains("Added moderator: " + run["Bob"].SteamId, Log(run, "Bob"));
            return run;
        }

        static Runner InLevel(params string[] mods)
        {
            var run = Lobby(mods);
            Do(run, "Alice level level");
            Do(run, "wait 2");
            return run;
        }

        // Bob opens his Mod panel from the Esc menu and Carol's member page.
        static void BobOpensCarol(Runner run)
        {
            Do(run, "Bob key Esc");
            Do(run, "Bob click Mod [F7]");
            ClickRow(run, "Bob", "Carol");
        }

        static void BobSpectatesCarol(Runner run)
        {
            BobOpensCarol(run);
            Do(run, "Bob click Spectate");
            Do(run, "wait 1");
        }

        // Whether each listener hears `speaker`: the speaker's voice source in the listener's game,
        // stopped, plays again only if the voice's frames reach it.
        static bool[] Hear(Runner run, string speaker, params string[] listeners)
        {
            object Source(GameInstance inst) => inst.Run(() =>
            {
                var director = inst.Type("GameDirector").GetField("instance").GetValue(null);
                var players = (System.Collections.IEnumerable)director.GetType().GetField("PlayerList").GetValue(director);
                var avatar = players.Cast<object>().Single(p => (string)p.GetType().GetField("playerName").GetValue(p) == speaker);
                var voice = avatar.GetType().GetField("voiceChat").GetValue(avatar);
                return voice.GetType().GetField("audioSource").GetValue(voice);
            });
            var sources = listeners.Select(l => (inst: run[l], source: Source(run[l]))).ToArray();
            foreach (var (inst, source) in sources) inst.Run(() => source.GetType().GetMethod("Stop").Invoke(source, null));
            Do(run, "wait 1");
            return sources.Select(x => x.inst.Run(() => (bool)x.source.GetType().GetProperty("isPlaying").GetValue(x.source))).ToArray();
        }

        // ---- 31. Spectate ----

        [Fact]
        public void Job31_ModeratorSpectatesAPlayerAndStops()
        {
            using var run = Lobby();
            Do(run, "start Dave");
            Do(run, "Dave join Alice");
            Do(run, "Alice level level");
            Do(run, "wait 2");
            BobSpectatesCarol(run);

            Assert.Contains("spectating: Carol", State(run, "Bob"));
            var hints = Do(run, "Bob screen");
            Assert.Contains("Spectating Carol. Esc to stop.", hints);
            Assert.Contains("Stop watching", hints); // the hints card
            Assert.Contains("Spectate of actor 3 started by Bob", Log(run, "Alice"));
            // Key 4: only the watched player hears him.
            Assert.Equal(new[] { true, true }, Hear(run, "Bob", "Carol", "Alice"));
            Do(run, "Bob key Alpha4");
            Assert.Equal(new[] { true, false }, Hear(run, "Bob", "Carol", "Alice"));
            // The spectator's body is out of reach: a killing blow leaves it whole and the watch goes on.
            Do(run, "Bob dies");
            Assert.Contains("Bob (" + run["Bob"].SteamId + ") health 100/100", State(run, "Alice"));
            Assert.Contains("spectating: Carol", State(run, "Bob"));
            // The game's switch key (left mouse: spectate next) steps to Dave, whom the card names.
            Assert.Contains("Dave", hints);
            Do(run, "Bob key Mouse0");
            Assert.Contains("spectating: Dave", State(run, "Bob"));

            Do(run, "Bob key Esc");
            Do(run, "wait 1");
            Assert.DoesNotContain("spectating:", State(run, "Bob"));
            Assert.Contains("Spectate ended (Stopped)", Log(run, "Bob"));
            Assert.Contains("Stopped spectating.", Do(run, "Bob screen"));

            // Key 2 twice kicks the watched player; the watch ends as they leave.
            BobSpectatesCarol(run);
            Do(run, "Bob key Alpha2");
            Do(run, "Bob key Alpha2");
            Do(run, "wait 2");
            Assert.DoesNotContain("Carol", Do(run, "room"));
            Assert.Contains("Spectate ended (TargetLeft)", Log(run, "Bob"));
        }

        // ---- 32. Revive and heal ----

        [Fact]
        public void Job32_ModeratorRevivesAHeldPlayerAndHealsAWatchedOne()
        {
            using var run = InLevel();
            Do(run, "Carol dies");
            Assert.Contains("Carol (" + run["Carol"].SteamId + ") health 0/100 dead", State(run, "Alice"));
            Do(run, "Bob grab Carol");
            Do(run, "Bob key H");
            Do(run, "wait 1");
            Assert.Contains("Revived Carol", Log(run, "Alice"));
            Assert.DoesNotContain("dead", State(run, "Carol").Split('\n').First(l => l.Contains("Carol (")));
            Assert.Contains("Revived Carol", Do(run, "Bob screen"));

            Do(run, "Carol hurt 30");
            BobSpectatesCarol(run);
            Do(run, "Bob key H");
            Do(run, "wait 1");
            Assert.Contains("health 100/100", State(run, "Carol").Split('\n').First(l => l.Contains("Carol (")));
            Assert.Contains("Healed Carol", Do(run, "Bob screen"));
            // Carol dies while watched: the same key revives her, and the host logs no refusal.
            Do(run, "Carol dies");
            Do(run, "Bob key H");
            Do(run, "wait 1");
            Assert.DoesNotContain("dead", State(run, "Carol").Split('\n').First(l => l.Contains("Carol (")));
            Assert.DoesNotContain("ReviveSpectated from Bob refused", Log(run, "Alice"));
        }

        // ---- 33. Punish ----

        [Fact]
        public void Job33_ModeratorPunishesTheWatchedPlayer()
        {
            using var run = InLevel();
            BobSpectatesCarol(run);
            Do(run, "Bob key Alpha5");
            Do(run, "wait 0.5");
            Assert.Contains("Carol (" + run["Carol"].SteamId + ") health 100/100 tumbling", State(run, "Carol"));
            Assert.Matches(@"Knocked Carol down for \d+ s", Do(run, "Bob screen"));
            // A second hit at once waits for the host's spacing.
            Do(run, "Bob key Alpha5");
            Assert.Matches(@"Wait \d+ s before punishing again\.", Do(run, "Bob screen"));
        }

        // ---- 34. Banish ----

        [Fact]
        public void Job34_ModeratorBanishesAPlayerAndBringsThemBack()
        {
            using var run = InLevel();
            BobSpectatesCarol(run);
            Do(run, "Bob key Alpha6");
            Do(run, "wait 1");
            Assert.Contains("Banish: actor 3 is falling under the level", Log(run, "Alice"));
            Assert.Contains("Carol is banished: falling under the level", Do(run, "Bob screen"));
            Assert.Contains("tumbling", State(run, "Carol").Split('\n').First(l => l.Contains("Carol (")));

            Do(run, "Bob key Alpha6");
            Do(run, "wait 2");
            Assert.Contains("Banish: actor 3 is back where they were banished from", Log(run, "Alice"));
            Assert.DoesNotContain("tumbling", State(run, "Carol").Split('\n').First(l => l.Contains("Carol (")));
        }

        // ---- 35. Grief alerts ----

        [Fact]
        public void Job35_AKillRaisesAWatchAlertAndTheWatchKeySpectates()
        {
            using var run = InLevel();
            // Carol holds Alice's body when Alice dies: the last hand on the victim is the suspect.
            Do(run, "Carol grab Alice");
            Do(run, "Alice dies");
            Do(run, "wait 1.5");
            Assert.Contains("Carol may have killed Alice", Do(run, "Bob screen"));
            Do(run, "Bob key J");
            Do(run, "wait 1");
            Assert.Contains("spectating: Carol", State(run, "Bob"));
            Assert.Contains("Players killed: 1", Do(run, "Bob screen")); // the hints card's tally
        }

        // ---- 36. Admin Menu for moderators ----

        [Fact]
        public void Job36_ModeratorOpensTheAdminMenuAndItsActionRunsOnTheHost()
        {
            using var run = InLevel("RepoAdminMenu");
            Assert.Contains("Admin Menu upgrade sliders repaired", Log(run, "Alice"));

            // A plain player's menu key stays shut (the Admin Menu's own host gate).
            Do(run, "Carol key F4");
            run.Execute("Carol click Players");
            Assert.False(run.LastOk, "Carol opened the Admin Menu");

            Do(run, "Bob key F4");
            Do(run, "Bob click Players");
            Do(run, "Bob click Carol");
            Do(run, "Bob click Kill");
            Do(run, "wait 1");
            Assert.Contains("Admin menu action 'Kill player' from Bob (" + run["Bob"].SteamId + ")", Log(run, "Alice"));
            Assert.Contains("dead", State(run, "Alice").Split('\n').First(l => l.Contains("Carol (")));
        }

        // ---- 37. Beside BanEnforcer, LateJoinPlus, MorePlayerList ----

        [Fact]
        public void Job37_BansMirrorToBanEnforcerAndTheModRunsBesideLateJoinPlusAndMorePlayerList()
        {
            using var run = Lobby("BanEnforcer", "LateJoinPlus", "MorePlayerList");
            var alice = Log(run, "Alice");
            Assert.Contains("LateJoinPlus is trimmed to its late joining", alice);
            Assert.DoesNotContain("LateJoinPlus switched SharePermissions off", alice);

            Do(run, "Alice click Close"); // Bob's member page, back to the Members list
            ClickRow(run, "Alice", "Carol");
            Do(run, "Alice click Kick or ban");
            Do(run, "Alice click Ban");
            Do(run, "Alice click Permanently");
            Do(run, "wait 1");
            string carol = run["Carol"].SteamId.ToString();
            Assert.Contains("[Info   :BanEnforcer] Banned " + carol + " (Carol)", Log(run, "Alice"));
            Assert.Contains(carol, Do(run, "Alice file BepInEx/config/Empress.BanEnforcer.bans.txt"));
            Assert.DoesNotContain("Carol", Do(run, "room"));

            // LateJoinPlus keeps its late joining: Dave joins the running level.
            Do(run, "Alice level level");
            Do(run, "start Dave BanEnforcer LateJoinPlus MorePlayerList");
            Do(run, "Dave join Alice");
            Do(run, "wait 2");
            Assert.Contains("Dave (" + run["Dave"].SteamId + ") health 100/100 (you)", State(run, "Dave"));

            // The ESC list: MorePlayerList's row mover stands aside for the mod's two columns.
            Do(run, "Alice key Esc");
            Assert.Contains("MorePlayerList's row mover (arrow keys, reset key) stands aside", Log(run, "Alice"));
            var esc = Do(run, "Alice screen");
            Assert.Contains("Bob", esc);
            Assert.Contains("Dave", esc);
        }

        // ---- the rules the jobs rest on ----

        static SpectateTickFacts Watching(bool startedDead = false) => new SpectateTickFacts
        {
            CameraAlive = true, CameraInNormalState = true, SelfAlive = !startedDead, StartedDead = startedDead,
            TargetPresent = true, Health = 100, LastHealth = 100, MayUse = true, PlaceAllows = true,
        };

        [Fact]
        public void SpectateEndRules_ASessionGoesOnUntilSomethingEndsIt()
        {
            var f = Watching();
            Assert.Equal(SpectateEnd.None, SpectateRules.EndReason(in f));
            f.EscPressed = true;
            Assert.Equal(SpectateEnd.Stopped, SpectateRules.EndReason(in f));
            // Hurt ends a living watcher's session only; a dead watcher's health does not count.
            f = Watching(); f.Health = 90;
            Assert.Equal(SpectateEnd.Hurt, SpectateRules.EndReason(in f));
            f = Watching(startedDead: true); f.Health = 0; f.LastHealth = 100;
            Assert.Equal(SpectateEnd.None, SpectateRules.EndReason(in f));
            f.SelfAlive = true;
            Assert.Equal(SpectateEnd.SelfRevived, SpectateRules.EndReason(in f));
            // Getting up from a tumble at the start is no move away.
            f = Watching(); f.SelfTumbling = true; f.GettingUp = true;
            Assert.Equal(SpectateEnd.None, SpectateRules.EndReason(in f));
            f.GettingUp = false;
            Assert.Equal(SpectateEnd.SelfMoved, SpectateRules.EndReason(in f));
            Assert.True(SpectateRules.ReturnsBody(SpectateEnd.Stopped));
            Assert.False(SpectateRules.ReturnsBody(SpectateEnd.SelfDied));
        }

        [Fact]
        public void SpectateSwitchOrder_WrapsAndNeverOffersTheWatchedOne()
        {
            var group = new[] { 2, 5, 9 };
            Assert.Equal(9, SpectateRules.Neighbour(group, 5, true));
            Assert.Equal(2, SpectateRules.Neighbour(group, 9, true));
            Assert.Equal(9, SpectateRules.Neighbour(group, 2, false));
            Assert.Equal(0, SpectateRules.Neighbour(new[] { 5 }, 5, true));
        }

        [Fact]
        public void GriefRules_KillsCoalesceAndLossesCountInARollingWindow()
        {
            GriefAlertCore.Reset();
            GriefAlertCore.RecordKill(3, 3, 10f); // self: no kill
            GriefAlertCore.RecordKill(3, 4, 10f);
            GriefAlertCore.RecordKill(3, 4, 10.3f); // the same victim counts once
            GriefAlertCore.RecordKill(3, 5, 10.6f);
            Assert.False(GriefAlertCore.TryTake(10.9f, out _));
            Assert.True(GriefAlertCore.TryTake(11f, out var kills));
            Assert.Equal((GriefAlertKind.Kills, 3, 2), (kills.Kind, kills.Culprit, kills.Count));

            // A slow drain: 6000 at 0 s has left the 60 s window when 6000 more go at 61 s.
            GriefAlertCore.Reset();
            GriefAlertCore.RecordValueLost(3, 6000f, 0f, 10000f);
            GriefAlertCore.RecordValueLost(3, 6000f, 61f, 10000f);
            Assert.False(GriefAlertCore.TryTake(70f, out _));
            // Inside the window it alerts once the losses stop for a second, or at the 5 s cap.
            GriefAlertCore.RecordValueLost(3, 5000f, 62f, 10000f);
            for (float t = 62.5f; t <= 67f; t += 0.5f) GriefAlertCore.RecordValueLost(3, 10f, t, 10000f);
            Assert.False(GriefAlertCore.TryTake(66.9f, out _));
            Assert.True(GriefAlertCore.TryTake(67f, out var loss));
            Assert.Equal(GriefAlertKind.ValueLost, loss.Kind);
            Assert.Equal(11100f, loss.Amount);
            Assert.False(GriefAlertCore.TryTake(80f, out _));
            GriefAlertCore.Reset();
        }

        [Fact]
        public void GriefAudience_NoAlertAboutYourselfAndModeratorsSeeNoneAboutStaff()
        {
            Assert.False(GriefAlertCore.Alerts(localIsHost: true, culpritIsLocal: true, false, false));
            Assert.True(GriefAlertCore.Alerts(localIsHost: true, false, false, culpritIsModerator: true));
            Assert.False(GriefAlertCore.Alerts(localIsHost: false, false, false, culpritIsModerator: true));
            Assert.False(GriefAlertCore.Alerts(localIsHost: false, false, culpritIsHost: true, false));
        }

        [Fact]
        public void KillCredit_ARecentHitWinsThenTheHolderAndNeverForAnEnemyKill()
        {
            PlayerStatsCore.Reset();
            PlayerStatsCore.RecordHit(4, 3, 10f);
            Assert.Equal(3, PlayerStatsCore.RecordDeath(4, false, 13f, holder: 5)); // 3 s: still the hitter's
            PlayerStatsCore.RecordHit(4, 3, 20f);
            Assert.Equal(5, PlayerStatsCore.RecordDeath(4, false, 23.1f, holder: 5)); // too late: the holder
            PlayerStatsCore.RecordHit(4, 3, 30f);
            Assert.Equal(0, PlayerStatsCore.RecordDeath(4, true, 30.5f, holder: 5)); // an enemy's kill
            Assert.Equal(0, PlayerStatsCore.RecordDeath(4, false, 40f, holder: 4));
            Assert.Equal((1, 1), (PlayerStatsCore.Get(3).PlayersKilled, PlayerStatsCore.Get(5).PlayersKilled));
            Assert.Equal(4, PlayerStatsCore.Get(4).Deaths);
            Assert.Equal(0, PlayerStatsCore.Culprit(holder: 5, causer: 0, enemyReached: true));
            Assert.Equal(3, PlayerStatsCore.Culprit(holder: 5, causer: 3, enemyReached: true));
            PlayerStatsCore.Reset();
        }
    }
}
