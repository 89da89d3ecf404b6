// Stand-in for the game's own types (global namespace, as the plug-in names them), which can't be had
// here. The host is the server, so ZDOs, views, routed calls and the rocks' damage all run in this
// one process; calls addressed to other peers are kept for the host to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>
    /// A string hash that stays the same from run to run, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        // This gives different numbers from the game's own hash, which mixes two running hashes
        // over alternate characters. A key hashed here therefore won't match the same key hashed
        // by the game.
        int hash = 5381;
        foreach (char c in text) hash = unchecked(hash * 33 ^ c);
        return hash;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int prefab;
    private long owner;
    private readonly Dictionary<int, object> values = new();
    public ZDO(ZDOID uid, int prefab) { m_uid = uid; this.prefab = prefab; }
    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    private T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object value) && value is T t ? t : fallback;
    public float GetFloat(int hash, float fallback) => Get(hash, fallback);
    public float GetFloat(string name, float fallback) => Get(name.GetStableHashCode(), fallback);
    public int GetInt(string name, int fallback) => Get(name.GetStableHashCode(), fallback);
    public long GetLong(string name, long fallback) => Get(name.GetStableHashCode(), fallback);
    public bool GetBool(string name, bool fallback) => Get(name.GetStableHashCode(), fallback);
    public byte[] GetByteArray(string name, byte[] fallback) => Get(name.GetStableHashCode(), fallback);
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(string name, float value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, long value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, byte[] value) => values[name.GetStableHashCode()] = value;
}

public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data); stream.Position = 0; }
    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_uid = 1L;
    private void Awake() => instance = this;
    /// <summary>
    /// This always returns true, so every process acts as the server. The game answers true only on
    /// the peer that hosts the world.
    /// </summary>
    public bool IsServer() => true;
    public long GetUID() => m_uid;
    /// <summary>
    /// Local Time.time stands in for the game's network time, which is kept in step across peers.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new();
    /// <summary>
    /// Calls addressed to other peers, kept for the host to read.
    /// </summary>
    public readonly List<(long Target, string Method, ZPackage Package)> m_sent = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server) => instance = this;

    public long GetServerPeerID() => ZNet.instance.GetUID();
    /// <summary>
    /// The handler is cast to take a ZPackage, so registering any other parameter type throws here.
    /// The game also accepts handlers with other argument types.
    /// </summary>
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = (Action<long, ZPackage>)(object)handler;
    public void InvokeRoutedRPC(string method, params object[] args) => InvokeRoutedRPC(GetServerPeerID(), method, args);

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        // Only the first argument is used, and it must be a ZPackage. Calls to other peers are
        // queued in m_sent rather than sent over the network, whereas the game serializes any
        // supported argument types and sends them.
        ZPackage package = (ZPackage)args[0];
        if (target == ZNet.instance.GetUID()) Deliver(target, method, package);
        else m_sent.Add((target, method, new ZPackage(package.GetArray())));
    }

    /// <summary>
    /// Hands a call to its handler as bytes in a fresh package, as if the sender's peer had sent it.
    /// </summary>
    public void Deliver(long sender, string method, ZPackage package)
    {
        if (handlers.TryGetValue(method, out Action<long, ZPackage> handler)) handler(sender, new ZPackage(package.GetArray()));
    }
}

public class ZNetView : MonoBehaviour
{
    private static uint next;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> rpcs;

    // Every networked object that comes up gets a ZDO owned by this peer and joins the scene.
    private void Awake()
    {
        rpcs = new Dictionary<string, Delegate>();
        // Every view makes a fresh ZDO owned by this peer. The game instead can hand a view the
        // ZDO the scene already holds, so saved data comes back with an object that is loaded
        // again.
        m_zdo = new ZDO(new ZDOID(ZNet.instance.GetUID(), ++next), Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetOwner(ZNet.instance.GetUID());
        ZNetScene.instance.AddInstance(this);
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZNet.instance.GetUID();
    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public void Register<T>(string name, Action<long, T> handler) => rpcs[name] = handler;
    public void Register<T, U>(string name, Action<long, T, U> handler) => rpcs[name] = handler;

    /// <summary>
    /// Calls the owner's handler; the owner is always this process here.
    /// </summary>
    public void InvokeRPC(string method, params object[] args)
    {
        if (IsValid() && rpcs.TryGetValue(method, out Delegate handler)) handler.DynamicInvoke([ZNet.instance.GetUID(), .. args]);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<ZDOID, ZNetView> instances = new();
    private void Awake() => instance = this;
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZNetView nview) => instances[nview.GetZDO().m_uid] = nview;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsValid()) { instances.Remove(view.GetZDO().m_uid); view.ResetZDO(); }
        Object.Destroy(go);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
    public static Camera GetMainCamera() => Camera.main;
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    public struct DamageModifiers
    {
        public DamageModifier m_chop, m_pickaxe;
    }

    public struct DamageTypes
    {
        public float m_damage, m_chop, m_pickaxe;
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public Vector3 m_point;
    public Collider m_hitCollider;
    private ZDOID m_attacker;

    public HitData Clone() => (HitData)MemberwiseClone();
    public void SetAttacker(Character attacker) => m_attacker = attacker.GetZDOID();

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go ? go.GetComponent<Character>() : null;
    }

    public void ApplyResistance(DamageModifiers modifiers)
    {
        m_damage.m_chop *= Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= Factor(modifiers.m_pickaxe);
    }

    private static float Factor(DamageModifier modifier) => modifier switch
    {
        DamageModifier.Resistant => 0.5f,
        DamageModifier.Weak => 1.5f,
        DamageModifier.Immune => 0f,
        _ => 1f
    };

    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_chop + m_damage.m_pickaxe;

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage);
        pkg.Write(m_damage.m_chop);
        pkg.Write(m_damage.m_pickaxe);
        pkg.Write(m_toolTier);
        pkg.Write(m_point);
        pkg.Write(m_attacker);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes { m_damage = pkg.ReadSingle(), m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle() };
        m_toolTier = (short)pkg.ReadInt();
        m_point = pkg.ReadVector3();
        m_attacker = pkg.ReadZDOID();
    }
}

public class Skills
{
    public enum SkillType { None, Pickaxes }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new();
        public float m_durability = 100f;

        public class SharedData
        {
            public Skills.SkillType m_skillType;
            public bool m_useDurability;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
        }
    }
}

public class DropTable
{
    public List<DropData> m_drops = new();

    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => m_drops.SelectMany(d => Enumerable.Repeat(d.m_item, Random.Shared.Next(d.m_stackMin, d.m_stackMax + 1))).ToList();

    public void Drop(Vector3 position)
    {
        foreach (GameObject item in GetDropList()) Object.Instantiate(item, position);
    }
}

public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new(); }
public class Piece : MonoBehaviour { }

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    public bool m_dead;
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public bool IsDead() => m_dead;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_teleporting, m_inCutscene, m_placeMode;
    private float nextSwing;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InPlaceMode() => m_placeMode;

    /// <summary>
    /// What the camera's crosshair rests on within 5 units.
    /// </summary>
    public GameObject GetHoverObject()
    {
        Transform eye = Camera.main.transform;
        return Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 5f) ? hit.collider.gameObject : null;
    }

    // Each frame the local player's controls are set from the keys the host holds.
    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);
        bool attack = Input.GetKey(KeyCode.Mouse0), block = Input.GetKey(KeyCode.Mouse1);
        SetControls(new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S)), attack, attack, false, false, block, block, Input.GetKeyDown(KeyCode.Space), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool dodge)
    {
        transform.position += movedir * (4f * Time.deltaTime);
        // One swing at a time, at a steady pace of one a second.
        if ((attack || attackHold) && m_rightItem != null && Time.time >= nextSwing)
        {
            nextSwing = Time.time + 1f;
            new Attack(this, m_rightItem).DoMeleeAttack();
        }
    }
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Attack
{
    private readonly Humanoid m_character;
    private readonly ItemDrop.ItemData m_weapon;
    public float m_attackRange = 3f;
    public Attack(Humanoid character, ItemDrop.ItemData weapon) { m_character = character; m_weapon = weapon; }

    /// <summary>
    /// Hits the rock part in front of the character within reach with the weapon's damage.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Transform body = m_character.transform;
        if (!Physics.Raycast(body.position, body.forward, out RaycastHit ray, m_attackRange)) return;
        IDestructible target = ray.collider.GetComponentInParent<IDestructible>();
        if (target == null) return;
        HitData hit = new() { m_damage = m_weapon.m_shared.m_damages, m_toolTier = (short)m_weapon.m_shared.m_toolTier, m_point = ray.point, m_hitCollider = ray.collider };
        hit.SetAttacker(m_character);
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability -= 1f;
        target.Damage(hit);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    public readonly List<string> m_shown = new();
    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool showDuplicate, bool priority)
    {
        // Every message is only recorded and printed here. The type, amount, icon, duplicate flag
        // and priority flag are ignored, whereas the game shows the message on its HUD.
        m_shown.Add(text);
        System.Console.WriteLine("[message] " + text);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

public class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class InventoryGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private void Awake() => instance = this;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier = 0.5f;
    private void Awake() => instance = this;
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropItems = new();
    private List<HitArea> m_hitAreas;
    private ZNetView m_nview;

    private class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>().Select(c => new HitArea { m_collider = c }).ToList();
        m_nview.Register<HitData>("Damage", RPC_Damage);
        LoadHealth();
    }

    // Each area's health is kept on the ZDO; a broken area's collider is off.
    private void LoadHealth()
    {
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = m_nview.GetZDO().GetFloat("health" + i, m_health * (1f + Game.m_worldLevel * Game.instance.m_worldLevelMineHPMultiplier));
            m_hitAreas[i].m_collider.enabled = m_hitAreas[i].m_health > 0f;
        }
    }

    private int GetAreaIndex(Collider collider) => m_hitAreas.FindIndex(a => a.m_collider == collider);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_nview.InvokeRPC("Damage", hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        int index = GetAreaIndex(hit.m_hitCollider);
        if (m_nview.IsOwner() && index >= 0) DamageArea(index, hit);
    }

    private bool DamageArea(int index, HitData hit)
    {
        HitArea area = m_hitAreas[index];
        hit.ApplyResistance(m_damageModifiers);
        if (area.m_health <= 0f || hit.m_toolTier < m_minToolTier) return false;
        area.m_health -= hit.GetTotalDamage();
        m_nview.GetZDO().Set("health" + index, area.m_health);
        if (area.m_health > 0f) return true;
        area.m_collider.enabled = false;
        m_dropItems.Drop(area.m_collider.bounds.center);
        if (m_hitAreas.All(a => a.m_health <= 0f)) ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 80f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damageModifiers;
    public DropTable m_dropItems = new();
    private Collider[] m_hitAreas;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>();
        m_nview.Register<HitData, int>("Hit", RPC_Hit);
    }

    public float GetHealth() => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        int index = Array.IndexOf(m_hitAreas, hit.m_hitCollider);
        if (index >= 0) m_nview.InvokeRPC("Hit", hit, index);
    }

    // Health lives on the ZDO under "Health" + area; the rock goes when every area is broken.
    private void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("Health" + hitAreaIndex, GetHealth());
        hit.ApplyResistance(m_damageModifiers);
        if (health <= 0f || hit.m_toolTier < m_minToolTier) return;
        zdo.Set("Health" + hitAreaIndex, health -= hit.GetTotalDamage());
        if (health > 0f) return;
        m_hitAreas[hitAreaIndex].enabled = false;
        m_dropItems.Drop(m_hitAreas[hitAreaIndex].bounds.center);
        if (Enumerable.Range(0, m_hitAreas.Length).All(i => zdo.GetFloat("Health" + i, GetHealth()) <= 0f)) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public GameObject m_spawnWhenDestroyed, m_spawnWhenDamaged;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_nview.InvokeRPC("Damage", hit);

    // When its health is gone it drops its items, spawns what it turns into, and is destroyed.
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health * (1f + Game.m_worldLevel * Game.instance.m_worldLevelMineHPMultiplier));
        hit.ApplyResistance(m_damages);
        if (hit.m_toolTier < m_minToolTier) return;
        zdo.Set(ZDOVars.s_health, health -= hit.GetTotalDamage());
        if (health > 0f) return;
        GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed.Drop(transform.position);
        if (m_spawnWhenDestroyed) Object.Instantiate(m_spawnWhenDestroyed, transform.position);
        ZNetScene.instance.Destroy(gameObject);
    }
}
