using System.Collections.Generic;

namespace SharePermissions.Players
{
    /// <summary>
    /// The microphone level each player states as their own (0..100), by actor number. A held voice is
    /// scaled against it rather than against the level it arrives with; without one the received level
    /// stands for both.
    /// </summary>
    internal static class OwnMicLevels
    {
        private static readonly Dictionary<int, int> levels = new Dictionary<int, int>();

        internal static bool TryGet(int actor, out int level) => levels.TryGetValue(actor, out level);

        /// <summary>A departed actor's level, so a reused actor number does not inherit it.</summary>
        internal static void Forget(int actor) => levels.Remove(actor);

        internal static void Clear() => levels.Clear();
    }
}
