// Jobs 8-12 (access), run through stubs/Host the way players run them: the mod hello, promoting a
// moderator from the member page, the moderator's sign-in on a later join (and the refusal of a
// revoked or expired grant), managing a moderator (permissions, length, revoke, expiry sweep,
// forget) and protected players. Then the rules the sign-in and the expiry rest on.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Host;
using SharePermissions.Players;
using Xunit;
using static SharePermissions.Tests.Steps;

namespace SharePermissions.Tests
{
    public class JobsAccessTests
    {
        static string File(Runner run, string player, string name) =>
            Directory.GetFiles(run[player].LocalAppData, name, SearchOption.AllDirectories)
                .Select(System.IO.File.ReadAllText).FirstOrDefault() ?? "";

        // Clicks the button whose caption starts with this word (a tab or a row carries more text).
        static void ClickStarting(Runner run, string player, string word)
        {
            var screen = Do(run, player + " screen");
            var line = screen.Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("[" + word + " ") || l.StartsWith("[" + word + "]"));
            Assert.True(line != null, $"no [{word} ...] on {player}'s screen\n{screen}");
            Do(run, player + " click " + line.Substring(1, line.IndexOf(']') - 1));
        }

        // Clicks the texture-only toggle (the member page's star or shield): it shows no caption
        // the host's click could name.
        static void ClickGlyph(GameInstance inst, string glyph) => inst.Run(() =>
        {
            const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var iconType = inst.Type("SharePermissions.UI.GlyphToggleIcon");
            var find = inst.Type("UnityEngine.Object").GetMethods()
                .First(m => m.Name == "FindObjectsOfType" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            foreach (var icon in (IEnumerable)find.MakeGenericMethod(iconType).Invoke(null, null))
            {
                var g = iconType.GetField("glyph", any).GetValue(icon);
                var go = iconType.GetProperty("gameObject").GetValue(icon);
                if ((string)g.GetType().GetField("Name", any).GetValue(g) != glyph
                    || !(bool)go.GetType().GetProperty("activeInHierarchy").GetValue(go)) continue;
                var button = iconType.GetMethod("GetComponent", Type.EmptyTypes).MakeGenericMethod(inst.Type("MenuButton")).Invoke(icon, null);
                button.GetType().GetMethod("OnSelect").Invoke(button, null);
                return;
            }
            throw new InvalidOperationException($"{inst.Name}: no {glyph} on the screen");
        });

        // Alice hosts; the others start their games and join her.
        static Runner Lobby(params string[] others)
        {
            var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            foreach (var p in others)
            {
                Do(run, "start " + p);
                Do(run, p + " join Alice");
            }
            Do(run, "wait 3");
            return run;
        }

        // Alice opens Bob's member page, Access tab, and promotes him for this long.
        static void Promote(Runner run, string length)
        {
            Do(run, "Alice click Mod");
            Do(run, "Alice click Bob");
            Do(run, "Alice click Access");
            Do(run, "Alice click Promote to moderator");
            Do(run, "Alice click " + length);
            Do(run, "wait 1");
        }

        static void Rejoin(Runner run, string player)
        {
            Do(run, player + " quit");
            Do(run, "start " + player);
            Do(run, player + " join Alice");
            Do(run, "wait 3");
        }

        // Job 8: Bob's hello reaches Alice, her reply (mod users, host capabilities) reaches him, and
        // both members lists show who runs the mod.
        [Fact]
        public void ModHelloIsAnsweredAndTheMembersListShowsModUsers()
        {
            using var run = Lobby("Bob");
            string alice = run["Alice"].SteamId.ToString(), bob = run["Bob"].SteamId.ToString();

            Assert.Contains("Network event: ModHello from steamId: " + bob, Log(run, "Alice"));
            var bobLog = Log(run, "Bob");
            Assert.Contains("Added mod user: " + bob, bobLog);                 // ModUserAck
            Assert.Contains("Host capabilities: lobby owner " + alice, bobLog); // HostCapsAck

            Do(run, "Alice click Mod");
            Assert.Matches(@"\[Bob [^\]]*Mod user\]", Do(run, "Alice screen"));
        }

        // Job 9: the host promotes Bob from his member page; the token is stored on both sides, Bob
        // is a moderator on both screens, the grant is in the mod log.
        [Fact]
        public void HostPromotesAModeratorFromTheMemberPage()
        {
            using var run = Lobby("Bob");
            string bob = run["Bob"].SteamId.ToString(), alice = run["Alice"].SteamId.ToString();
            Promote(run, "For 7 days");

            var page = Do(run, "Alice screen");
            Assert.Contains($"Moderator access granted: Bob ({bob})", page);
            Assert.Contains("● Moderator", page);
            Assert.Matches(@"What Bob may do · Access until \d{4}-\d\d-\d\d", page);

            Assert.Contains("Received a moderator token from the host", Log(run, "Bob"));
            var held = Regex.Match(File(run, "Bob", "SharePermissions.MyModeratorTokens.dat"), alice + ":([0-9a-f]{32})");
            Assert.True(held.Success, "Bob keeps no token for Alice");
            Assert.Contains(held.Groups[1].Value + ":" + bob, File(run, "Alice", "SharePermissions.PromotedTokens.dat"));
            Assert.Contains("Moderator granted to Bob", File(run, "Alice", "sharepermissions-history.jsonl"));

            Do(run, "Bob click Mod");
            Assert.Matches(@"\[Bob [^\]]*\(you\) Moderator\]", Do(run, "Bob screen"));
        }

        // Job 10: Bob comes back in a new game: his saved token answers Alice's challenge and he is
        // admitted with his grant; once Alice has revoked it while he was away, he is not.
        [Fact]
        public void ModeratorSignsInOnRejoinAndARevokedGrantIsRefused()
        {
            using var run = Lobby("Bob");
            Promote(run, "Permanently");
            Do(run, "Alice click Close");

            Rejoin(run, "Bob");
            Assert.Contains("Send command: ProveToken", Log(run, "Bob"));
            Assert.Contains("Moderator token accepted from Bob (actor 3, proof of possession)", Log(run, "Alice"));
            Do(run, "Bob click Mod");
            Assert.Matches(@"\[Bob [^\]]*\(you\) Moderator\]", Do(run, "Bob screen"));
            ClickStarting(run, "Bob", "Access");
            Assert.Contains("[Alice this lobby", Do(run, "Bob screen"));   // "Your access"

            Do(run, "Bob quit");
            ClickStarting(run, "Alice", "Access");
            ClickStarting(run, "Alice", "Bob");
            Do(run, "Alice click Revoke moderator access");
            Do(run, "Alice click Revoke");
            Assert.Contains("Revoked Bob's access", Do(run, "Alice screen"));

            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            Do(run, "wait 3");
            Assert.Contains("Send command: ProveToken", Log(run, "Bob"));
            Assert.DoesNotContain("(actor 4, proof of possession)", Log(run, "Alice"));
            Do(run, "Alice click Close");
            ClickStarting(run, "Alice", "Members");
            Assert.Matches(@"\[Bob [^\]]*Mod user\]", Do(run, "Alice screen"));
        }

        // Job 10: "Your access" - Bob forgets his access to Alice; on his next join he proves nothing
        // and stays a player.
        [Fact]
        public void ModeratorForgetsTheirAccess()
        {
            using var run = Lobby("Bob");
            string alice = run["Alice"].SteamId.ToString();
            Promote(run, "Permanently");

            Do(run, "Bob click Mod");
            ClickStarting(run, "Bob", "Access");
            ClickStarting(run, "Bob", "Alice");
            Do(run, "Bob click Forget");
            Assert.DoesNotContain("[Alice this lobby", Do(run, "Bob screen"));
            Assert.DoesNotContain(alice, File(run, "Bob", "SharePermissions.MyModeratorTokens.dat"));

            Rejoin(run, "Bob");
            Assert.DoesNotContain("Send command: ProveToken", Log(run, "Bob"));
            Assert.DoesNotContain("proof of possession", Log(run, "Alice"));
        }

        // Job 11: the host takes a permission away (Bob's kick or ban page loses Kick), makes the
        // grant permanent, then revokes it and Bob is a player again.
        [Fact]
        public void HostChangesPermissionsLengthAndRevokes()
        {
            using var run = Lobby("Bob", "Carol");
            string bob = run["Bob"].SteamId.ToString();
            Promote(run, "For 1 day");

            Do(run, "Alice click Kicking");
            Assert.Contains($"Permissions changed for Bob ({bob}): -Kicking", Do(run, "Alice screen"));
            Do(run, "wait 1");
            Do(run, "Bob click Mod");
            Do(run, "Bob click Carol");
            Do(run, "Bob click Kick or ban");
            var modal = Do(run, "Bob screen");
            Assert.Contains("Player: Carol", modal);
            Assert.Contains("[Ban]", modal);
            Assert.DoesNotContain("[Kick]", modal);

            Do(run, "Alice click Change how long");
            Do(run, "Alice click Permanently");
            var page = Do(run, "Alice screen");
            Assert.Contains("Changed how long Bob keeps access", page);
            Assert.Contains("What Bob may do · Access: permanent", page);

            Do(run, "Alice click Revoke moderator access");
            Do(run, "Alice click Revoke");
            Do(run, "wait 1");
            Assert.Contains("Removed moderator: " + bob, Log(run, "Bob"));
            Assert.Matches(@"\[Bob [^\]]*Mod user\]", Do(run, "Alice screen"));
            Assert.Contains("Moderator revoked", File(run, "Alice", "sharepermissions-history.jsonl"));
        }

        // Job 11 (expiry sweep) and 10 (an expired grant is refused): Bob's day of access runs out
        // while he is away (its recorded end is put in the past); on his return his proof is not
        // admitted and the sweep takes the grant away.
        [Fact]
        public void AnExpiredGrantIsRefusedAndSweptAway()
        {
            using var run = Lobby("Bob");
            string bob = run["Bob"].SteamId.ToString();
            Promote(run, "For 1 day");
            Do(run, "Bob quit");

            string path = Directory.GetFiles(run["Alice"].LocalAppData, "SharePermissions.GrantExpiry.dat", SearchOption.AllDirectories).Single();
            string past = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60).ToString();
            System.IO.File.WriteAllText(path, Regex.Replace(System.IO.File.ReadAllText(path), @":\d+", ":" + past));

            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            Do(run, "wait 3");
            var aliceLog = Log(run, "Alice");
            Assert.Contains("Moderator credential from actor 3 not admitted - its time-limited access has run out", aliceLog);
            Assert.Contains("1 time-limited grant ran out - revoking", aliceLog);
            Assert.DoesNotContain(bob, File(run, "Alice", "SharePermissions.PromotedTokens.dat"));
            Do(run, "Bob click Mod");
            Assert.DoesNotContain("Moderator]", Do(run, "Bob screen"));
        }

        // Job 11 (review unused access): Bob's grant was last used 40 days ago; the host's Access
        // tab offers it for review and revokes it from there.
        [Fact]
        public void HostRevokesUnusedAccessFromTheReview()
        {
            using var run = Lobby("Bob");
            string bob = run["Bob"].SteamId.ToString();
            Promote(run, "Permanently");
            string path = Directory.GetFiles(run["Alice"].LocalAppData, "SharePermissions.TokenLastSeen.dat", SearchOption.AllDirectories).Single();
            Do(run, "Alice quit");
            string longAgo = DateTimeOffset.UtcNow.AddDays(-40).ToUnixTimeSeconds().ToString();
            System.IO.File.WriteAllText(path, Regex.Replace(System.IO.File.ReadAllText(path), @":\d+", ":" + longAgo));

            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            Do(run, "Alice click Mod");
            ClickStarting(run, "Alice", "Access");
            Do(run, "Alice click Review unused access (1)");
            var review = Do(run, "Alice screen");
            Assert.Contains("Last seen 40 days ago", review);
            Do(run, "Alice click Revoke selected");
            Do(run, "Alice click Revoke");
            Assert.Contains("Revoked unused access (1)", Do(run, "Alice screen"));
            Assert.DoesNotContain(bob, File(run, "Alice", "SharePermissions.PromotedTokens.dat"));
        }

        // Job 12: the host protects Carol from her member page; the roster reaches Bob (moderator),
        // whose page for Carol then offers no kick; a kick he had already opened is refused.
        [Fact]
        public void ProtectedPlayerIsShownToModeratorsAndTheirKickIsRefused()
        {
            using var run = Lobby("Bob", "Carol");
            string carol = run["Carol"].SteamId.ToString();
            Promote(run, "Permanently");
            Do(run, "Alice click Close");

            Do(run, "Bob click Mod");
            Do(run, "Bob click Carol");
            Do(run, "Bob click Kick or ban");           // opened before Carol is protected

            Do(run, "Alice click Carol");
            ClickGlyph(run["Alice"], "Shield");
            Do(run, "wait 1");
            Assert.Contains("● Mod user · protected", Do(run, "Alice screen"));
            Assert.Contains("ProtectedPlayers = " + carol, System.IO.File.ReadAllText(
                Path.Combine(run["Alice"].BepInExRoot, "config", "RED.SharePermissions.cfg")));

            Do(run, "Bob click Kick");
            Do(run, "wait 1");
            var bobScreen = Do(run, "Bob screen");
            Assert.Contains("Not removed: the host protects that player", bobScreen);
            Assert.Matches(@"\[Carol [^\]]*Mod user · protected\]", bobScreen);
            Assert.Contains("Carol", Do(run, "room"));

            Do(run, "Bob click Carol");
            Assert.DoesNotContain("[Kick or ban]", Do(run, "Bob screen"));

            ClickGlyph(run["Alice"], "Shield");          // unprotect
            Do(run, "wait 1");
            Do(run, "Bob click Close");
            Do(run, "Bob click Carol");
            Assert.Contains("[Kick or ban]", Do(run, "Bob screen"));
        }

        // ---- the rules the jobs rest on ----

        // Sign-in: a proof verifies only for the challenge, room and actor pair it was made for, and
        // only against a token the host still keeps (a revoked one is out of the list).
        [Fact]
        public void TokenProofBindsChallengeRoomAndActors()
        {
            string token = TokenGenerator.NewToken(), other = TokenGenerator.NewToken(), nonce = TokenGenerator.NewToken();
            string proof = TokenProof.Compute(token, nonce, "eu", "MyLobby", 3, 1);

            Assert.Equal(token, TokenProof.FindHolder(new[] { other, token }, proof, nonce, "EU/x", "MyLobby", 3, 1));
            Assert.Null(TokenProof.FindHolder(new[] { other }, proof, nonce, "eu", "MyLobby", 3, 1));            // revoked
            Assert.Null(TokenProof.FindHolder(new[] { token }, proof, TokenGenerator.NewToken(), "eu", "MyLobby", 3, 1)); // old challenge
            Assert.Null(TokenProof.FindHolder(new[] { token }, proof, nonce, "eu", "OtherLobby", 3, 1));        // other room
            Assert.Null(TokenProof.FindHolder(new[] { token }, proof, nonce, "eu", "MyLobby", 4, 1));           // other actor
            Assert.Null(TokenProof.FindHolder(new[] { token }, proof.ToUpperInvariant(), nonce, "eu", "MyLobby", 3, 1)); // malformed
        }

        // Expiry: due at the recorded second, not before; a malformed entry of the file is skipped,
        // the rest kept; an entry whose token is gone is pruned.
        [Fact]
        public void GrantExpiryDueAtItsSecondAndParsesLeniently()
        {
            string token = TokenGenerator.NewToken(), gone = TokenGenerator.NewToken();
            string fp = GrantExpiryCore.Fingerprint(token), fpGone = GrantExpiryCore.Fingerprint(gone);
            var map = GrantExpiryCore.Parse($"{fp}:1000, {fpGone}:2000,{fp.ToUpperInvariant()}:5,bad:7,{fpGone}:-5,{fp}:9:9");

            Assert.Equal(new[] { fp, fpGone }.OrderBy(x => x, StringComparer.Ordinal), map.Keys.OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(1000, map[fp]);
            Assert.Empty(GrantExpiryCore.Due(map, new[] { token }, 999));
            Assert.Equal(new[] { token }, GrantExpiryCore.Due(map, new[] { token }, 1000));

            Assert.True(GrantExpiryCore.Prune(map, new[] { token }));
            Assert.Equal(new[] { fp }, map.Keys);
            Assert.Equal(map, GrantExpiryCore.Parse(GrantExpiryCore.Serialize(map)));
        }
    }
}
