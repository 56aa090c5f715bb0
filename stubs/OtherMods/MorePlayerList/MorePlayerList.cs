// Stand-in for the MorePlayerList mod (GUID modauthor.MorePlayerList), whose row mover the mod's
// EscListColumnsPatch finds by name (MorePlayerList.EscPlayerList_Update.Postfix) and parks: after
// the ESC page's own Update it lays the player rows out compactly, in columns of RowsPerColumn, and
// the arrow keys slide the whole list (Backspace puts it back).
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;

namespace MorePlayerList
{
    [BepInPlugin("modauthor.MorePlayerList", "MorePlayerList", "1.0.4")]
    public class MorePlayerList : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("modauthor.MorePlayerList").CreateClassProcessor(typeof(EscPlayerList_Update)).Patch();
            Logger.LogInfo("MorePlayerList loaded");
        }
    }

    [HarmonyPatch(typeof(MenuPageEsc), "Update")]
    public static class EscPlayerList_Update
    {
        private const int RowsPerColumn = 6;
        private const float Top = 21f;
        private const float Step = 25f;
        private const float ColumnWidth = 200f;
        private const float SlideSpeed = 150f;

        private static readonly AccessTools.FieldRef<MenuPageEsc, Dictionary<Player, MenuSliderPlayerMicGain>> Rows =
            AccessTools.FieldRefAccess<MenuPageEsc, Dictionary<Player, MenuSliderPlayerMicGain>>("playerMicGainSliders");

        private static Vector2 offset;

        [HarmonyPostfix]
        public static void Postfix(MenuPageEsc __instance)
        {
            float move = SlideSpeed * Time.unscaledDeltaTime;
            if (Input.GetKey(KeyCode.UpArrow)) offset.y += move;
            if (Input.GetKey(KeyCode.DownArrow)) offset.y -= move;
            if (Input.GetKey(KeyCode.LeftArrow)) offset.x -= move;
            if (Input.GetKey(KeyCode.RightArrow)) offset.x += move;
            if (Input.GetKeyDown(KeyCode.Backspace)) offset = Vector2.zero;

            var rows = Rows(__instance);
            if (rows == null) return;
            int index = 0;
            foreach (var row in rows.Values)
            {
                if (row == null) continue;
                int column = index / RowsPerColumn, line = index % RowsPerColumn;
                row.transform.localPosition = new Vector3(column * ColumnWidth + offset.x, Top - line * Step + offset.y, 0f);
                index++;
            }
        }
    }
}
