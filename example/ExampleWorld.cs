// The game's part of the example: one small world of prefabs, placed pieces and roofs.
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class ExampleWorld
{
    /// <summary>Loads the world: prefabs (under an inactive holder, as assets), the scene, one placed copy of each piece.</summary>
    public static void Load(params GameObject[] extraPrefabs)
    {
        var translations = Localization.instance.m_translations;
        translations["$piece_smelter"] = "Smelter";
        translations["$piece_forge"] = "Forge";
        translations["$piece_forge_ext1"] = "Forge cooler";
        translations["$piece_firepit"] = "Campfire";
        translations["$piece_chest"] = "Chest";

        var prefabs = new[]
        {
            Prefab("smelter", "$piece_smelter", 3f, g => g.AddComponent<Smelter>()),
            Prefab("forge", "$piece_forge", 0f, g => g.AddComponent<CraftingStation>()),
            Prefab("forge_ext1", "$piece_forge_ext1", 0f, g => g.AddComponent<StationExtension>()),
            Prefab("piece_cookingstation", "$piece_cookingstation", 0f, g => g.AddComponent<CookingStation>()),
            Prefab("fermenter", "$piece_fermenter", 0f, g => g.AddComponent<Fermenter>()),
            Prefab("fire_pit", "$piece_firepit", 1f),
            Prefab("piece_chest", "$piece_chest"),
            Prefab("Wood", null),
        }.Concat(extraPrefabs).ToList();

        var scene = Inactive("_NetScene");
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        scene.SetActive(true);

        foreach (var prefab in prefabs.Where(p => p.GetComponent<Piece>() != null)) Place(prefab.name);
        SmokeSpawner.Roofs.Add(new Vector3(0, 4, 0));    // over the smelter
        SmokeSpawner.Roofs.Add(new Vector3(25, 2, 0));   // over the campfire
    }

    /// <summary>A prefab holder for the scene: a networked object, with a Piece and a chimney when asked.</summary>
    public static GameObject Prefab(string name, string pieceName, float smokeHeight = 0f, Action<GameObject> add = null)
    {
        var prefab = new GameObject(name);
        prefab.transform.parent = Assets;
        prefab.AddComponent<ZNetView>();
        if (pieceName != null) prefab.AddComponent<Piece>().m_name = pieceName;
        add?.Invoke(prefab);
        if (smokeHeight > 0f)
        {
            var chimney = new GameObject("smoke");
            chimney.transform.parent = prefab.transform;
            chimney.transform.localPosition = new Vector3(0, smokeHeight, 0);
            chimney.AddComponent<SmokeSpawner>();
        }
        return prefab;
    }

    private static readonly Transform Assets = Inactive("prefabs").transform;

    private static GameObject Inactive(string name)
    {
        var holder = new GameObject(name);
        holder.SetActive(false);
        return holder;
    }

    /// <summary>Builds a copy of a prefab 5 units further along the row of placed pieces.</summary>
    public static GameObject Place(string prefabName)
    {
        var prefab = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p.name == prefabName);
        if (prefab == null) return null;
        var copy = Object.Instantiate(prefab);
        copy.transform.position = new Vector3(5 * (Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length - 1), 0, 0);
        return copy;
    }

    /// <summary>Each placed piece's name and scale, and its smoke exit: height, puffing, blocked.</summary>
    public static string Describe() => string.Join("\n", Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Select(piece =>
        $"  {piece.gameObject.name,-28} scale {piece.transform.localScale.x:0.00}" + string.Concat(
            piece.GetComponentsInChildren<SmokeSpawner>(false).Select(s =>
                $"  smoke exit {s.transform.position.y:0.00} {(s.IsPuffing ? "puffing" : "no smoke")}{(s.IsBlocked() ? ", blocked" : "")}"))));
}
