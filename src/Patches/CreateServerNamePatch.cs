using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using SharePermissions.Core;

namespace SharePermissions.Patches
{
    // Marks the text popup that Create Server opens, so the last lobby name can be
    // prefilled there and the submitted name remembered.
    [HarmonyPatch(typeof(MenuPageServerList), "ButtonCreateNew")]
    internal static class CreateServerNamePatch
    {
        internal static bool opening;

        [HarmonyPrefix]
        private static void Prefix()
        {
            // True only for the length of ButtonCreateNew, so only a popup opened inside it is
            // touched.
            opening = true;
        }

        // cleared after the button's method, also when it throws
        [HarmonyFinalizer]
        private static void Finalizer()
        {
            // A finalizer runs even when the method throws, so opening never stays true.
            opening = false;
        }
    }

    // While Create Server is opening the popup: an empty default is replaced with
    // the last lobby name, and the submitted text is saved before the game's own
    // confirm runs. Every other popup is left alone.
    [HarmonyPatch(typeof(MenuManager), nameof(MenuManager.PagePopUpTextInput))]
    internal static class CreateServerNamePopupPatch
    {
        /// <summary>
        /// With HarmonyWrapSafe, an exception in this prefix is logged instead of reaching the
        /// game's method.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyWrapSafe]
        private static void Prefix(ref string defaultText, ref UnityEngine.Events.UnityAction<string> confirmEvent)
        {
            if (!CreateServerNamePatch.opening) return;

            // A default the game already supplied is kept.
            if (string.IsNullOrEmpty(defaultText))
            {
                string last = LastLobbyName.Get();
                // An empty saved name leaves the popup empty.
                if (last.Length > 0) defaultText = last;
            }

            UnityEngine.Events.UnityAction<string> original = confirmEvent;
            confirmEvent = delegate(string text)
            {
                // Saved first. A failed save is only logged, and the game's confirm still runs.
                try { LastLobbyName.Set(text); }
                catch (System.Exception ex) { Plugin.Logger.LogWarning($"Last lobby name: not saved ({ex.Message})"); }
                original?.Invoke(text);
            };
        }
    }
}
