// Stand-in for the REPOLib library mod (GUID REPOLib), whose spawn calls the mod's AdminMenuActions
// finds by name and arity (Items.SpawnItem, Valuables.SpawnValuable, Enemies.SpawnEnemy) and the
// Admin Menu stand-in spawns with: each makes the prefab as a room object through Photon (or
// locally in single player) at the given place.
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}

namespace REPOLib.Modules
{
    public static class Spawner
    {
        public static GameObject Spawn(PrefabRef prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null || string.IsNullOrEmpty(prefab.ResourcePath)) return null;
            return SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, rotation)
                : Object.Instantiate(prefab.Prefab, position, rotation);
        }
    }

    public static class Items
    {
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) =>
            item == null ? null : Spawner.Spawn(item.prefab, position, rotation);
    }

    public static class Valuables
    {
        public static GameObject SpawnValuable(PrefabRef valuable, Vector3 position, Quaternion rotation) =>
            Spawner.Spawn(valuable, position, rotation);
    }

    public static class Enemies
    {
        /// <summary>Enemies other mods registered through REPOLib (none here).</summary>
        public static readonly List<EnemySetup> RegisteredEnemies = new List<EnemySetup>();

        public static List<GameObject> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned)
        {
            var spawned = new List<GameObject>();
            if (enemySetup == null) return spawned;
            foreach (var prefab in enemySetup.spawnObjects)
            {
                var go = Spawner.Spawn(prefab, position, rotation);
                if (go != null) spawned.Add(go);
            }
            return spawned;
        }
    }
}
