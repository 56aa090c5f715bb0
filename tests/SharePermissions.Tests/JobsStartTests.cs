// Jobs 1-7 of the mod (start and frame: load, live settings, the mod panel, the Settings tab,
// language, notifications, the API for other mods), each run the way its users run it: game
// instances driven through stubs/Host's Runner, read off the screen, the log, the files and the
// room. Below them, a few unit tests of the rules these jobs rest on.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using HarmonyLib;
using Host;
using SharePermissions.Core;
using SharePermissions.UI;
using Xunit;
using static SharePermissions.Tests.Steps;

namespace SharePermissions.Tests
{
    public class JobsStartTests
    {
        const string TokenA = "0123456789abcdef0123456789abcdef";
        const string TokenB = "fedcba9876543210fedcba9876543210";


        static string Screen(Runner run, string who) => Do(run, who + " screen");

        static string Log(Runner run, string who) => string.Join("\n", run[who].AllLog());

        static string Cfg(Runner run, string who) =>
            File.ReadAllText(Path.Combine(run[who].BepInExRoot, "config", "RED.SharePermissions.cfg"));

        static string DataFile(Runner run, string who, string name) =>
            Directory.GetFiles(run[who].LocalAppData, name, SearchOption.AllDirectories).SingleOrDefault();

        // Alice hosts MyLobby, Bob joins it.
        static Runner Lobby()
        {
            var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            Do(run, "wait 2");
            return run;
        }

        // Clicks the button whose caption starts with these words (a members row carries its
        // health, ping and role after the name).
        static void ClickStarting(Runner run, string who, string start)
        {
            var m = Regex.Match(Screen(run, who), @"\[(" + Regex.Escape(start) + @"[^\]]*)\]");
            Assert.True(m.Success, $"{who}: no button starting with {start}\n{Screen(run, who)}");
            Do(run, $"{who} click {m.Groups[1].Value}");
        }

        // The host's own way: Mod panel, Bob's row, Access, Promote to moderator, Permanently.
        static void Promote(Runner run)
        {
            Do(run, "Alice click Mod");
            Do(run, "Alice click Members");
            ClickStarting(run, "Alice", "Bob ");
            Do(run, "Alice click Access");
            Do(run, "Alice click Promote to moderator");
            Do(run, "Alice click Permanently");
            Assert.True(run.FramesUntil(() => Log(run, "Bob").Contains("Added moderator: " + run["Bob"].SteamId), 5),
                "Bob was not made a moderator\n" + Log(run, "Bob"));
            Do(run, "Alice key Escape");
            Do(run, "Alice key Escape");
            Do(run, "frames 10");
        }

        // Sets a config entry inside the game, as a config manager does (entry.BoxedValue).
        static void SetSetting(GameInstance inst, string entry, object value)
        {
            var e = inst.Get("SharePermissions.Core.ModConfig", entry);
            inst.Run(() => e.GetType().GetProperty("BoxedValue").SetValue(e, value));
        }

        static object Enum(GameInstance inst, string type, string name) => System.Enum.Parse(inst.Type(type), name);

        // ---- 1. Load ----

        [Fact]
        public void Job1_Load_WritesConfig_MigratesTokenStores_AppliesEveryPatchClass()
        {
            using var run = new Runner();
            // Before the first start: a 2.29 grants file in the BepInEx config folder, a grant
            // and a held token left in the config entries.
            var config = Path.Combine(run.RunFolder, "Alice", "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "SharePermissions.PromotedTokens.dat"), TokenA);
            File.WriteAllText(Path.Combine(config, "RED.SharePermissions.cfg"), "[Moderators]\nPromotedTokens = " + TokenB + "\nMyModeratorTokens = 76561198000000009:" + TokenA + "\n");

            Do(run, "start Alice");
            Do(run, "frames 5");
            var alice = run["Alice"];

            var log = Log(run, "Alice");
            Assert.Contains("RED.SharePermissions v2.51.1 has loaded!", log);
            Assert.DoesNotContain("failed to apply", log);
            Assert.DoesNotContain("failed to initialize", log);
            Assert.Contains("Moved 1 issued moderator grant(s) from the config file", log);

            // The config is bound and written: every section, the defaults, the import entry cleared.
            var cfg = Cfg(run, "Alice");
            foreach (var line in new[] { "[General]", "[Moderators]", "[Lobby]", "[Notifications]", "ModMenuKey = F7", "WhoCanJoin = Everyone" })
                Assert.Contains(line, cfg);
            Assert.Matches(@"(?m)^PromotedTokens = *\r?$", cfg);
            Assert.Matches(@"(?m)^MyModeratorTokens = *\r?$", cfg);

            // The grants moved out of the BepInEx folder into the private data folder, both kept.
            Assert.False(File.Exists(Path.Combine(config, "SharePermissions.PromotedTokens.dat")));
            var grants = DataFile(run, "Alice", "SharePermissions.PromotedTokens.dat");
            Assert.NotNull(grants);
            Assert.Contains(TokenA, File.ReadAllText(grants));
            Assert.Contains(TokenB, File.ReadAllText(grants));
            // The token Alice holds for another host, moved to its own file as well.
            var held = DataFile(run, "Alice", "SharePermissions.MyModeratorTokens.dat");
            Assert.NotNull(held);
            Assert.Contains("76561198000000009:" + TokenA, File.ReadAllText(held));

            // Every patch class of the mod has its patch methods on a method of Alice's game (or of
            // the shared runtime). Harmony is shared by every game of the process and names a
            // patch method by its type's name, so the patched methods are picked by their game.
            var mod = alice.Assembly("SharePermissions");
            var game = AssemblyLoadContext.GetLoadContext(mod);
            var patchClasses = AccessTools.GetTypesFromAssembly(mod).Where(t => t.IsDefined(typeof(HarmonyPatch), false)).ToList();
            Assert.NotEmpty(patchClasses);
            var applied = Harmony.GetAllPatchedMethods()
                .Where(m => AssemblyLoadContext.GetLoadContext(m.Module.Assembly) is var c && (c == game || c == AssemblyLoadContext.Default))
                .Select(Harmony.GetPatchInfo).Where(i => i != null)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == "RED.SharePermissions")
                .Select(p => p.PatchMethod.DeclaringType.FullName).ToHashSet();
            var missing = patchClasses.Where(t => !applied.Contains(t.FullName)).Select(t => t.FullName).ToList();
            Assert.True(missing.Count == 0, "not applied: " + string.Join(", ", missing));

            // The modules run: the heartbeat ticked (language detection), the main menu has the
            // mod's button.
            Assert.Contains("Language guess", log);
            Assert.Matches(@"\[Mod \[F7\]\]", Screen(run, "Alice"));
        }

        // ---- 2. Live settings ----

        [Fact]
        public void Job2_LiveSettings_CapsResent_WhoCanJoinReapplied_HeadsRebroadcast_EditedTokenFileRevokes()
        {
            using var run = Lobby();
            // The host stops calls from players: the capabilities are resent, Bob's calls panel says so.
            SetSetting(run["Alice"], "Voice1on1PlayersMayCall", false);
            Do(run, "wait 2");
            Do(run, "Bob key F7");
            Do(run, "frames 10");
            Assert.Contains("The host is not taking calls from players right now.", Screen(run, "Bob"));
            Do(run, "Bob key F7");
            Do(run, "frames 10");

            // A setting changed while hosting takes effect at once: nobody may join, the room shuts.
            SetSetting(run["Alice"], "WhoCanJoin", Enum(run["Alice"], "SharePermissions.Core.JoinPolicy", "Nobody"));
            Do(run, "frames 5");
            Assert.Contains("room MyLobby: master 1, closed", Do(run, "room"));
            Assert.Contains("[Who can join: Nobody]", Screen(run, "Alice"));

            Promote(run);
            // The host's lobby head, changed live, is rebroadcast: Bob's read-only view shows it.
            SetSetting(run["Alice"], "HeadHost", "horns");
            Do(run, "frames 10");
            Do(run, "Bob key F7");
            Do(run, "frames 10");
            Do(run, "Bob click Settings");
            Do(run, "Bob click Looks");
            ScrollTo(run, "Bob", "Lobby heads Host's setting");
            Assert.Contains("Host Horns", ScrollTo(run, "Bob", "Host Horns"));
            Do(run, "Bob key F7");
            Do(run, "frames 10");

            // The host empties the grants file by hand: within a few seconds Bob's grant is revoked.
            var grants = DataFile(run, "Alice", "SharePermissions.PromotedTokens.dat");
            Assert.Contains(run["Bob"].SteamId.ToString(), File.ReadAllText(grants));
            File.WriteAllText(grants, "");
            File.SetLastWriteTimeUtc(grants, DateTime.UtcNow.AddSeconds(5));
            Do(run, "wait 3");
            Assert.Contains("revoked 1 live moderator grant(s) it removed", Log(run, "Alice"));
            Assert.True(run.FramesUntil(() => Log(run, "Bob").Contains("Removed moderator"), 3), Log(run, "Bob"));
            Do(run, "Bob key F7");
            Do(run, "frames 10");
            var bob = Screen(run, "Bob");
            Assert.DoesNotContain("page Menu Page Moderation", bob);
            Assert.Contains("page Menu Page 1-on-1 calls", bob);
        }

        // ---- 3. Mod panel ----

        [Fact]
        public void Job3_ModPanel_TabsByRole_LobbyLine_MaxPlayers()
        {
            using var run = new Runner();
            Do(run, "start Alice");
            // Main menu: the Mod button opens the settings panel with Settings and Recent.
            Do(run, "Alice click Mod");
            var menu = Screen(run, "Alice");
            Assert.Contains("page Menu Page Settings", menu);
            Assert.Contains("[Settings]", menu);
            Assert.Contains("[Recent (0)]", menu);
            Assert.DoesNotContain("[Members]", menu);
            Do(run, "Alice key Escape");

            Do(run, "Alice host MyLobby");
            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            Do(run, "wait 2");

            // A player: the mod-menu key opens the calls panel, no team tabs.
            Do(run, "Bob key F7");
            Do(run, "frames 10");
            var bob = Screen(run, "Bob");
            Assert.Contains("page Menu Page 1-on-1 calls", bob);
            Assert.Contains("[1-on-1: Alice Host]", bob);
            Assert.DoesNotContain("[Members]", bob);
            Do(run, "Bob key F7");
            Do(run, "frames 10");
            Assert.DoesNotContain("1-on-1 calls", Screen(run, "Bob"));

            // The host: the lobby line opens the lobby settings page; max players saved to the room.
            Do(run, "Alice click Mod");
            var host = Screen(run, "Alice");
            foreach (var tab in new[] { "[Members]", "[Notes (0)]", "[Mod log (0)]", "[Access (0)]", "[Settings]" })
                Assert.Contains(tab, host);
            Do(run, "Alice click MyLobby (2/6)");
            Assert.Contains("Max players", Screen(run, "Alice"));
            Do(run, "Alice click <");
            Do(run, "Alice click Save");
            Assert.Contains("max 5", Do(run, "room"));
            Assert.Contains("[MyLobby (2/5)]", Screen(run, "Alice"));

            // A moderator, in a level: the ESC menu's Mod button opens the team panel with the
            // moderator's tabs.
            Do(run, "Alice key Escape");
            Promote(run);
            Do(run, "Alice level level");
            Do(run, "Bob key Escape");
            Do(run, "frames 10");
            Assert.Contains("page Menu Page Esc", Screen(run, "Bob"));
            Do(run, "Bob click Mod");
            Do(run, "frames 10");
            bob = Screen(run, "Bob");
            Assert.Contains("page Menu Page Moderation", bob);
            Assert.Matches(@"\[Bob [^\]]*\(you\) Moderator\]", bob);
            foreach (var tab in new[] { "[Members]", "[Access (1)]", "[Settings]" })
                Assert.Contains(tab, bob);
        }

        // ---- 4. Settings tab ----

        [Fact]
        public void Job4_SettingsTab_Slider_KeyCapture_Toggle_Diagnostics_ClearLog_ColourPicker_ModeratorReadOnly()
        {
            using var run = Lobby();
            Promote(run);   // one mod log line: Bob's grant
            Do(run, "Alice click Mod");
            Assert.Contains("[Mod log (1)]", Screen(run, "Alice"));
            Do(run, "Alice click Settings");
            // A slider row: the start countdown, one step (5 s) up.
            Do(run, "Alice click Room");
            ScrollTo(run, "Alice", "Start countdown");
            MouseClick(run, "Alice", "Int Slider - Start countdown", "Menu Button - >");
            Assert.Contains("10 s", Screen(run, "Alice"));
            Assert.Contains("StartCountdownSeconds = 10", Cfg(run, "Alice"));
            Do(run, "Alice hold W 2");
            Do(run, "Alice click General");
            Do(run, "Alice click Mod menu key F7");
            // H is already the revive & heal key: refused, the row keeps listening.
            Do(run, "Alice key H");
            Assert.Contains("Already the revive & heal key - press another", Screen(run, "Alice"));
            Do(run, "Alice key F8");
            Assert.Contains("[Mod menu key F8]", Screen(run, "Alice"));
            Assert.Contains("ModMenuKey = F8", Cfg(run, "Alice"));
            // The new key works: it closes the panel and opens it again.
            Do(run, "Alice key F8");
            Do(run, "frames 10");
            Assert.DoesNotContain("page Menu Page Moderation", Screen(run, "Alice"));
            Do(run, "Alice key F8");
            Do(run, "frames 10");

            // A toggle row writes its setting.
            ScrollTo(run, "Alice", "Confirm back to lobby");
            Do(run, "Alice hold S 0.2");   // the whole row in the list's window
            Assert.Contains("ConfirmBackToLobby = true", Cfg(run, "Alice"));
            MouseClick(run, "Alice", "Toggle - Confirm back to lobby", "Menu Button - OFF");
            Assert.Contains("ConfirmBackToLobby = false", Cfg(run, "Alice"));

            // Diagnostics go to the log.
            ScrollTo(run, "Alice", "[Write diagnostics to log]");
            Do(run, "Alice click Write diagnostics to log");
            Assert.Contains("[Written to the BepInEx log]", Screen(run, "Alice"));
            Assert.Contains("Moderator token", Log(run, "Alice"));

            // Clear the mod log, confirmed: the tab's count drops to none.
            Do(run, "Alice hold W 5");
            Do(run, "Alice click Alerts");
            ScrollTo(run, "Alice", "[Clear the mod log]");
            Do(run, "Alice click Clear the mod log");
            Do(run, "Alice click Delete");
            Do(run, "frames 10");
            Assert.Contains("Mod log cleared. The forensic log is kept.", Screen(run, "Alice"));
            Do(run, "Alice click Mod");
            Assert.Contains("[Mod log (0)]", Screen(run, "Alice"));

            // The colour picker: the host's name colour typed in, saved and sent to everyone.
            Do(run, "Alice click Settings");
            Do(run, "Alice click Looks");
            ScrollTo(run, "Alice", "[Host #ffd24a]");
            Do(run, "Alice click Host #ffd24a");
            Assert.Contains("page Menu Page Host name color", Screen(run, "Alice"));
            MouseClick(run, "Alice", "SharePermissions.UI.Kit.KitInputField");
            for (int i = 0; i < 7; i++) Do(run, "Alice key Backspace");
            Do(run, "Alice type 00ff00");
            Do(run, "Alice key Enter");
            Do(run, "frames 10");
            Assert.Contains("[Host #00ff00]", Screen(run, "Alice"));
            Assert.Contains("NameColorHost = 00ff00", Cfg(run, "Alice"));

            // The moderator's Settings tab shows the host's rules, read only: the new colour too.
            Do(run, "Bob key F7");
            Do(run, "frames 10");
            Do(run, "Bob click Settings");
            Do(run, "Bob click Looks");
            ScrollTo(run, "Bob", "Name colors Host's setting");
            var bob = ScrollTo(run, "Bob", "Host #00ff00");
            Assert.DoesNotContain("[Host #00ff00]", bob);   // a value, not a button
        }

        // Moves the mouse onto the last live component of this type and left-clicks there.
        static void MouseClick(Runner run, string who, string typeName)
        {
            var inst = run[who];
            var (x, y) = inst.Run(() =>
            {
                var find = inst.Type("UnityEngine.Object").GetMethods()
                    .First(m => m.Name == "FindObjectsOfType" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
                var found = (Array)find.MakeGenericMethod(inst.Type(typeName)).Invoke(null, null);
                Assert.True(found.Length > 0, $"{who}: no {typeName}");
                return Centre(inst, found.GetValue(found.Length - 1));
            });
            Do(run, FormattableString.Invariant($"{who} mouse {x} {y}"));
            Do(run, who + " key Mouse0");
        }

        // Moves the mouse onto a part (by name) of the active row of this name and left-clicks there.
        static void MouseClick(Runner run, string who, string row, string part)
        {
            var inst = run[who];
            var (x, y) = inst.Run(() =>
            {
                var found = Find(inst, row);
                Assert.True(found != null, $"{who}: no {row}");
                var rowTransform = found.GetType().GetProperty("transform").GetValue(found);
                return Centre(inst, rowTransform.GetType().GetMethod("Find").Invoke(rowTransform, new object[] { part }));
            });
            Do(run, FormattableString.Invariant($"{who} mouse {x} {y}"));
            Do(run, who + " key Mouse0");
        }

        // The screen position of a component's or GameObject's rectangle centre (inside the instance).
        static (float, float) Centre(GameInstance inst, object thing)
        {
            var rt = thing.GetType().GetProperty("transform").GetValue(thing);
            var corners = Array.CreateInstance(inst.Type("UnityEngine.Vector3"), 4);
            rt.GetType().GetMethod("GetWorldCorners").Invoke(rt, new object[] { corners });
            float X(int i) => (float)corners.GetValue(i).GetType().GetField("x").GetValue(corners.GetValue(i));
            float Y(int i) => (float)corners.GetValue(i).GetType().GetField("y").GetValue(corners.GetValue(i));
            return ((X(0) + X(2)) / 2, (Y(0) + Y(2)) / 2);
        }

        // Scrolls the open page down (S held a moment at a time) until the screen shows this text.
        static string ScrollTo(Runner run, string who, string text)
        {
            for (int i = 0; i < 40; i++)
            {
                var s = Screen(run, who);
                if (s.Contains(text)) return s;
                Do(run, who + " hold S 0.2");
            }
            Assert.Fail($"{who}: no {text} on the page\n{Screen(run, who)}");
            return null;
        }

        // ---- 5. Language ----

        [Fact]
        public void Job5_Language_FirstRunDetectsOsLanguage_PickerSwitches()
        {
            using var run = new Runner { SystemLanguage = "German" };
            Do(run, "start Alice");
            Do(run, "frames 3");
            Assert.Contains("guessed German, switched to German", Log(run, "Alice"));
            Assert.Contains("Language = German", Cfg(run, "Alice"));
            Do(run, "Alice click Mod");
            Assert.Contains("[Language Deutsch]", Screen(run, "Alice"));

            // The picker marks the current language; picking another rebuilds the open panel.
            Do(run, "Alice click Language Deutsch");
            var picker = Screen(run, "Alice");
            Assert.Contains("[Deutsch (current)]", picker);
            Do(run, "Alice click Français");
            Do(run, "frames 10");
            Assert.Contains("[Language Français]", Screen(run, "Alice"));
            Assert.Contains("Language = French", Cfg(run, "Alice"));
            Assert.Equal("fr", (string)run["Alice"].Get("SharePermissions.SharePermissionsApi", "UiLanguage"));

            // The next start keeps the pick: detection has run.
            Do(run, "Alice quit");
            Do(run, "start Alice");
            Do(run, "frames 3");
            Assert.DoesNotContain("Language guess", Log(run, "Alice"));
            Assert.Contains("Language = French", Cfg(run, "Alice"));
        }

        // ---- 6. Notifications ----

        [Fact]
        public void Job6_Notifications_ToastWithSound_ThenGone_WinterLookWithJingle()
        {
            using var run = new Runner();
            // Bob wants the winter look all year.
            var bobConfig = Path.Combine(run.RunFolder, "Bob", "BepInEx", "config");
            Directory.CreateDirectory(bobConfig);
            File.WriteAllText(Path.Combine(bobConfig, "RED.SharePermissions.cfg"), "[UI]\nWinterLook = Always\n");
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            Do(run, "wait 5");
            var bob = run["Bob"];

            // Alice grants Bob access: both see the toast; Bob's arrives with the pop-up sound.
            Do(run, "Alice click Mod");
            Do(run, "Alice click Members");
            ClickStarting(run, "Alice", "Bob ");
            Do(run, "Alice click Access");
            Do(run, "Alice click Promote to moderator");
            Assert.False(PopUpSounding(bob));
            run.Click(run["Alice"], "Permanently");
            Assert.True(run.FramesUntil(() => Screen(run, "Bob").Contains("Moderator access granted: Bob"), 2), Screen(run, "Bob"));
            Assert.True(PopUpSounding(bob));
            Assert.Contains("canvas SharePermissionsToasts", Screen(run, "Bob"));
            Assert.Contains("Moderator access granted: Bob", Screen(run, "Alice"));
            // Gone after its few seconds.
            Do(run, "wait 8");
            Assert.DoesNotContain("Moderator access granted", Screen(run, "Bob"));

            // The winter look: snow and the ornament on Bob's panel; the ornament plays a tune.
            Do(run, "Bob key F7");
            Do(run, "frames 10");
            Assert.True(bob.Run(() => Find(bob, "SP Winter Snowfall") != null), "no snow on Bob's panel");
            var (x, y) = bob.Run(() =>
            {
                var ornament = Find(bob, "SP Winter Ornament");
                Assert.NotNull(ornament);
                return Centre(bob, ornament);
            });
            Assert.False((bool)bob.Get("SharePermissions.UI.WinterJingle", "Playing"));
            Do(run, FormattableString.Invariant($"Bob mouse {x} {y}"));
            Do(run, "Bob key Mouse0");
            Assert.True((bool)bob.Get("SharePermissions.UI.WinterJingle", "Playing"));
            // Alice (in season only, and it is not) has none.
            Do(run, "Alice key Escape");
            Do(run, "Alice click Mod");
            Assert.Equal(DateTime.Now.Month == 12 && DateTime.Now.Day >= 15 || DateTime.Now.Month == 1 && DateTime.Now.Day <= 7,
                run["Alice"].Run(() => Find(run["Alice"], "SP Winter Snowfall") != null));
        }

        static bool PopUpSounding(GameInstance inst) => inst.Run(() =>
        {
            var manager = inst.Get("MenuManager", "instance");
            var sound = manager.GetType().GetField("soundPopUpOpen").GetValue(manager);
            var source = sound.GetType().GetField("Source").GetValue(sound);
            return (bool)source.GetType().GetProperty("isPlaying").GetValue(source);
        });

        // ---- 7. API for other mods ----

        [Fact]
        public void Job7_Api_AnswersRoleLanguageAndHotkeys()
        {
            using var run = Lobby();
            const string api = "SharePermissions.SharePermissionsApi";
            var alice = run["Alice"];
            var bob = run["Bob"];
            Assert.Equal(1, (int)alice.Get(api, "ApiVersion"));
            Assert.False((bool)alice.Call(api, "IsModeratorActor", 2));
            Assert.False((bool)bob.Get(api, "LocalIsModerator"));

            Promote(run);
            Assert.True((bool)alice.Call(api, "IsModeratorActor", 2));
            Assert.False((bool)alice.Call(api, "IsModeratorActor", 1));
            // Only the host answers for other actors.
            Assert.False((bool)bob.Call(api, "IsModeratorActor", 2));
            Assert.True((bool)bob.Get(api, "LocalIsModerator"));
            Assert.False((bool)alice.Get(api, "LocalIsModerator"));

            Assert.Equal("en", (string)bob.Get(api, "UiLanguage"));
            Assert.True((bool)bob.Call(api, "IsHotkeyTaken", Enum(bob, "UnityEngine.KeyCode", "F7")));
            Assert.False((bool)bob.Call(api, "IsHotkeyTaken", Enum(bob, "UnityEngine.KeyCode", "F9")));
            // Out of the room nobody is a moderator.
            Do(run, "Bob leave");
            Assert.False((bool)bob.Get(api, "LocalIsModerator"));
        }

        // ---- rules the jobs rest on ----

        [Fact]
        public void TokenEntries_ParseOnlyWellFormedTokens_AndRoundTrip()
        {
            // A bare token: no id, no name, the legacy permissions.
            var bare = SharePermissions.Players.TokenEntryText.ParseEntry(" " + TokenA + " ").Value;
            Assert.Equal(("", "", SharePermissions.Players.ModeratorCaps.LegacyAll), (bare.SteamId, bare.Name, bare.Caps));
            // Not a token: an uppercase copy, a short one, text.
            Assert.Null(SharePermissions.Players.TokenEntryText.ParseEntry(TokenA.ToUpperInvariant()));
            Assert.Null(SharePermissions.Players.TokenEntryText.ParseEntry(TokenA.Substring(1)));
            Assert.Null(SharePermissions.Players.TokenEntryText.ParseEntry("hello:76561198000000001"));
            // A corrupt Steam id leaves the entry unbound; an undecodable name reads as unnamed.
            var loose = SharePermissions.Players.TokenEntryText.ParseEntry(TokenA + ":12ab:***").Value;
            Assert.Equal(("", ""), (loose.SteamId, loose.Name));
            // A name with ':' survives a write and a read.
            var t = new SharePermissions.Players.IssuedToken(TokenB, "76561198000000002", "Bo:b", SharePermissions.Players.ModeratorCaps.All);
            var back = SharePermissions.Players.TokenEntryText.ParseEntry(SharePermissions.Players.TokenEntryText.EncodeEntry(t)).Value;
            Assert.Equal((TokenB, "76561198000000002", "Bo:b", SharePermissions.Players.ModeratorCaps.All), (back.Token, back.SteamId, back.Name, back.Caps));
        }

        [Fact]
        public void LanguageGuess_FirstRunTakesTheGuess_LaterRevisionsOnlyOfferNewLanguagesToEnglish()
        {
            // First run: the guess, unless it is the language already set.
            Assert.Equal(Language.Russian, LanguageGuess.ToApply(0, Language.English, Language.Russian));
            Assert.Null(LanguageGuess.ToApply(0, Language.English, Language.English));
            // Revision 1 ran before: German (new in 2) is offered to a player still on English...
            Assert.Equal(Language.German, LanguageGuess.ToApply(1, Language.English, Language.German));
            // ...not Russian (revision 1 could guess it), not over a choice, never English.
            Assert.Null(LanguageGuess.ToApply(1, Language.English, Language.Russian));
            Assert.Null(LanguageGuess.ToApply(1, Language.French, Language.German));
            Assert.Null(LanguageGuess.ToApply(1, Language.Russian, Language.English));
            Assert.Null(LanguageGuess.ToApply(LanguageGuess.CurrentRevision, Language.English, Language.German));
            // The game's locale: region tags ignored; English only when the game saved it.
            Assert.Equal(Language.Portuguese, LanguageGuess.FromGameLocale("pt_BR", false));
            Assert.Equal(Language.English, LanguageGuess.FromGameLocale("en-US", true));
            Assert.Null(LanguageGuess.FromGameLocale("en-US", false));
            Assert.Null(LanguageGuess.FromGameLocale("", true));
        }

        [Fact]
        public void WinterSeason_RunsFrom15DecemberTo7January()
        {
            Assert.False(WinterSeason.IsActive(WinterLook.InSeason, 12, 14));
            Assert.True(WinterSeason.IsActive(WinterLook.InSeason, 12, 15));
            Assert.True(WinterSeason.IsActive(WinterLook.InSeason, 12, 31));
            Assert.True(WinterSeason.IsActive(WinterLook.InSeason, 1, 7));
            Assert.False(WinterSeason.IsActive(WinterLook.InSeason, 1, 8));
            Assert.False(WinterSeason.IsActive(WinterLook.InSeason, 12, 32));
            Assert.True(WinterSeason.IsActive(WinterLook.Always, 7, 1));
            Assert.False(WinterSeason.IsActive(WinterLook.Off, 12, 24));
            // One button cycles every choice.
            Assert.Equal(WinterLook.InSeason, WinterSeason.Next(WinterSeason.Next(WinterSeason.Next(WinterLook.InSeason))));
        }
    }
}
