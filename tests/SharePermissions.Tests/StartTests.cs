// The start, run through stubs/Host: Alice starts her game and hosts a lobby, Bob starts his
// and joins; a few seconds later both logs show the mod loaded with no patch class and no startup
// step failing, Alice's lobby page shows the mod's "Mod" button, which opens the panel with the
// host's tabs, and Bob's mod hello has reached Alice.
using System.Linq;
using Host;
using Xunit;
using static SharePermissions.Tests.Steps;

namespace SharePermissions.Tests
{
    public class StartTests
    {
        [Fact]
        public void AliceHostsBobJoinsAndBothRunTheMod()
        {
            using var run = new Runner();
            Do(run, "start Alice");
            Do(run, "Alice host MyLobby");
            Do(run, "start Bob");
            Do(run, "Bob join Alice");
            Do(run, "wait 5");

            foreach (var player in new[] { "Alice", "Bob" })
            {
                var log = string.Join("\n", run[player].AllLog());
                Assert.Matches(@"RED\.SharePermissions v\d+\.\d+\.\d+ has loaded!", log);
                Assert.DoesNotContain("failed to apply", log);
                Assert.DoesNotContain("failed to initialize", log);
            }

            var lobby = Do(run, "Alice screen");
            Assert.Contains("page Menu Page Lobby", lobby);
            Assert.Matches(@"\[Mod( \[\w+\])?\]", lobby); // "[Mod [F7]]": the caption carries its key

            Do(run, "Alice click Mod");
            Do(run, "frames 10");
            var panel = Do(run, "Alice screen");
            foreach (var tab in new[] { "[Members]", "[Access", "[Settings]" })
                Assert.Contains(tab, panel);

            var aliceLog = string.Join("\n", run["Alice"].AllLog());
            Assert.Contains($"Added mod user: {run["Bob"].SteamId}", aliceLog);
        }
    }
}
