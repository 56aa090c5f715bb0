using System;
using System.Collections.Generic;
using System.Reflection;
using SharePermissions.Players;

namespace SharePermissions.Core
{
    // UI and private-channel sounds. These play the game's menu click at
    // a set pitch, because "join" and "leave" are supposed to be different cues.
    internal static class ModSfx
    {
        /// <summary>
        /// Each click or ping is at least 0.4 s after the last one of its kind.
        /// </summary>
        private const float MinIntervalSeconds = 0.4f;       // never a little stutter
        private const float ArmDelaySeconds = 3f;            // and no noise for the first seconds

        private const float JoinPitch = 1.2f;
        private const float LeavePitch = 0.8f;
        private const float ClickVolume = 1f;

        private static float armedAt = float.NegativeInfinity;
        private static float nextClickAt;
        private static float nextPingAt;
        // Last connected state PER ACTOR, so a member arriving while another
        // leaves is still noticed.
        private static readonly HashSet<int> lastConnected = new HashSet<int>();
        private static readonly HashSet<int> currentScratch = new HashSet<int>();
        /// <summary>
        /// Members of the last roster who may come back after a new session starts, so their return
        /// is silent.
        /// </summary>
        private static readonly HashSet<int> expectedBack = new HashSet<int>();
        private static int lastEpoch = -1;

        private static MethodInfo effectClick;
        private static bool effectClickResolved;

        internal static void ChannelJoin() => Click(JoinPitch);
        internal static void ChannelLeave() => Click(LeavePitch);

        /// <summary>A newly connected member of the 1-on-1 sounds the join click, and a
        /// member who dropped out sounds the leave click; when both happen, the join click
        /// wins. An ended channel sounds the leave click. A new session never fires: it is
        /// a dialogue opening, not a third person joining.</summary>
        internal static void NoteChannelState()
        {
            if (!PrivateVoiceChannel.Active || !PrivateVoiceChannel.ConnectedKnown)
            {
                // The leave click only sounds when the channel truly ended with someone connected,
                // not while the roster is still unknown.
                bool ended = !PrivateVoiceChannel.Active && lastConnected.Count > 0;
                lastConnected.Clear();
                expectedBack.Clear();
                lastEpoch = -1;
                if (ended) ChannelLeave();   // an ended dialogue is somebody going
                return;
            }
            int epoch = PrivateVoiceChannel.Epoch;
            bool newSession = epoch != lastEpoch;
            lastEpoch = epoch;
            bool arrival = false;
            bool departure = false;
            currentScratch.Clear();
            foreach (int actor in PrivateVoiceChannel.MemberActors())
            {
                if (PrivateVoiceChannel.IsMemberOffline(actor)) continue;
                currentScratch.Add(actor);
                // Remove returns true for an expected member, which both clears the entry and
                // keeps the return silent.
                if (!lastConnected.Contains(actor) && !expectedBack.Remove(actor))
                    arrival = true;
            }
            foreach (int actor in lastConnected)
                if (!currentScratch.Contains(actor)) departure = true;
            if (newSession)
            {
                // A new session sounds nothing. Members of the last roster who are still
                // members but not connected yet are expected back, so their return is
                // not an arrival.
                foreach (int actor in lastConnected) expectedBack.Add(actor);
                // Members already connected, or no longer members, are not expected back.
                expectedBack.RemoveWhere(actor => currentScratch.Contains(actor)
                    || !PrivateVoiceChannel.IsMemberActor(actor));
            }
            lastConnected.Clear();
            foreach (int actor in currentScratch) lastConnected.Add(actor);
            // The roster is updated before returning, so the next frame compares against this
            // session.
            if (newSession) return;
            // Join wins over leave when both happen in the same frame.
            if (arrival) ChannelJoin();
            else if (departure) ChannelLeave();
        }

        internal static void Notify()
        {
            var menu = MenuManager.instance;
            if (menu == null) return;
            if (!Allowed(ref nextPingAt)) return;
            // The game's own pop-up sound.
            menu.MenuEffectPopUpOpen();
        }

        /// <summary>Back to zero for a new session: an opening dialogue is not an arrival.</summary>
        internal static void Reset()
        {
            lastConnected.Clear();
            expectedBack.Clear();
            lastEpoch = -1;
            // Sounds stay silent for 3 s after a reset, and both rate limits start at that moment.
            armedAt = UnityEngine.Time.realtimeSinceStartup + ArmDelaySeconds;
            nextClickAt = armedAt;
            nextPingAt = armedAt;
        }

        private static void Click(float pitch)
        {
            var menu = MenuManager.instance;
            if (menu == null) return;
            var sound = menu.soundAction;
            if (sound == null) return;
            if (!Allowed(ref nextClickAt)) return;

            // The click changes the shared sound's pitch and volume; put them back afterwards.
            sound.StoreDefault(restore: false);
            float savedPitch = sound.Pitch;
            float savedVolume = sound.Volume;
            try
            {
                InvokeEffectClick(menu, pitch);
            }
            finally
            {
                sound.Pitch = savedPitch;
                sound.Volume = savedVolume;
            }
        }

        /// <summary>Resolves MenuEffectClick once, by name and at least five parameters,
        /// so a parameter the game adds later does not lose the clicks; parameters past
        /// the fifth get false or their default.</summary>
        private static void InvokeEffectClick(MenuManager menu, float pitch)
        {
            // The lookup runs only once; a missing method is warned about once and not searched
            // for again.
            if (!effectClickResolved)
            {
                effectClickResolved = true;
                foreach (var m in typeof(MenuManager).GetMethods(
                    BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "MenuEffectClick") continue;
                    var ps = m.GetParameters();
                    if (ps.Length < 5) continue;
                    effectClick = m;
                    break;
                }
                if (effectClick == null)
                    Plugin.Logger.LogWarning(
                        "MenuManager.MenuEffectClick not found - the channel join/leave clicks are off");
            }
            if (effectClick == null) return;
            var parameters = effectClick.GetParameters();
            var args = new object[parameters.Length];
            args[0] = MenuManager.MenuClickEffectType.Action;
            args[1] = null;
            args[2] = pitch;
            args[3] = ClickVolume;
            args[4] = true;
            // Past the fifth, bools get false and other parameters their default, or null when
            // they have none.
            for (int i = 5; i < parameters.Length; i++)        // anything after: no-op defaults
                args[i] = parameters[i].ParameterType == typeof(bool) ? (object)false
                    : parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
            effectClick.Invoke(menu, args);
        }

        private static bool Allowed(ref float nextAllowedAt)
        {
            // Turning sounds off in config also stops the rate limit from advancing.
            if (!ModConfig.ModSounds.Value) return false;
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < armedAt || now < nextAllowedAt) return false;
            nextAllowedAt = now + MinIntervalSeconds;
            return true;
        }
    }
}
