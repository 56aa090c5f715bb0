// Jobs 26-30 (looks and voice), run through stubs/Host: name colours, lobby heads, the private
// channel, 1-on-1 calls and voice hold. Alice hosts; Bob is promoted to moderator through the
// member page's Access tab, as a host does; Carol is a plain player.
using System;
using System.Collections;
using System.Linq;
using Host;
using SharePermissions.Players;
using Xunit;
using static SharePermissions.Tests.Steps;

namespace SharePermissions.Tests
{
    public class JobsLooksVoiceTests
    {
        // Alice hosts, Bob (and Carol) join; Alice promotes Bob through the member page's Access tab.
        static Runner Lobby(bool carol = true)
        {
            var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            if (carol) { Do(run, "start Carol"); Do(run, "Carol join Alice"); }
            Do(run, "wait 3");
            Do(run, "Alice click Mod");
            Do(run, "Alice click Bob");
            Do(run, "Alice click Access");
            Do(run, "Alice click Promote to moderator");
            Do(run, "Alice click Permanently");
            Do(run, "Alice click Close");
            Do(run, "Alice click Close");
            Do(run, "wait 2");
            return run;
        }

        // Clicks the last button on the screen that shows no caption: an icon (the panel's header
        // mic, a colour swatch).
        static void ClickIcon(Runner run, string who)
        {
            Assert.True(run.Click(run[who], ""), who + ": no icon button");
            run.Frames(5);
        }

        // Moves the mouse onto a part of the UI (a GameObject by name) at this fraction of its
        // width, half its height.
        static void MouseOn(Runner run, string who, string objectName, float along)
        {
            var inst = run[who];
            var (x, y) = inst.Run(() =>
            {
                var goType = inst.Type("UnityEngine.GameObject");
                var go = goType.GetMethod("Find", new[] { typeof(string) }).Invoke(null, new object[] { objectName });
                Assert.True(go != null, who + ": no " + objectName + " on the screen");
                var rect = goType.GetProperty("transform").GetValue(go);
                var v3 = inst.Type("UnityEngine.Vector3");
                var corners = Array.CreateInstance(v3, 4);
                rect.GetType().GetMethod("GetWorldCorners").Invoke(rect, new object[] { corners });
                float X(int i) => (float)v3.GetField("x").GetValue(corners.GetValue(i));
                float Y(int i) => (float)v3.GetField("y").GetValue(corners.GetValue(i));
                return (X(0) + (X(2) - X(0)) * along, (Y(0) + Y(2)) / 2f);
            });
            Do(run, FormattableString.Invariant($"{who} mouse {x} {y}"));
        }

        // The colour of the name plate over `name`'s head in `viewer`'s game, as rrggbb.
        static string PlateColor(Runner run, string viewer, string name)
        {
            var inst = run[viewer];
            return inst.Run(() =>
            {
                var director = inst.Type("GameDirector").GetField("instance").GetValue(null);
                var players = (IEnumerable)director.GetType().GetField("PlayerList").GetValue(director);
                var avatar = players.Cast<object>().Single(p => (string)p.GetType().GetField("playerName").GetValue(p) == name);
                var plate = avatar.GetType().GetField("worldSpaceUIPlayerName").GetValue(avatar);
                var text = plate.GetType().GetField("text").GetValue(plate);
                var color = text.GetType().GetProperty("color").GetValue(text);
                int C(string f) => (int)Math.Round((float)color.GetType().GetField(f).GetValue(color) * 255f);
                return $"{C("r"):x2}{C("g"):x2}{C("b"):x2}";
            });
        }

        // Whether `listener` plays this actor's private-channel stream: its speaker, stopped, plays
        // again a second later.
        static bool PrivateHeard(Runner run, string listener, int actor)
        {
            var inst = run[listener];
            var go = inst.Run(() => Find(inst, "SP_PrivSpeaker_a" + actor));
            var source = inst.Run(() => go.GetType().GetMethod("GetComponent", Type.EmptyTypes)
                .MakeGenericMethod(inst.Type("UnityEngine.AudioSource")).Invoke(go, null));
            inst.Run(() => source.GetType().GetMethod("Stop").Invoke(source, null));
            Do(run, "wait 1");
            return inst.Run(() => (bool)source.GetType().GetProperty("isPlaying").GetValue(source));
        }

        // How loud `name`'s voice plays in `listener`'s game (the voice's AudioSource volume).
        static float VoiceVolume(Runner run, string listener, string name)
        {
            var inst = run[listener];
            return inst.Run(() =>
            {
                var director = inst.Type("GameDirector").GetField("instance").GetValue(null);
                var players = (IEnumerable)director.GetType().GetField("PlayerList").GetValue(director);
                var avatar = players.Cast<object>().Single(p => (string)p.GetType().GetField("playerName").GetValue(p) == name);
                var voice = avatar.GetType().GetField("voiceChat").GetValue(avatar);
                var source = voice.GetType().GetField("audioSource").GetValue(voice);
                return (float)source.GetType().GetProperty("volume").GetValue(source);
            });
        }

        // The scale of the mute icon on `name`'s head in `viewer`'s lobby list.
        static float MuteIconScale(Runner run, string viewer, string name)
        {
            var inst = run[viewer];
            return inst.Run(() =>
            {
                var find = inst.Type("UnityEngine.Object").GetMethods()
                    .First(m => m.Name == "FindObjectsOfType" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
                var heads = (IEnumerable)find.MakeGenericMethod(inst.Type("MenuPlayerHead")).Invoke(null, null);
                var head = heads.Cast<object>().Single(h =>
                {
                    var avatar = h.GetType().GetField("playerAvatar").GetValue(h);
                    return avatar != null && (string)avatar.GetType().GetField("playerName").GetValue(avatar) == name;
                });
                var icon = head.GetType().GetField("muteIconTransform").GetValue(head);
                var scale = icon.GetType().GetProperty("localScale").GetValue(icon);
                return (float)scale.GetType().GetField("x").GetValue(scale);
            });
        }

        static string ConfigValue(Runner run, string who, string key) =>
            Do(run, $"{who} file BepInEx/config/RED.SharePermissions.cfg").Split('\n')
                .Select(l => l.Trim()).First(l => l.StartsWith(key + " = ", StringComparison.Ordinal)).Substring(key.Length + 3);

        // Job 26: the moderator picks their own name colour in Settings; the host takes it (OwnColor)
        // and the host pins a colour on Carol from her member page; NameColors syncs both to the
        // room, so in a level every plate shows its colour: Bob's own, Carol's pinned one, the
        // host colour on Alice.
        [Fact]
        public void NameColors_OwnAndPinnedColoursTintThePlatesForEveryone()
        {
            using var run = Lobby();
            Do(run, "Bob click Mod");
            Do(run, "Bob click Settings");
            Do(run, "Bob click Looks");
            Do(run, "Bob click Your name color Host's choice");
            ClickIcon(run, "Bob");                       // a swatch
            string own = ConfigValue(run, "Bob", "MyModeratorColor");
            Assert.Matches("^[0-9a-f]{6}$", own);
            Assert.Contains("[Your name color #" + own + "]", Do(run, "Bob screen"));
            Do(run, "Bob key Esc");
            Do(run, "wait 2");
            Assert.Contains($"Own name color from actor 2: #{own}", Log(run, "Alice"));

            Do(run, "Alice click Mod");
            Do(run, "Alice click Carol");
            Do(run, "Alice click Looks");
            Do(run, "Alice click Set name color");
            ClickIcon(run, "Alice");
            string pinned = ConfigValue(run, "Alice", "NameColorOverrides");
            Assert.Matches($"^{run["Carol"].SteamId}:[0-9a-f]{{6}}$", pinned);
            pinned = pinned.Split(':')[1];
            Do(run, "Alice key Esc");
            Do(run, "Alice key Esc");

            Do(run, "Alice level level");
            Do(run, "wait 2");
            Assert.Equal(own, PlateColor(run, "Carol", "Bob"));
            Assert.Equal(ConfigValue(run, "Alice", "NameColorHost"), PlateColor(run, "Carol", "Alice"));
            Assert.Equal(own, PlateColor(run, "Alice", "Bob"));
            Assert.Equal(pinned, PlateColor(run, "Bob", "Carol"));
        }

        // Job 26, the host's side: the host picks another moderator colour in Settings > Looks; it
        // is saved and reaches the moderator's Settings.
        [Fact]
        public void NameColors_HostsModeratorColourReachesTheModerator()
        {
            using var run = Lobby(false);
            Do(run, "Alice click Mod");
            Do(run, "Alice click Settings");
            Do(run, "Alice click Looks");
            Do(run, "Alice click Moderator #66b2ff");
            ClickIcon(run, "Alice");
            string mod = ConfigValue(run, "Alice", "NameColorModerator");
            Assert.Matches("^[0-9a-f]{6}$", mod);
            Assert.NotEqual("66b2ff", mod);
            Assert.Contains("[Moderator #" + mod + "]", Do(run, "Alice screen"));
            Do(run, "wait 2");

            Do(run, "Bob click Mod");
            Do(run, "Bob click Settings");
            Do(run, "Bob click Looks");
            Assert.Contains("Moderator #" + mod, Do(run, "Bob screen"));
        }

        // Job 27: the moderator picks their own lobby head in Settings > Looks (OwnHead), which the
        // host's picker for Bob then shows as current; the host picks another host head, and
        // HeadStyleSync carries it to the moderator's Settings.
        [Fact]
        public void LobbyHeads_OwnPickReachesTheHostAndTheHostsPickReachesTheModerator()
        {
            using var run = Lobby(false);
            Do(run, "Bob click Mod");
            Do(run, "Bob click Settings");
            Do(run, "Bob click Looks");
            for (int i = 0; i < 4; i++) Do(run, "Bob key S");   // scrolls down to the row
            Do(run, "Bob click Your head Host's choice");
            Do(run, "Bob click Top hat");
            Assert.Contains("[Your head Top hat]", Do(run, "Bob screen"));
            Assert.Contains("Host Halo", Do(run, "Bob screen"));
            Do(run, "Bob key Esc");
            Do(run, "wait 2");

            Do(run, "Alice click Mod");
            Do(run, "Alice click Bob");
            Do(run, "Alice click Looks");
            Do(run, "Alice click Set lobby head");
            Assert.Contains("[Top hat (current)]", Do(run, "Alice screen"));
            Do(run, "Alice click Close");
            Do(run, "Alice click Close");
            Do(run, "Alice click Settings");
            Do(run, "Alice click Looks");
            Do(run, "Alice click Host Halo");
            Do(run, "Alice click Captain");
            Assert.Contains("[Host Captain]", Do(run, "Alice screen"));
            Do(run, "wait 2");

            Do(run, "Bob click Mod");
            Do(run, "Bob click Settings");
            Do(run, "Bob click Looks");
            var bob = Do(run, "Bob screen");
            Assert.Contains("Host Captain", bob);
            Assert.DoesNotContain("Host Halo", bob);
        }

        // Job 28: the host opens the team channel from the panel's voice tab; the moderator is put
        // on it (the HUD shows the team and its members; both sit in one private voice room and
        // play each other's stream), the player is not; in a level the moderator's push-to-talk (key
        // up) does not show him muted, and the members no longer hear the player's game voice; closing
        // it (from the ESC menu's Mod panel) takes the moderator off and Carol is heard again.
        [Fact]
        public void PrivateChannel_HostOpensTheTeamChannelForModerators()
        {
            using var run = Lobby();
            Do(run, "Alice click Mod");
            ClickIcon(run, "Alice");                     // the header mic: the voice tab
            Do(run, "Alice click Start private channel: all moderators");
            Do(run, "wait 3");

            var bob = Do(run, "Bob screen");
            Assert.Contains("Team channel", bob);
            Assert.Contains("Private voice channel opened by host", bob);
            Assert.Contains("On the channel: Alice, Bob", Do(run, "Alice screen"));
            Assert.DoesNotContain("Team channel", Do(run, "Carol screen"));
            var voiceRoom = run.Relay.Rooms().Single(r => r.Name.StartsWith("spv", StringComparison.Ordinal));
            Assert.Equal(new[] { "Alice", "Bob" }, voiceRoom.Actors.Select(a => a.Label).OrderBy(n => n));
            Assert.Contains("Private voice: speaker for actor 1", Log(run, "Bob"));     // each plays the other
            Assert.Contains("Private voice: speaker for actor 2", Log(run, "Alice"));
            Assert.DoesNotContain("Private voice: speaker", Log(run, "Carol"));
            // The game's mute toggle (M): Bob is shown muted and his stream stops; pressed again, back.
            Assert.True(PrivateHeard(run, "Alice", 2));
            foreach (bool muted in new[] { true, false })
            {
                Do(run, "Bob key M");
                Do(run, "wait 1");
                Assert.Equal(muted, (bool)run.Relay.Rooms().Single(r => r.Name.StartsWith("spv", StringComparison.Ordinal))
                    .Actors.Single(a => a.Label == "Bob").Properties["spMuted"]);
                Assert.Equal(muted, run["Alice"].Run(() => Find(run["Alice"], "MutedMic") != null));
                Assert.Equal(!muted, PrivateHeard(run, "Alice", 2));
            }

            Do(run, "Alice key Esc");
            Do(run, "Alice level level");
            Do(run, "wait 2");
            Do(run, "Bob key Esc");                      // push-to-talk on, its key up: not shown muted
            Do(run, "Bob click Settings");
            Do(run, "Bob click Audio");
            Do(run, "Bob click ON");
            Do(run, "wait 1");
            voiceRoom = run.Relay.Rooms().Single(r => r.Name.StartsWith("spv", StringComparison.Ordinal));
            Assert.False((bool)voiceRoom.Actors.Single(a => a.Label == "Bob").Properties["spMuted"]);
            Assert.Equal(0f, VoiceVolume(run, "Bob", "Carol"));   // members hear only members
            Assert.True(VoiceVolume(run, "Bob", "Alice") > 0f);
            Assert.True(VoiceVolume(run, "Carol", "Bob") > 0f);

            Do(run, "Alice key Esc");                    // the ESC menu's Mod button
            Do(run, "Alice click Mod");
            Do(run, "Alice click Private channel: ON - all moderators");
            Do(run, "wait 3");
            Assert.DoesNotContain("Team channel", Do(run, "Bob screen"));
            Assert.True(VoiceVolume(run, "Bob", "Carol") > 0f);
            Assert.DoesNotContain(run.Relay.Rooms(), r => r.Name.StartsWith("spv", StringComparison.Ordinal) && r.Actors.Any());
        }

        // Job 29: the host sets a wait between calls; the moderator asks Carol for a 1-on-1 from the
        // voice tab; Carol gets the invite prompt and accepts with its key; both are on a private
        // call (HUD, voice room), Alice is not; Carol's hang-up key ends it and Bob is told; Bob
        // must now wait before he can call again.
        [Fact]
        public void OneOnOne_ModeratorCallsAPlayerWhoAcceptsAndHangsUp()
        {
            using var run = Lobby();
            Do(run, "Alice click Mod");
            Do(run, "Alice click Settings");
            Do(run, "Alice click Calls");
            Do(run, "Alice click >");                    // Wait between calls: 1 min
            Do(run, "Alice key Esc");
            Do(run, "wait 1");
            Do(run, "Bob click Mod");
            ClickIcon(run, "Bob");
            Do(run, "Bob click 1-on-1: Carol");
            Do(run, "wait 1");
            Assert.Contains("Waiting for Carol", Do(run, "Bob screen"));
            var prompt = Do(run, "Carol screen");
            Assert.Contains("Bob wants a 1-on-1", prompt);
            Assert.Contains("Accept", prompt);

            Do(run, "Carol key Y");
            Do(run, "wait 3");
            var carol = Do(run, "Carol screen");
            Assert.Contains("Private channel", carol);
            Assert.Contains("Hang up", carol);
            Assert.DoesNotContain("Private channel", Do(run, "Alice screen"));
            var voiceRoom = run.Relay.Rooms().Single(r => r.Name.StartsWith("spv", StringComparison.Ordinal));
            Assert.Equal(new[] { "Bob", "Carol" }, voiceRoom.Actors.Select(a => a.Label).OrderBy(n => n));

            Do(run, "Carol key End");
            Do(run, "wait 3");
            Assert.Contains("Carol hung up", Do(run, "Bob screen"));
            Assert.DoesNotContain("Hang up", Do(run, "Carol screen"));
            Assert.DoesNotContain(run.Relay.Rooms(), r => r.Name.StartsWith("spv", StringComparison.Ordinal) && r.Actors.Any());

            Do(run, "wait 3");
            Assert.Contains("You can start another 1-on-1 in 0:5", Do(run, "Bob screen"));
            Do(run, "Bob click 1-on-1: Carol");
            Do(run, "wait 1");
            Assert.DoesNotContain("wants a 1-on-1", Do(run, "Carol screen"));
        }

        // Job 29, a player's side: Carol calls the moderator from her "1-on-1 calls" panel and he
        // declines with the prompt's key (Carol is told); once the host switches "Players may call
        // the team" off, Carol's panel says so instead of offering calls.
        [Fact]
        public void OneOnOne_PlayerCallsTheTeamUntilTheHostStopsIt()
        {
            using var run = Lobby();
            Do(run, "Carol click Mod");
            Do(run, "Carol click 1-on-1: Bob Moderator");
            Do(run, "wait 1");
            Assert.Contains("Waiting for Bob", Do(run, "Carol screen"));
            Assert.Contains("Carol wants a 1-on-1", Do(run, "Bob screen"));
            Do(run, "Bob key N");
            Do(run, "wait 1");
            Assert.Contains("Bob declined", Do(run, "Carol screen"));
            Do(run, "Carol key Esc");

            Do(run, "Alice click Mod");
            Do(run, "Alice click Settings");
            Do(run, "Alice click Calls");
            Do(run, "Alice click Off");                  // Players may call the team
            Do(run, "wait 2");
            Do(run, "Carol click Mod");
            var carol = Do(run, "Carol screen");
            Assert.Contains("The host is not taking calls from players right now.", carol);
            Assert.DoesNotContain("1-on-1: Bob", carol);
        }

        // Job 30: the moderator drags Carol's "Mic for everyone" slider on her member page to the
        // muted end and sets it; the host holds her microphone (log, no refusal), both the
        // moderator and Carol are told, her head's mute icon grows on the lobby lists, and, after
        // she leaves and comes back, nobody hears her in a level while Bob is still heard.
        [Fact]
        public void VoiceHold_ModeratorMutesAPlayersMicForEveryone()
        {
            using var run = Lobby();
            Do(run, "Bob click Mod");
            Do(run, "Bob click Carol");
            MouseOn(run, "Bob", "SP Mic Slider", 0.02f);
            Do(run, "Bob key Mouse0");
            Do(run, "Bob click Set");
            Do(run, "wait 1");

            Assert.Contains("Carol is muted for everyone", Do(run, "Bob screen"));
            Assert.Contains("Bob muted your microphone for everyone", Do(run, "Carol screen"));
            var alice = Log(run, "Alice");
            Assert.Contains("Microphone held at 0% for Carol (actor 3) for Bob", alice);
            Assert.DoesNotContain("VoiceHold from Bob refused", alice);
            Assert.Equal(1.45f, MuteIconScale(run, "Alice", "Carol"), 2);   // the held-mute icon
            Assert.Equal(1.45f, MuteIconScale(run, "Carol", "Carol"), 2);
            Assert.Equal(0f, MuteIconScale(run, "Alice", "Bob"));

            Do(run, "Carol leave");                      // the hold follows her Steam id
            Do(run, "wait 2");
            Do(run, "Carol join Alice");
            Do(run, "wait 3");
            Do(run, "Alice level level");
            Do(run, "wait 2");
            Assert.Equal(0f, VoiceVolume(run, "Alice", "Carol"));
            Assert.Equal(0f, VoiceVolume(run, "Bob", "Carol"));
            Assert.True(VoiceVolume(run, "Alice", "Bob") > 0f);
        }

        // ---- the rules the jobs rest on ----

        static string Hex(UnityEngine.Color? c) => c.HasValue ? NameColors.ToHex(c.Value) : null;

        // Name colours: a moderator's own colour within 60 (RGB distance) of the host colour shows
        // the moderator colour instead; malformed wire entries keep the defaults or are dropped.
        [Fact]
        public void NameColors_ResolveFromTheHostsWire()
        {
            const string mod = "76561198000000002";
            NameColors.SetFromWire("host=ffd24a;mod=66b2ff",
                "2=ff954a;3=ff974a;4=nothex;0=00ff00;x=00ff00");
            Assert.Equal("ffd24a", Hex(NameColors.Resolve("76561198000000001", ModRole.Host, 1)));
            Assert.Equal("ff954a", Hex(NameColors.Resolve(mod, ModRole.Moderator, 2))); // 61 away
            Assert.Equal("66b2ff", Hex(NameColors.Resolve(mod, ModRole.Moderator, 3))); // 59 away
            Assert.Equal("66b2ff", Hex(NameColors.Resolve(mod, ModRole.Moderator, 4)));
            Assert.Null(NameColors.Resolve("76561198000000005", ModRole.ModUser, 5));

            NameColors.SetFromWire("host=zzzzzz;mod=12345;" + mod + "=00ff00", "");
            Assert.Equal("ffd24a", Hex(NameColors.HostColor));
            Assert.Equal("66b2ff", Hex(NameColors.ModeratorColor));
            Assert.Equal("00ff00", Hex(NameColors.Resolve(mod, ModRole.Moderator, 2)));
        }

        // Lobby heads: a moderator's own pick must name a known head (empty clears it); the host's
        // wire reads an unknown head as no head and drops overrides on malformed Steam ids; a
        // per-player override beats a moderator's own pick, which beats the moderator head; a
        // client shows nothing before the host's state lands; the moderator head passes for a
        // role head on a player, not on the moderator.
        [Fact]
        public void LobbyHeads_PicksWireAndResolution()
        {
            Assert.Equal(RoleLookAlike.ModeratorHead, AvatarSlotsCore.RoleLookAlikeOf("horns", HeadRole.None, "halo", "horns"));
            Assert.Equal(RoleLookAlike.None, AvatarSlotsCore.RoleLookAlikeOf("horns", HeadRole.Moderator, "halo", "horns"));

            Assert.True(HeadStylesCore.TryParseOwnPick("", out string cleared) && cleared == null);
            Assert.True(HeadStylesCore.TryParseOwnPick(" TopHat ", out string pick) && pick == "tophat");
            Assert.False(HeadStylesCore.TryParseOwnPick("crown-of-nothing", out _));

            const string bob = "76561198000000002", carol = "76561198000000003";
            var set = HeadStylesCore.FromWire($"host=CAPTAIN;mod=bogus;{carol}=antenna;notasteamid=mohawk");
            Assert.Equal("captain", set.HostHead);
            Assert.Equal(HeadStylesCore.Default, set.ModeratorHead);   // an unknown head lands as no head
            Assert.Equal(new[] { carol }, set.Overrides.Keys.ToArray());

            Assert.Equal("tophat", HeadStylesCore.Resolve(set, true, false, bob, HeadRole.Moderator, "tophat"));
            Assert.Equal(HeadStylesCore.Default, HeadStylesCore.Resolve(set, true, false, bob, HeadRole.Moderator, "bogus"));
            Assert.Equal("antenna", HeadStylesCore.Resolve(set, true, false, carol, HeadRole.Moderator, "tophat"));
            Assert.Null(HeadStylesCore.Resolve(set, true, false, "76561198000000004", HeadRole.None));
            Assert.Null(HeadStylesCore.Resolve(set, false, false, bob, HeadRole.Moderator, "tophat"));
            Assert.Equal("tophat", HeadStylesCore.Resolve(set, false, true, bob, HeadRole.Moderator, "tophat"));
        }

        // Voice hold: only canonical levels 0..100 in steps of 5 pass the wire; nobody holds
        // themself or the host; a moderator may not hold a moderator or a protected player, but
        // may give them back their microphone; the host may hold a moderator.
        [Fact]
        public void VoiceHold_LevelsAndWhoMayBeHeld()
        {
            foreach (var bad in new[] { "05", "7", "-5", "+5", "105", " 5", "", null })
                Assert.False(VoiceHoldCore.TryParseLevel(bad, out _), bad ?? "null");
            Assert.True(VoiceHoldCore.TryParseLevel("100", out int normal) && normal == 100);
            Assert.True(VoiceHoldCore.TryParseLevel("0", out int muted) && muted == 0);
            Assert.Equal(1f, VoiceHoldCore.HeardLevel(5, 10));   // a faint hold is never silent
            Assert.Equal(0f, VoiceHoldCore.HeardLevel(0, 80));

            bool Allowed(int target, int requester, bool byHost, bool clearing = false, bool mod = false, bool prot = false) =>
                VoiceHoldCore.Allowed(target, requester, 1, byHost, clearing, mod, prot);
            Assert.False(Allowed(1, 2, false));               // the host
            Assert.False(Allowed(1, 1, true));                // the host itself
            Assert.False(Allowed(2, 2, false));               // oneself
            Assert.False(Allowed(3, 2, false, mod: true));
            Assert.False(Allowed(3, 2, false, prot: true));
            Assert.True(Allowed(3, 2, false, clearing: true, prot: true));
            Assert.True(Allowed(3, 1, true, mod: true));
            Assert.True(Allowed(3, 2, false));
        }

        // Calls: no player-to-player call; a player's call needs the host's "players may call";
        // a moderator's call to a player who is not present is not put through; the host is not
        // a requester; at accept a moderator must still hold the 1-on-1 permission.
        [Fact]
        public void Calls_WhoMayCallWhom()
        {
            var P = CallRole.Player;
            var M = CallRole.Moderator;
            var H = CallRole.Host;
            Assert.Equal(RequestVerdict.Drop, PlayerCallPolicy.CheckRequest(P, P, true, true));
            Assert.Equal(RequestVerdict.Closed, PlayerCallPolicy.CheckRequest(P, M, true, false));
            Assert.Equal(RequestVerdict.Proceed, PlayerCallPolicy.CheckRequest(P, H, false, true));
            Assert.Equal(RequestVerdict.NotReady, PlayerCallPolicy.CheckRequest(M, P, false, true));
            Assert.Equal(RequestVerdict.Proceed, PlayerCallPolicy.CheckRequest(M, P, true, false));
            Assert.Equal(RequestVerdict.Drop, PlayerCallPolicy.CheckRequest(H, P, true, true));
            Assert.False(PlayerCallPolicy.MayOpenAtAccept(P, false, P, true));
            Assert.False(PlayerCallPolicy.MayOpenAtAccept(M, false, P, true)); // lost the voice permission
        }

        // Calls: one invitation at a time; only the invited player answers it; a decline holds
        // that ordered pair for 30 s (the other direction stays open).
        [Fact]
        public void Calls_InvitationsAndTheDeclineCooldown()
        {
            Voice1on1Invites.Reset();
            Assert.Equal(Voice1on1Refusal.Invalid, Voice1on1Invites.TryOpen(2, 2, 0f, out _));
            Assert.Equal(Voice1on1Refusal.None, Voice1on1Invites.TryOpen(2, 3, 0f, out int id));
            Assert.Equal(Voice1on1Refusal.Busy, Voice1on1Invites.TryOpen(4, 5, 0f, out _));
            Assert.False(Voice1on1Invites.TryAccept(id, 4, out _, out _));
            Assert.True(Voice1on1Invites.Decline(id, 3, 1f, out int requester));
            Assert.Equal(2, requester);
            Assert.Equal(Voice1on1Refusal.DeclineCooldown, Voice1on1Invites.TryOpen(2, 3, 30.9f, out _));
            Assert.Equal(Voice1on1Refusal.None, Voice1on1Invites.TryOpen(3, 2, 2f, out int back));
            Assert.True(Voice1on1Invites.TryAccept(back, 2, out _, out _));
            Assert.Equal(Voice1on1Refusal.None, Voice1on1Invites.TryOpen(2, 3, 31f, out _));
            Voice1on1Invites.Reset();
        }

        // Calls: a limited call ends at its length; the caller then waits out the wait between
        // calls (whole seconds, rounded up); an unanswered invitation holds the pair as no-answer.
        [Fact]
        public void Calls_TimeLimitWaitBetweenCallsAndNoAnswer()
        {
            Voice1on1Invites.Reset();
            Voice1on1Invites.BeginLimited(2, 0f, 60f, 120f);
            Assert.False(Voice1on1Invites.LimitExpired(59.9f));
            Assert.True(Voice1on1Invites.LimitExpired(60f));
            Assert.Equal(30, Voice1on1Invites.LimitRemainingSeconds(30.4f));
            Voice1on1Invites.BeginLimited(5, 61f, 60f, 0f);         // a new limit ends the last one
            Assert.Equal(120, Voice1on1Invites.CooldownRemaining(2, 61f));
            Assert.Equal(1, Voice1on1Invites.CooldownRemaining(2, 180.5f));
            Assert.Equal(0, Voice1on1Invites.CooldownRemaining(2, 181f));
            Voice1on1Invites.EndLimited(70f);
            Assert.Equal(0, Voice1on1Invites.CooldownRemaining(5, 70f)); // no wait set

            Assert.Equal(Voice1on1Refusal.None, Voice1on1Invites.TryOpen(2, 3, 100f, out _));
            Assert.False(Voice1on1Invites.Expire(129.9f, true, out _, out _));
            Assert.True(Voice1on1Invites.Expire(130f, true, out int requester, out int target));
            Assert.Equal((2, 3), (requester, target));
            Assert.Equal(Voice1on1Refusal.NoAnswerCooldown, Voice1on1Invites.TryOpen(2, 3, 140f, out _));
            Voice1on1Invites.Reset();
        }
    }
}
