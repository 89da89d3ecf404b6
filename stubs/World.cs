// The stand-in game world that the example and the tests build, in place of the game's scene: the
// host is the server, with item prefabs for the drops, a copper MineRock5 deposit of three areas, a
// MineRock deposit, a staged deposit (a Destructible that turns into a MineRock5 stage), a tree that
// pickaxes can't hurt, and a local player holding a pickaxe two units before the copper deposit.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    public static GameObject Copper, Legacy, Staged, Tree;
    public static Player Player;

    public static void Build()
    {
        new GameObject("_GameMain", typeof(ZNet), typeof(Game), typeof(Hud), typeof(MessageHud), typeof(Chat));
        new ZRoutedRpc(true);
        GameObject copperOre = Item("CopperOre"), tinOre = Item("TinOre"), stone = Item("Stone");
        HitData.DamageModifiers rock = new() { m_chop = HitData.DamageModifier.Immune };

        GameObject copper = Prefab("CopperDeposit", new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f));
        MineRock5 five = copper.AddComponent<MineRock5>();
        (five.m_minToolTier, five.m_damageModifiers) = (2, rock);
        five.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = copperOre, m_stackMin = 2, m_stackMax = 2 });

        GameObject legacy = Prefab("StoneRock", new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f));
        MineRock old = legacy.AddComponent<MineRock>();
        old.m_damageModifiers = rock;
        old.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = stone, m_stackMin = 3, m_stackMax = 3 });

        GameObject stage = Prefab("TinDeposit_frac", new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f));
        MineRock5 fracture = stage.AddComponent<MineRock5>();
        (fracture.m_health, fracture.m_minToolTier, fracture.m_damageModifiers) = (50f, 2, rock);
        fracture.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = tinOre, m_stackMin = 2, m_stackMax = 2 });

        GameObject staged = Prefab("TinDeposit", Vector3.zero);
        Destructible shell = staged.AddComponent<Destructible>();
        (shell.m_minToolTier, shell.m_damages, shell.m_spawnWhenDestroyed) = (2, rock, stage);

        GameObject tree = Prefab("Tree", Vector3.zero);
        tree.AddComponent<Destructible>().m_damages = new HitData.DamageModifiers { m_pickaxe = HitData.DamageModifier.Immune };

        GameObject scene = new("_ZNetScene");
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange([copperOre, tinOre, stone, copper, legacy, stage, staged, tree]);
        scene.SetActive(true);

        Copper = Object.Instantiate(copper, new Vector3(0f, 0f, 5f));
        Legacy = Object.Instantiate(legacy, new Vector3(10f, 0f, 5f));
        Staged = Object.Instantiate(staged, new Vector3(-10f, 0f, 5f));
        Tree = Object.Instantiate(tree, new Vector3(20f, 0f, 5f));
        Player = Player.m_localPlayer = AddPlayer(new Vector3(0f, 0f, 2f));
        Player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_skillType = Skills.SkillType.Pickaxes, m_useDurability = true, m_toolTier = 2, m_damages = { m_pickaxe = 30f } } };
        Camera.main = new GameObject("Camera", typeof(Camera)).GetComponent<Camera>();
        Camera.main.transform.SetParent(Player.transform, false);
    }

    /// <summary>
    /// A player standing at the position and facing +z; the world's own is the local player.
    /// </summary>
    public static Player AddPlayer(Vector3 position)
    {
        GameObject go = new("Player", typeof(ZNetView), typeof(Player));
        go.transform.position = position;
        return go.GetComponent<Player>();
    }

    /// <summary>
    /// Turns the local player and its camera to look along the direction.
    /// </summary>
    public static void Face(Vector3 position, Vector3 forward)
    {
        Player.transform.position = position;
        Player.transform.forward = Camera.main.transform.forward = forward;
    }

    public static void Step(float seconds, float frame = 0.05f)
    {
        for (float t = 0f; t < seconds; t += frame) MonoBehaviour.Frame(frame);
    }

    /// <summary>
    /// How many of each item lie on the ground.
    /// </summary>
    public static Dictionary<string, int> Ground() => Object.FindObjectsOfType<ItemDrop>().GroupBy(i => Utils.GetPrefabName(i.gameObject)).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>
    /// Destroys everything, plug-ins included, and forgets the loaded plug-ins and held keys.
    /// </summary>
    public static void Reset()
    {
        foreach (GameObject go in GameObject.Live.Where(g => !g.transform.parent).ToList()) Object.Destroy(go);
        Chainloader.PluginInfos.Clear();
        Input.ReleaseAll();
    }

    private static GameObject Item(string name)
    {
        GameObject item = new(name);
        item.SetActive(false);
        item.AddComponent<ZNetView>();
        item.AddComponent<ItemDrop>();
        return item;
    }

    // A prefab lies inactive outside the world, with a view and a box part at each position.
    private static GameObject Prefab(string name, params Vector3[] parts)
    {
        GameObject prefab = new(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        foreach (Vector3 part in parts)
        {
            GameObject box = new(name + "_part", typeof(Collider));
            box.transform.SetParent(prefab.transform, false);
            box.transform.localPosition = part;
            box.GetComponent<Collider>().size = new Vector3(1f, 2f, 1f);
        }
        return prefab;
    }
}
