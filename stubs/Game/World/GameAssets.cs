// Stands in for the game's assets: the prefabs of items, valuables, enemies and cosmetic boxes (kept
// under an inactive holder, registered with Photon's prefab pool by resource path so a room object
// can be made of them), the item list (StatsManager.itemDictionary), each run level's valuable
// presets (Level.ValuablePresets), the spectate camera, the enemy setups (EnemyDirector.enemiesDifficulty1..3) and
// PrefabRef, Item, EnemySetup and LevelValuables. Made once, at boot.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

/// <summary>A prefab named by its resource path (what Photon instantiates).</summary>
public partial class PrefabRef
{
    public string PrefabName = "";
    public string ResourcePath = "";
    public GameObject Prefab;
}

/// <summary>An item kind (the shop's and the spawners' entry).</summary>
public partial class Item : UnityEngine.Object
{
    public PrefabRef prefab;
    public Item(string name) { this.name = name; }
}

/// <summary>An enemy kind: the objects that make one.</summary>
public partial class EnemySetup : UnityEngine.Object
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public EnemySetup(string name) { this.name = name; }
}

/// <summary>A level's valuables by size.</summary>
[Serializable]
public partial class LevelValuables
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}

public partial class Level
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public static partial class GameAssets
{
    static GameObject holder;
    internal static readonly List<Item> items = new List<Item>();
    internal static readonly LevelValuables valuables = new LevelValuables();
    internal static readonly List<EnemySetup> enemies = new List<EnemySetup>();
    internal static readonly List<ValuableDirector.CosmeticWorldObjectSetup> cosmetics = new List<ValuableDirector.CosmeticWorldObjectSetup>();
    internal static GameObject spectateCamera;

    internal static void Make()
    {
        if (holder != null) return;
        holder = new GameObject("Prefabs");
        holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(holder);

        spectateCamera = new GameObject("Spectate Camera");
        spectateCamera.transform.SetParent(holder.transform, false);
        SpectateCamera.Build(spectateCamera);

        AddItem("Item Battery", go => go.AddComponent<ItemBattery>());
        AddItem("Item Melee Inflatable Hammer", go =>
        {
            go.AddComponent<ItemMeleeInflatableHammer>();
            var head = new GameObject("Hurt Collider");
            head.transform.SetParent(go.transform, false);
            head.AddComponent<SphereCollider>().isTrigger = true;
            head.AddComponent<HurtCollider>();
        });

        valuables.tiny.Add(Valuable("Valuable Ring", 150f));
        valuables.small.Add(Valuable("Valuable Vase", 300f));
        valuables.medium.Add(Valuable("Valuable Clock", 800f));
        valuables.big.Add(Valuable("Valuable Piano", 2500f));

        var duck = new EnemySetup("Enemy - Duck");
        duck.spawnObjects.Add(Prefab("Enemies/Enemy - Duck", "Enemy - Duck", go => Enemy.Build(go)));
        enemies.Add(duck);

        foreach (ValuableDirector.Rarity rarity in Enum.GetValues(typeof(ValuableDirector.Rarity)))
            cosmetics.Add(new ValuableDirector.CosmeticWorldObjectSetup
            {
                prefab = Prefab("Cosmetics/Cosmetic Box " + rarity, "Cosmetic Box " + rarity, go => PhysGrabObject.Make(go)),
                rarity = rarity,
            });
    }

    static void AddItem(string name, Action<GameObject> build)
    {
        var item = new Item(name) { prefab = Prefab("Items/" + name, name, go => { PhysGrabObject.Make(go); build(go); }) };
        items.Add(item);
    }

    static PrefabRef Valuable(string name, float value) => Prefab("Valuables/" + name, name, go =>
    {
        PhysGrabObject.Make(go);
        var valuable = go.AddComponent<ValuableObject>();
        valuable.dollarValueOriginal = valuable.dollarValueCurrent = value;
    });

    /// <summary>A prefab under the holder, with a PhotonView, registered with Photon's prefab pool.</summary>
    static PrefabRef Prefab(string path, string name, Action<GameObject> build)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<PhotonView>();
        build(go);
        if (PhotonNetwork.PrefabPool is DefaultPool pool) pool.ResourceCache[path] = go;
        return new PrefabRef { PrefabName = name, ResourcePath = path, Prefab = go };
    }

    /// <summary>A scene object of the level made from a prefab, with the given view id.</summary>
    internal static GameObject Place(PrefabRef prefab, Vector3 position, int viewID)
    {
        var go = UnityEngine.Object.Instantiate(prefab.Prefab, position, Quaternion.identity);
        go.name = prefab.PrefabName;
        go.GetComponent<PhotonView>().ViewID = viewID;
        return go;
    }
}
