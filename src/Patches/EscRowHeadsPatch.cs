using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Realtime;
using SharePermissions.UI;

namespace SharePermissions.Patches
{
    // The heads in front of the names in the ESC player list (see EscRowHeads). Each row keeps
    // its own head state for as long as the row lives.
    [HarmonyPatch(typeof(MenuPageEsc), "Update")]
    internal static class EscRowHeadsPatch
    {
        private static readonly AccessTools.FieldRef<MenuPageEsc, Dictionary<Player, MenuSliderPlayerMicGain>> Sliders =
            AccessTools.FieldRefAccess<MenuPageEsc, Dictionary<Player, MenuSliderPlayerMicGain>>("playerMicGainSliders");

        private static readonly ConditionalWeakTable<MenuSliderPlayerMicGain, EscRowHeads.State> states =
            new ConditionalWeakTable<MenuSliderPlayerMicGain, EscRowHeads.State>();

        [HarmonyPostfix, HarmonyWrapSafe]
        private static void Postfix(MenuPageEsc __instance)
        {
            var rows = Sliders(__instance);
            if (rows == null) return;
            foreach (MenuSliderPlayerMicGain row in rows.Values)
            {
                if (row == null) continue;
                EscRowHeads.Sync(states.GetValue(row, _ => new EscRowHeads.State()), row.playerName,
                    row.menuPlayerHead != null ? row.menuPlayerHead.playerAvatar : null);
            }
        }
    }
}
