/*
 * Tracks shared mining work on networked rock deposits of three kinds by keeping a work ledger in
 * each deposit's ZDO, and finishes the native break once that ledger completes. Deposit copies
 * per-part health from the game objects and serializes the ledger. Finish drives the game's own
 * damage methods with overwhelming hits part by part, following a shell into its spawned next
 * stage. Harmony patches on the native hit RPCs snapshot a deposit before an ordinary hit and
 * reconcile the ledger afterwards, while the AddInstance postfix captures the objects spawned
 * along either path. Plugin.Completing is shared state that marks a forced finish, and snapshots,
 * skill handling and spawn capture each behave differently while it is set.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SharedMining;

/// <summary>
/// Wraps one rock component with a copy of its per-part health, tool tier and damage modifiers
/// taken when it is constructed, plus access to its ZDO for loading and saving the ledger.
/// </summary>
internal sealed class Deposit
{
    /// <summary>
    /// ZDO keys for the deposit: whether shared mining is active, the serialized ledger, and the
    /// progress value that Save writes next to it.
    /// </summary>
    internal const string ActiveKey = "SharedMining.active.v1";
    internal const string DataKey = "SharedMining.ledger.v1";
    internal const string ProgressKey = "SharedMining.progress.v1";
    internal readonly Component Rock;
    internal readonly ZNetView View;
    /// <summary>
    /// Parts and Health share indexes for both rock kinds; for a Destructible with a next stage,
    /// Health is longer than Parts, with index 0 for the shell and later entries for the next
    /// stage's colliders.
    /// </summary>
    internal readonly Collider[] Parts;
    internal readonly float[] Health;
    internal readonly int Tier;
    internal readonly HitData.DamageModifiers Resistance;
    /// <summary>
    /// Set only for a Destructible whose spawn-on-destroy prefab carries a MineRock5, and null
    /// otherwise.
    /// </summary>
    internal readonly MineRock5 nextStage;
    internal ZDO Data => View.GetZDO();
    internal string Name => Catalog.PrefabName(Rock.gameObject);
    internal float WorkMultiplier => Plugin.Instance.OreWorkMultiplier.Value;

    /// <summary>
    /// Throws for a rock without a valid ZNetView, so a caller gets an exception rather than a
    /// deposit with no data.
    /// </summary>
    internal Deposit(Component rock)
    {
        Rock = rock;
        View = rock.GetComponent<ZNetView>();
        if (!View || !View.IsValid()) throw new InvalidOperationException("Deposit is not networked");
        if (rock is MineRock5 five)
        {
            // Invoked before m_hitAreas is read, so the copied health comes after that method has
            // run; negative values are clamped to 0, so spent areas count as zero and Finish skips
            // them.
            AccessTools.Method(typeof(MineRock5), "LoadHealth").Invoke(five, null);
            System.Collections.IList areas = (System.Collections.IList)AccessTools.Field(typeof(MineRock5), "m_hitAreas").GetValue(five);
            Parts = areas.Cast<object>().Select(a => (Collider)AccessTools.Field(a.GetType(), "m_collider").GetValue(a)).ToArray();
            Health = areas.Cast<object>().Select(a => Math.Max(0f, (float)AccessTools.Field(a.GetType(), "m_health").GetValue(a))).ToArray();
            Tier = five.m_minToolTier;
            Resistance = five.m_damageModifiers;
        }
        else if (rock is MineRock old)
        {
            Parts = (Collider[])AccessTools.Field(typeof(MineRock), "m_hitAreas").GetValue(old);
            // Each area's health comes from the ZDO key "Health" plus its index and falls back to
            // the rock's GetHealth value.
            Health = Enumerable.Range(0, Parts.Length).Select(i => Math.Max(0f, Data.GetFloat("Health" + i, old.GetHealth()))).ToArray();
            Tier = old.m_minToolTier;
            Resistance = old.m_damageModifiers;
        }
        else
        {
            Destructible single = (Destructible)rock;
            Parts = [rock.GetComponentInChildren<Collider>()];
            // The default scales with world level: m_health 100 at world level 2 with a multiplier
            // of 0.5 gives 100 × (1 + 1) = 200.
            Health = [Math.Max(0f, Data.GetFloat(ZDOVars.s_health, single.m_health * (1f + Game.m_worldLevel * Game.instance.m_worldLevelMineHPMultiplier)))];
            Tier = single.m_minToolTier;
            Resistance = single.m_damages;
            nextStage = single.m_spawnWhenDestroyed ? single.m_spawnWhenDestroyed.GetComponent<MineRock5>() : null;
            if (nextStage)
            {
                int count = nextStage.GetComponentsInChildren<Collider>().Length;
                float health = nextStage.m_health * (1f + Game.m_worldLevel * Game.instance.m_worldLevelMineHPMultiplier);
                // Appends one entry per collider of the next stage at that stage's scaled health,
                // so a 200 shell over three colliders worth 50 each gives [200, 50, 50, 50].
                Health = [.. Health, .. Enumerable.Repeat(health, count)];
                // The higher of the two tiers is kept, so one check covers both stages.
                Tier = Math.Max(Tier, nextStage.m_minToolTier);
            }
        }
    }
    /// <summary>
    /// A MineRock5 is preferred, then a MineRock, then a Destructible.
    /// </summary>
    internal static Component ComponentOn(GameObject go) => go.GetComponent<MineRock5>() ?? (Component)go.GetComponent<MineRock>() ?? go.GetComponent<Destructible>();
    /// <summary>
    /// Returns null when there is no scene, no instance for the id, no Catalog support or no rock
    /// component.
    /// </summary>
    internal static Deposit Find(ZDOID id)
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        if (!go || !Catalog.Supported(go)) return null;
        Component rock = ComponentOn(go);
        return rock ? new Deposit(rock) : null;
    }
    /// <summary>
    /// A Destructible has one part, so any collider maps to 0; for the other kinds a collider
    /// outside the hit areas gives -1.
    /// </summary>
    internal int Index(Collider collider) => Rock is Destructible ? 0 : Array.IndexOf(Parts, collider);
    /// <summary>
    /// Indexes above 0 on a shell belong to the next stage and use its modifiers.
    /// </summary>
    internal HitData.DamageModifiers ResistanceAt(int index) => nextStage && index > 0 ? nextStage.m_damageModifiers : Resistance;
    /// <summary>
    /// ClosestPoint needs a convex collider, so a non-convex mesh uses its bounding box instead;
    /// disabled or destroyed parts are skipped, and float.MaxValue is returned when no part is
    /// left.
    /// </summary>
    internal float Distance(Vector3 position) => Parts.Where(c => c && c.enabled).Select(c => Vector3.Distance(c is MeshCollider mesh && !mesh.convex ? c.bounds.ClosestPoint(position) : c.ClosestPoint(position), position)).DefaultIfEmpty(float.MaxValue).Min();
    /// <summary>
    /// Filled by CaptureNativeStage only while Plugin.Completing is set, and cleared by the
    /// outermost Finish.
    /// </summary>
    internal readonly static List<ZNetView> Spawned = [];
    /// <summary>
    /// With nothing stored yet, the ledger starts from the current health, with the total equal to
    /// its sum; stored data with a different part count throws instead of applying progress to the
    /// wrong parts.
    /// </summary>
    internal WorkLedger Load()
    {
        byte[] bytes = Data.GetByteArray(DataKey, null);
        if (bytes == null || bytes.Length == 0) return new WorkLedger(Health, Health.Sum());
        ZPackage p = new(bytes);
        if (p.ReadInt() != 1 || p.ReadInt() != Health.Length) throw new InvalidOperationException("Deposit layout changed; refusing stale progress");
        float total = p.ReadSingle();
        float[] remaining = new float[Health.Length];
        for (int i = 0; i < remaining.Length; i++) remaining[i] = p.ReadSingle();
        return new WorkLedger(remaining, total);
    }
    /// <summary>
    /// Writes the layout Load reads (format 1, part count, total, then one value per part), and
    /// stores Progress under its own key so it can be read without decoding the ledger.
    /// </summary>
    internal void Save(WorkLedger ledger)
    {
        ZPackage p = new();
        p.Write(1);
        p.Write(ledger.Remaining.Length);
        p.Write(ledger.Total);
        foreach (float value in ledger.Remaining) p.Write(value);
        Data.Set(DataKey, p.GetArray());
        Data.Set(ProgressKey, ledger.Progress);
    }
    /// <summary>
    /// The previous Completing value is restored on exit, so a nested Finish on the next stage
    /// keeps the flag set and only the outermost call clears Spawned.
    /// </summary>
    internal void Finish(HitData source)
    {
        bool was = Plugin.Completing;
        Plugin.Completing = true;
        try
        {
            string expectedStage = nextStage ? Utils.GetPrefabName(nextStage.gameObject) : null;
            // Factors are read before any damage because the shell's ZDO may be gone by the time
            // the next stage needs them.
            float[] factors = Enumerable.Range(0, Health.Length).Select(i => Data.GetFloat("SharedMining.factor." + i, 0f)).ToArray();
            int spawnedBefore = Spawned.Count;
            // The loop stops as soon as the rock is destroyed or its view turns invalid.
            for (int i = 0; i < Parts.Length && Rock && View.IsValid(); i++)
            {
                // Each part is damaged inside a MiningCompatibility scope holding that part's
                // stored factor, restored when the scope ends.
                if (Health[i] <= 0f) continue;
                using IDisposable mining = MiningCompatibility.Scope(Data.GetFloat("SharedMining.factor." + i, 0f));
                HitData hit = source.Clone();
                // One point more than the remaining health, so a single hit always takes the part
                // below zero; the highest tool tier gets past any minimum-tier check.
                hit.m_damage = new HitData.DamageTypes { m_damage = Health[i] + 1f };
                hit.m_toolTier = short.MaxValue;
                // Aims at the centre of the part's bounds, or at the rock itself when the collider
                // is gone.
                hit.m_point = Parts[i] ? Parts[i].bounds.center : Rock.transform.position;
                hit.m_hitCollider = Parts[i];
                // Calls each rock kind's own damage method directly, with sender 0 for the RPC
                // handlers; because Completing is set, ManualMining takes no snapshot for these
                // hits.
                if (Rock is MineRock5 five)
                    AccessTools.Method(typeof(MineRock5), "DamageArea").Invoke(five, [i, hit]);
                else if (Rock is MineRock old)
                    AccessTools.Method(typeof(MineRock), "RPC_Hit").Invoke(old, [0L, hit, i]);
                else
                    AccessTools.Method(typeof(Destructible), "RPC_Damage").Invoke(Rock, [0L, hit]);
            }
            if (expectedStage != null)
            {
                // Only views spawned since this Finish began are searched, and the one whose
                // prefab hash matches the expected stage is taken.
                ZNetView created = Spawned.Skip(spawnedBefore).FirstOrDefault(v => v && v.IsValid() && v.GetZDO().GetPrefab() == expectedStage.GetStableHashCode());
                if (!created) throw new InvalidOperationException("Native ore transition did not create " + expectedStage);
                Deposit next = new(created.GetComponent<MineRock5>());
                // The shell holds factor index 0, so next-stage part i takes the shell deposit's
                // factor at i + 1.
                for (int i = 0; i < next.Health.Length; i++) next.Data.Set("SharedMining.factor." + i, factors[i + 1]);
                next.Finish(source);
            }
            // Clears the active flag only if the rock survived all the hits.
            if (Rock && View.IsValid()) Data.Set(ActiveKey, false);
        }
        finally
        {
            Plugin.Completing = was;
            if (!was) Spawned.Clear();
        }
    }
}

/// <summary>
/// Records every newly added network view, for Finish while a completion runs and for any open
/// ordinary-mining snapshots.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.AddInstance))]
internal static class CaptureNativeStage
{
    private static void Postfix(ZNetView nview)
    {
        if (Plugin.Completing) Deposit.Spawned.Add(nview);
        ManualMining.RecordSpawn(nview);
    }
}

/// <summary>
/// Brackets each native hit on an active deposit: Begin records the ledger and factors before the
/// hit, and End compares health afterwards and saves the reconciled ledger.
/// </summary>
internal static class ManualMining
{
    internal sealed class Snapshot
    {
        internal Deposit Deposit;
        internal ZDOID Id;
        internal WorkLedger Ledger;
        internal HitData Hit;
        internal float[] Factors = [];
        /// <summary>
        /// Every view spawned while the snapshot was open, kept as id and prefab hash.
        /// </summary>
        internal readonly List<(ZDOID Id, int Prefab)> Spawned = [];
    }
    /// <summary>
    /// Can hold several snapshots when hits nest, but the check in Begin allows at most one per
    /// rock.
    /// </summary>
    private readonly static List<Snapshot> Active = [];
    internal static void Reset() => Active.Clear();
    internal static Snapshot Begin(Component rock, HitData hit)
    {
        // No snapshot is taken during a forced finish, off the server, or on a re-entrant hit on a
        // rock that already has one.
        if (Plugin.Completing || !Server.IsServer || Active.Any(s => s.Deposit.Rock == rock)) return null;
        ZNetView view = rock.GetComponent<ZNetView>();
        // Only the owner of a deposit flagged active is tracked.
        if (!view || !view.IsValid() || !view.IsOwner() || !view.GetZDO().GetBool(Deposit.ActiveKey, false)) return null;
        Deposit deposit = new(rock);
        // The hit is cloned and the ledger and factors are captured now, so End can compare them
        // with the health left after native damage.
        Snapshot value = new()
        {
            Deposit = deposit,
            Id = deposit.Data.m_uid,
            Ledger = deposit.Load(),
            Hit = hit.Clone(),
            Factors = Enumerable.Range(0, deposit.Health.Length).Select(i => deposit.Data.GetFloat("SharedMining.factor." + i, 0f)).ToArray()
        };
        Active.Add(value);
        return value;
    }
    /// <summary>
    /// Every open snapshot gets every spawn; End picks out the one it needs by prefab hash.
    /// </summary>
    internal static void RecordSpawn(ZNetView view)
    {
        if (Plugin.Completing || Active.Count == 0 || !view || !view.IsValid()) return;
        foreach (Snapshot candidate in Active)
            candidate.Spawned.Add((view.GetZDO().m_uid, view.GetZDO().GetPrefab()));
    }
    internal static void End(Snapshot snapshot)
    {
        if (snapshot == null) return;
        Active.Remove(snapshot);
        try
        {
            // A null result means the native hit destroyed the rock.
            Deposit current = Deposit.Find(snapshot.Id);
            WorkLedger ledger = snapshot.Ledger;
            float[] before = snapshot.Deposit.Health;
            int stageParts = 0;
            // The shell broke into its next stage: drop index 0 from the ledger and the baseline,
            // keep the total, move ownership to the server, mark the new stage active, copy its
            // shifted factors and retarget the server's record to the new id.
            if (current == null && snapshot.Deposit.nextStage)
            {
                int expected = snapshot.Deposit.nextStage.gameObject.name.GetStableHashCode();
                var next = snapshot.Spawned.FirstOrDefault(x => x.Prefab == expected);
                if (next.Id == ZDOID.None) throw new InvalidOperationException("Native shell transition was not captured");
                current = Deposit.Find(next.Id);
                // The next stage disappeared as well, so the work is reported as complete.
                if (current == null) { Server.Completed(snapshot.Id); return; }
                ledger = new WorkLedger(ledger.Remaining.Skip(1).ToArray(), ledger.Total);
                before = before.Skip(1).ToArray();
                stageParts = 1;
                current.Data.SetOwner(Server.ServerId);
                current.Data.Set(Deposit.ActiveKey, true);
                for (int i = 0; i < current.Health.Length; i++) current.Data.Set("SharedMining.factor." + i, snapshot.Factors[i + stageParts]);
                Server.Retarget(snapshot.Id, current.Data.m_uid);
            }
            if (current == null) { Server.Completed(snapshot.Id); return; }
            ledger.ReconcileNative(before, current.Health);
            // Only parts whose health dropped during this hit take the attacking player's factor.
            if (snapshot.Hit.GetAttacker() is Player player && player)
                for (int i = 0; i < current.Health.Length; i++)
                    if (current.Health[i] < before[i]) current.Data.Set("SharedMining.factor." + i, MiningCompatibility.Factor(player));
            current.Save(ledger);
            // When the ledger is complete, any part still holding health is broken by Finish;
            // otherwise only the active flag is cleared. The id is read first because Finish can
            // destroy the deposit.
            if (ledger.Complete)
            {
                ZDOID id = current.Data.m_uid;
                if (current.Health.Any(h => h > 0f)) current.Finish(snapshot.Hit);
                else current.Data.Set(Deposit.ActiveKey, false);
                Server.Completed(id);
            }
        }
        catch (Exception ex) { Plugin.Instance.Log.LogError("Could not reconcile ordinary mining: " + ex); }
    }
}

/// <summary>
/// Patches the three native hit handlers; the prefix runs first to snapshot, and the finalizer runs
/// even when the original throws, so a snapshot is always removed from Active.
/// </summary>
[HarmonyPatch]
internal static class ObserveNativeMining
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MineRock5), "RPC_Damage");
        yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
        yield return AccessTools.Method(typeof(Destructible), "RPC_Damage");
    }
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Component __instance, HitData hit, out ManualMining.Snapshot __state)
    {
        // Stays null on failure, which makes End return at once.
        __state = null;
        try { __state = ManualMining.Begin(__instance, hit); }
        catch (Exception ex) { Plugin.Instance.Log.LogError("Could not snapshot ordinary mining: " + ex); }
    }
    private static void Finalizer(ManualMining.Snapshot __state) => ManualMining.End(__state);
}

/// <summary>
/// Binds by reflection to another mining plugin's nested SetMiningFlag type. Ready stays true when
/// that plugin is not loaded.
/// </summary>
internal static class MiningCompatibility
{
    internal static bool Ready { get; private set; } = true;
    private static Type flag;
    private static MethodInfo handle;
    private static FieldInfo mining, factor;
    internal static void Initialize(Harmony harmony)
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.mining", out var info))
            return;
        flag = info.Instance.GetType().GetNestedType("SetMiningFlag", BindingFlags.Public);
        handle = flag == null ? null : AccessTools.Method(flag, "HandleMining");
        mining = flag == null ? null : AccessTools.Field(flag, "IsMining");
        factor = flag == null ? null : AccessTools.Field(flag, "MiningFactor");
        // Requires all three members and an exact version string; otherwise an error is logged and
        // nothing is patched.
        Ready = handle != null && mining != null && factor != null && info.Metadata.Version.ToString() == "1.1.6";
        if (!Ready)
        {
            Plugin.Instance.Log.LogError("Unknown Smoothbrain Mining API/version. Shared mining is disabled to protect compatibility.");
            return;
        }
        harmony.Patch(handle, prefix: new HarmonyMethod(typeof(MiningCompatibility), nameof(BeforeHandle)));
    }
    /// <summary>
    /// During a forced finish the original handler is skipped and reported as having returned true;
    /// otherwise it runs as usual.
    /// </summary>
    private static bool BeforeHandle(ref bool __result)
    {
        if (!Plugin.Completing) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// Reads a float from the player's ZDO, 0 when the key is absent.
    /// </summary>
    internal static float Factor(Player player) => player.GetComponent<ZNetView>().GetZDO().GetFloat("Mining Skill Factor", 0f);
    /// <summary>
    /// When the handler was found, the attacking player is sent the skill RPC with an argument of
    /// 1.
    /// </summary>
    internal static void Contribute(HitData hit, Deposit deposit)
    {
        if (handle == null) return;
        if (hit.GetAttacker() is Player player && player) player.GetComponent<ZNetView>().InvokeRPC("Mining IncreaseSkill", 1);
    }
    internal static IDisposable Scope(float value) => new MiningScope(value);
    /// <summary>
    /// Saves the two static values, sets mining to true and the factor to the given value, and puts
    /// the saved values back on Dispose; the null-conditional calls make it do nothing when the
    /// fields were not bound.
    /// </summary>
    private sealed class MiningScope : IDisposable
    {
        private readonly object oldMining, oldFactor;
        internal MiningScope(float value) { oldMining = mining?.GetValue(null); oldFactor = factor?.GetValue(null); mining?.SetValue(null, true); factor?.SetValue(null, value); }
        public void Dispose() { mining?.SetValue(null, oldMining); factor?.SetValue(null, oldFactor); }
    }
}

/// <summary>
/// Builds the progress panel once on first Draw and reuses it; Hide deactivates it and Destroy
/// releases it so the next Draw builds it again.
/// </summary>
internal static class MiningHud
{
    private static GameObject root;
    private static UnityEngine.UI.Text heading, percent, activity;
    private static RectTransform fill;
    private static Texture2D leatherTexture;
    private static Sprite leatherSprite;

    /// <summary>
    /// Anchors to the parent's top-left corner, with y measured downward from the top edge.
    /// </summary>
    private static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.0f, 1.0f);
        rect.pivot = new Vector2(0.0f, 1.0f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
        return rect;
    }
    private static UnityEngine.UI.Image Image(RectTransform rect, Color color, Sprite sprite = null)
    {
        UnityEngine.UI.Image image = rect.gameObject.AddComponent<UnityEngine.UI.Image>();
        image.raycastTarget = false;
        image.color = color;
        image.sprite = sprite;
        if (sprite) image.type = UnityEngine.UI.Image.Type.Sliced;
        return image;
    }
    private static UnityEngine.UI.Text Text(RectTransform rect, int size, TextAnchor alignment, bool bold = false)
    {
        UnityEngine.UI.Text text = rect.gameObject.AddComponent<UnityEngine.UI.Text>();
        text.font = bold ? Jotunn.Managers.GUIManager.Instance.AveriaSerifBold : Jotunn.Managers.GUIManager.Instance.AveriaSerif;
        text.fontSize = size;
        text.alignment = alignment;
        text.color = new Color(0.97f, 0.90f, 0.72f);
        text.supportRichText = false;
        text.raycastTarget = false;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        return text;
    }
    /// <summary>
    /// Cached after first use. The sprite is cropped to the bounding box of pixels whose alpha is
    /// at least 64, so a transparent margin does not shrink the artwork inside the panel.
    /// </summary>
    private static Sprite PanelSprite()
    {
        if (leatherSprite) return leatherSprite;
        using Stream source = typeof(MiningHud).Assembly.GetManifestResourceStream("VeinMining.HudLeather.png") ?? throw new InvalidOperationException("HUD leather resource missing");
        using MemoryStream memory = new();
        source.CopyTo(memory);
        // The 2×2 size is a placeholder that LoadImage replaces with the decoded image.
        leatherTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!Jotunn.Utils.AssetUtils.LoadImage(leatherTexture, memory.ToArray())) throw new InvalidOperationException("HUD texture failed to load");
        leatherTexture.wrapMode = TextureWrapMode.Clamp;
        leatherTexture.filterMode = FilterMode.Bilinear;
        Color32[] pixels = leatherTexture.GetPixels32();
        int width = leatherTexture.width, height = leatherTexture.height;
        int minimumX = width, minimumY = height, maximumX = -1, maximumY = -1;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (pixels[(y * width) + x].a >= 64)
                {
                    minimumX = Math.Min(minimumX, x); minimumY = Math.Min(minimumY, y);
                    maximumX = Math.Max(maximumX, x); maximumY = Math.Max(maximumY, y);
                }
        // maximumX stays -1 only when no pixel passed the alpha test.
        if (maximumX < 0) throw new InvalidOperationException("HUD texture is empty");
        leatherSprite = Sprite.Create(leatherTexture, new Rect(minimumX, minimumY, maximumX - minimumX + 1, maximumY - minimumY + 1), new Vector2(0.5f, 0.5f), 100f);
        return leatherSprite;
    }
    private static void Create()
    {
        root = new GameObject("VeinMiningHud", typeof(RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
        Canvas canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 20;

        RectTransform panel = Rect("MiningPanel", root.transform, 0f, 0f, 360f, 84f);
        // Centred horizontally and 29% of the way up the screen.
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.29f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.anchoredPosition = Vector2.zero;
        // Overrides the sliced type set by Image, so the whole cropped sprite stretches across the
        // panel.
        Image(panel, Color.white, PanelSprite()).type = UnityEngine.UI.Image.Type.Simple;
        heading = Text(Rect("Title", panel, 18f, 11f, 230f, 22f), 16, TextAnchor.MiddleLeft, true);
        percent = Text(Rect("Percent", panel, 264f, 11f, 78f, 22f), 16, TextAnchor.MiddleRight, true);
        Image(Rect("BarBorder", panel, 18f, 37f, 324f, 13f), new Color(0.65f, 0.43f, 0.17f), Jotunn.Managers.GUIManager.Instance.GetSprite("UISprite"));
        Image(Rect("BarTrack", panel, 19f, 38f, 322f, 11f), new Color(0.05f, 0.05f, 0.035f), Jotunn.Managers.GUIManager.Instance.GetSprite("UISprite"));
        // The mask clips the fill and its highlight to the 320 by 9 track.
        RectTransform clip = Rect("ProgressClip", panel, 20f, 39f, 320f, 9f);
        clip.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();
        fill = Rect("Progress", clip, 0f, 0f, 320f, 9f);
        Image(fill, new Color(0.93f, 0.58f, 0.12f), Jotunn.Managers.GUIManager.Instance.GetSprite("UISprite"));
        Image(Rect("Highlight", fill, 0f, 0f, 320f, 2f), new Color(0.98f, 0.76f, 0.36f));
        activity = Text(Rect("Activity", panel, 18f, 54f, 324f, 20f), 13, TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// Progress is clamped to 0–1, so 0.456 shows "46%" and a bar about 146 pixels wide.
    /// </summary>
    internal static void Draw(float progress, int miners, float oreSpeed, bool automatic)
    {
        // Does nothing until the game HUD and the font are available.
        if (!Hud.instance || !Jotunn.Managers.GUIManager.Instance.AveriaSerif) return;
        if (!root) Create();
        root.SetActive(true);
        // The scale follows screen width within 0.85–1.0: 1920 wide gives 1.5, capped to 1.0, and
        // 1024 wide gives 0.8, raised to 0.85.
        root.GetComponent<UnityEngine.UI.CanvasScaler>().scaleFactor = Mathf.Clamp(Screen.width / 1280f, 0.85f, 1.0f);

        heading.text = "Vein Mining";
        percent.text = string.Format("{0}%", Mathf.RoundToInt(Mathf.Clamp01(progress) * 100f));
        fill.sizeDelta = new Vector2(320f * Mathf.Clamp01(progress), 9f);
        // Keeps the highlight strip as wide as the fill.
        fill.GetChild(0).GetComponent<RectTransform>().sizeDelta = new Vector2(fill.sizeDelta.x, 2f);
        // A negative count is shown as "0 miners".
        string work = miners == 1 ? "1 miner" : string.Format("{0} miners", Mathf.Max(0, miners));
        // Shows the speed with at most two decimals, so 1.5 and 3 miners read "1.5× · 3 miners".
        activity.text = string.Format("{0:0.##}× · {1}", oreSpeed, work);
    }
    internal static void Hide() { if (root) root.SetActive(false); }
    internal static void Destroy() { if (root) UnityEngine.Object.Destroy(root); root = null; }
}

/// <summary>
/// Turns a double tap into a latched state that the next press releases.
/// </summary>
internal sealed class MiningInput
{
    internal bool Latched { get; private set; }
    private float lastPress = float.NegativeInfinity;

    /// <summary>
    /// Returns true only when a press releases the latch. Presses at 10.0 and 10.3 latch, a press
    /// at 10.5 unlatches, and presses 0.4 apart start a new tap each; a time earlier than the last
    /// press never pairs.
    /// </summary>
    internal bool Press(float now)
    {
        if (Latched) { Clear(); return true; }
        if (now >= lastPress && now - lastPress <= .35f)
        {
            Latched = true;
            // Forgets the tap that started the latch, so no later press can pair with it.
            lastPress = float.NegativeInfinity;
        }
        else lastPress = now;
        return false;
    }
    /// <summary>
    /// keepTap keeps a pending first tap, so a double tap can still complete after the latch is
    /// cleared.
    /// </summary>
    internal void Clear(bool keepTap = false)
    {
        Latched = false;
        if (!keepTap) lastPress = float.NegativeInfinity;
    }
}
