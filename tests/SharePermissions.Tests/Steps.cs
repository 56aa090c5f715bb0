// The steps every job test takes through the host's Runner.
using Host;
using Xunit;

namespace SharePermissions.Tests
{
    internal static class Steps
    {
        /// <summary>Runs one host command; the test fails, showing the command's output, when it was refused.</summary>
        internal static string Do(Runner run, string command)
        {
            string shown = run.Execute(command);
            Assert.True(run.LastOk, $"> {command}\n{shown}");
            return shown;
        }

        /// <summary>Every log line the player's game has written so far.</summary>
        internal static string Log(Runner run, string player) => string.Join("\n", run[player].AllLog());

        /// <summary>The first active object of this name in the game, or null (call inside inst.Run).</summary>
        internal static object Find(GameInstance inst, string name) =>
            inst.Type("UnityEngine.GameObject").GetMethod("Find", new[] { typeof(string) }).Invoke(null, new object[] { name });
    }
}
