/*
 * Classifies game prefabs as minable ore deposits and runs the local side of a shared mining
 * session. Catalog judges an object by its deposit component, its drop tables and its damage
 * settings, works out the pickaxe tier it needs, and can write a report of every candidate prefab.
 * Client keeps the session state: target, server token, pending flag, chosen tool, current attack
 * and a batch of hits. Update sends a Start request, Reply stores the token, and Controls then
 * keeps the attack held. During each swing Begin clears the batch, Capture collects hits on the
 * target and blocks local damage, and End sends them in one Hit message. The Harmony patches at
 * the end route Player.SetControls, Attack.DoMeleeAttack and the three Damage methods into Client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace SharedMining
{
    /// <summary>
    /// Decides which destructible objects count as ore deposits that may be mined together.
    /// </summary>
    internal static class Catalog
    {
        /// <summary>
        /// Names matched case-insensitively against drop names; anything ending in "Ore" already
        /// passes in Supported, so this set mainly adds yields such as stone, scrap, chitin and
        /// obsidian.
        /// </summary>
        private static readonly HashSet<string> Ores = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CopperOre", "TinOre", "IronScrap", "SilverOre", "FlametalOre", "FlametalOreNew", "CopperScrap", "BlackMetalScrap",
            "Obsidian", "Chitin", "Stone", "BlackMarble", "Grausten"
        };

        /// <summary>
        /// Resolves the registered prefab through the ZDO's prefab hash, so a spawned clone reports
        /// its prefab's name. Falls back to Utils.GetPrefabName when there is no valid net view, no
        /// scene, or the hash matches no prefab.
        /// </summary>
        internal static string PrefabName(GameObject go)
        {
            ZNetView znv = go.GetComponent<ZNetView>();
            if (znv && znv.IsValid() && ZNetScene.instance)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(znv.GetZDO().GetPrefab());
                if (prefab)
                {
                    return prefab.name;
                }
            }

            return Utils.GetPrefabName(go);
        }

        /// <summary>
        /// Uses the first drop table found on MineRock5, MineRock or DropOnDestroyed, skipping
        /// entries with no item. It then follows Destructible.m_spawnWhenDestroyed: calls at depth
        /// 0 to 3 recurse, so a chain of at most five objects is read. Duplicates are removed only
        /// when a nested object was followed. The result is a lazy query.
        /// </summary>
        internal static IEnumerable<string> Drops(GameObject go, int depth = 0)
        {
            DropTable drops = go.GetComponent<MineRock5>()?.m_dropItems
                ?? go.GetComponent<MineRock>()?.m_dropItems
                ?? go.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;

            IEnumerable<string> names = drops?.m_drops.Where(d => d.m_item).Select(d => Utils.GetPrefabName(d.m_item))
                ?? Enumerable.Empty<string>();

            GameObject nested = go.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
            if (nested && depth < 4)
            {
                return names.Concat(Drops(nested, depth + 1)).Distinct();
            }

            return names;
        }

        /// <summary>
        /// Checks run in a fixed order. The structural rejections (no deposit component, a Piece,
        /// staged spawning) come first and cannot be overridden. Excluded beats Included, and
        /// Included skips the damage and drop checks. Config names match exactly and
        /// case-sensitively after each comma-separated entry is trimmed.
        /// </summary>
        internal static bool Supported(GameObject go)
        {
            if (!Deposit.ComponentOn(go) || go.GetComponent<Piece>())
            {
                return false;
            }

            Destructible damage = go.GetComponent<Destructible>();
            // Rejects anything that spawns an object when damaged, or that spawns something other
            // than a MineRock5 when destroyed. A rock that breaks into a MineRock5 is still
            // allowed.
            if (damage && (damage.m_spawnWhenDamaged || (damage.m_spawnWhenDestroyed && !damage.m_spawnWhenDestroyed.GetComponent<MineRock5>())))
            {
                return false;
            }

            string name = PrefabName(go);
            if (Plugin.Instance.Excluded.Value.Split(',').Any(x => x.Trim() == name))
            {
                return false;
            }

            if (Plugin.Instance.Included.Value.Split(',').Any(x => x.Trim() == name))
            {
                return true;
            }

            if (damage)
            {
                // A pickaxe-immune object cannot be mined, an object not immune to chopping
                // behaves like wood, and characters are never deposits.
                if (damage.m_damages.m_pickaxe == HitData.DamageModifier.Immune ||
                    damage.m_damages.m_chop != HitData.DamageModifier.Immune ||
                    go.GetComponent<Character>())
                {
                    return false;
                }
            }

            // A deposit is recognized by what it yields, not by its prefab name.
            return Drops(go).Any(d => Ores.Contains(d) || d.EndsWith("Ore", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Takes the tier from the first of MineRock5, MineRock or Destructible, or 0 if none has
        /// one. It then takes the maximum along the spawnWhenDestroyed chain. Example: a rock of
        /// tier 1 that becomes a MineRock5 of tier 3 needs tier 3.
        /// </summary>
        internal static int RequiredTier(GameObject go)
        {
            Destructible damage = go.GetComponent<Destructible>();
            int rock = go.GetComponent<MineRock5>()?.m_minToolTier
                ?? go.GetComponent<MineRock>()?.m_minToolTier
                ?? damage?.m_minToolTier ?? 0;

            return damage?.m_spawnWhenDestroyed ? Math.Max(rock, RequiredTier(damage.m_spawnWhenDestroyed)) : rock;
        }

        /// <summary>
        /// Writes a tab-separated report of every prefab with a deposit component, including
        /// whether <see cref="Supported"/> accepts it.
        /// </summary>
        internal static void Audit()
        {
            // Without a loaded scene there are no prefabs to inspect, so nothing is written.
            if (!ZNetScene.instance)
            {
                return;
            }

            List<string> lines = new List<string>
            {
                "prefab\tadapter\tenabled\tdrops\tstaged\tonDamaged\tonDestroyed\thealth\tpickaxe\tchop"
            };

            // Only non-null prefabs with a deposit component are listed, sorted by name. Each row
            // has the same ten columns as the header.
            foreach (GameObject go in ZNetScene.instance.m_prefabs.Where(g => g && Deposit.ComponentOn(g)).OrderBy(g => g.name))
            {
                Destructible d = go.GetComponent<Destructible>();
                lines.Add(string.Join("\t",
                    go.name,
                    Deposit.ComponentOn(go).GetType().Name,
                    Supported(go),
                    string.Join(",", Drops(go)),
                    d && (d.m_spawnWhenDestroyed || d.m_spawnWhenDamaged),
                    d && d.m_spawnWhenDamaged ? d.m_spawnWhenDamaged.name : "",
                    d && d.m_spawnWhenDestroyed ? d.m_spawnWhenDestroyed.name : "",
                    d ? d.m_health : 0f,
                    d ? d.m_damages.m_pickaxe.ToString() : "",
                    d ? d.m_damages.m_chop.ToString() : ""));
            }

            // Written to the BepInEx config folder, and each run replaces the previous file.
            string path = Path.Combine(Paths.ConfigPath, "SharedMining.prefabs.tsv");
            File.WriteAllLines(path, lines);
            // The count leaves out the header row.
            Plugin.Instance.Log.LogInfo($"Prefab audit written: {path}; {lines.Count - 1} destructible prefabs examined.");
        }
    }

    /// <summary>
    /// Observes only the native local swing. It collects each natural hit on the target and
    /// sends it to the server as part of a shared mining session.
    /// </summary>
    internal static class Client
    {
        /// <summary>
        /// A session is active only after the server has returned a nonzero token, and 0 means
        /// there is none.
        /// </summary>
        internal static bool Running => token != 0;
        /// <summary>
        /// Set when the Start request is sent, so Reply can match the answer to it. Retarget can
        /// replace it during a session.
        /// </summary>
        internal static ZDOID Target = ZDOID.None;
        private static long token;
        /// <summary>
        /// Incremented before each Hit batch is sent and reset when a new token arrives, so the
        /// first batch of a session carries 1.
        /// </summary>
        private static int sequence;
        /// <summary>
        /// Time of the Start request, used for the 8-second reply timeout.
        /// </summary>
        private static float requestAt;
        private static float heartbeatAt;
        /// <summary>
        /// Time the target was first seen missing; 0 means it is present.
        /// </summary>
        private static float missingSince;
        /// <summary>
        /// True between sending Start and receiving Reply.
        /// </summary>
        private static bool pending;
        /// <summary>
        /// The weapon at start; the session stops if the equipped weapon differs from it or is
        /// broken.
        /// </summary>
        private static ItemDrop.ItemData tool;
        /// <summary>
        /// The melee attack being captured; Begin sets it and End clears it.
        /// </summary>
        private static Attack attack;
        /// <summary>
        /// Area index and a copy of each hit from the current swing, capped at 64.
        /// </summary>
        private static readonly List<(int area, HitData hit)> Batch = new List<(int, HitData)>();
        private static readonly MiningInput InputState = new MiningInput();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool IsHolding()
        {
            // Focus is required, so an unfocused window never counts as holding.
            return Application.isFocused && (InputState.Latched || Plugin.Instance.HoldKey.Value.IsPressed());
        }

        /// <summary>
        /// Clears local state only and does not notify the server. heartbeatAt and requestAt are
        /// left as they are, so the first Keep of a later session can go out on its first running
        /// frame.
        /// </summary>
        internal static void Reset(bool keepTap = false)
        {
            InputState.Clear(keepTap);
            Target = ZDOID.None;
            token = 0;
            sequence = 0;
            pending = false;
            tool = null;
            attack = null;
            missingSince = 0f;
            Batch.Clear();
        }

        private static void Message(string text)
        {
            if (MessageHud.instance)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
        }

        /// <summary>
        /// A Stop message goes to the server only when a token exists. A request still pending
        /// sends nothing. An empty message shows no text.
        /// </summary>
        internal static void Stop(string message, bool keepTap = false)
        {
            if (token != 0 && ZRoutedRpc.instance != null)
            {
                ZPackage stop = new ZPackage();
                stop.Write(token);
                ZRoutedRpc.instance.InvokeRoutedRPC("SharedMining.Stop.v1", stop);
            }

            Reset(keepTap);
            if (message.Length > 0)
            {
                Message(message);
            }
        }

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            if (!player || ZRoutedRpc.instance == null)
            {
                Reset();
                return;
            }

            // IsDown is true only on the frame the key goes down. Holding is checked separately
            // through IsHolding.
            bool pressed = Application.isFocused && Plugin.Instance.HoldKey.Value.IsDown();
            if (!Application.isFocused || InputBlocked())
            {
                InputState.Clear();
            }
            else if (pressed && InputState.Press(Time.unscaledTime))
            {
                Stop("Mining paused.");
                return;
            }

            // Releasing the key ends the session, even while a start request is pending.
            if ((Running || pending) && !IsHolding())
            {
                // The tap state is kept only when the window is focused and no UI has input.
                Stop("", Application.isFocused && !InputBlocked());
                return;
            }

            // Measured with Time.time. Processing continues after this stop, but the later checks
            // then see no session.
            if (pending && Time.time - requestAt > 8f)
            {
                Stop("The server did not respond. Check that Vein Mining is installed on it.");
            }

            if (Running && (!ValidPlayer(player) || player.GetCurrentWeapon() != tool || (tool.m_shared.m_useDurability && tool.m_durability <= 0f)))
            {
                Stop("Mining stopped. Shared progress has been saved.");
            }

            // Gives a grace period. Example: if the target goes missing at t=10, the session stops
            // on the first frame after t=12, unless Retarget or a reload brings it back first.
            if (Running && TargetView() == null)
            {
                if (missingSince == 0f)
                {
                    missingSince = Time.time;
                }

                if (Time.time - missingSince > 2f)
                {
                    Stop("");
                }
            }
            else
            {
                missingSince = 0f;
            }

            // A Keep message goes out at most every 3 seconds while the session runs.
            if (Running && Time.time >= heartbeatAt)
            {
                heartbeatAt = Time.time + 3f;
                ZPackage keep = new ZPackage();
                keep.Write(token);
                ZRoutedRpc.instance.InvokeRoutedRPC("SharedMining.Keep.v1", keep);
            }

            // A new session starts only on the key-down frame, while holding, with free input and
            // no session or request already open.
            if (!pressed || !IsHolding() || InputBlocked() || Running || pending)
            {
                return;
            }

            if (!MiningCompatibility.Ready)
            {
                Message("This version of Smoothbrain Mining is not supported.");
                return;
            }

            tool = player.GetCurrentWeapon();
            if (!ValidPlayer(player) || tool == null || tool.m_shared.m_skillType != Skills.SkillType.Pickaxes || (tool.m_shared.m_useDurability && tool.m_durability <= 0f))
            {
                Message("Equip a usable pickaxe first.");
                return;
            }

            Camera camera = Utils.GetMainCamera();
            // Casts 50 m from the camera on the listed layers, ignoring triggers. A miss returns
            // without a message.
            if (!camera || !Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, 50f, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore))
            {
                return;
            }

            ZNetView view = hit.collider.GetComponentInParent<ZNetView>();
            // Any deposit component is accepted here; Catalog.Supported is not consulted on this
            // side.
            if (!view || !view.IsValid() || !Deposit.ComponentOn(view.gameObject))
            {
                Message("Aim at an ore deposit.");
                return;
            }

            // Example: a tier-2 pickaxe against a deposit that needs tier 3 is refused before any
            // request is sent.
            int required = Catalog.RequiredTier(view.gameObject);
            if (tool.m_shared.m_toolTier < required)
            {
                Message("Your pickaxe is too weak for this deposit.");
                return;
            }

            // Distance is measured to the ray's hit point, not to the object's origin.
            if (Vector3.Distance(player.transform.position, hit.point) > 6f)
            {
                Message("Move closer to the deposit.");
                return;
            }

            Target = view.GetZDO().m_uid;
            pending = true;
            requestAt = Time.time;
            ZPackage start = new ZPackage();
            // The request holds a leading 1, the target id and the player's ZDOID, in that order.
            start.Write(1);
            start.Write(Target);
            start.Write(player.GetZDOID());
            ZRoutedRpc.instance.InvokeRoutedRPC("SharedMining.Start.v1", start);
        }

        private static bool ValidPlayer(Player player) => !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !player.InPlaceMode();

        private static bool InputBlocked() => (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible();

        private static ZNetView TargetView()
        {
            // Returns null when the scene is missing, the target is not loaded here, or its view
            // is invalid.
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(Target) : null;
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            return view && view.IsValid() ? view : null;
        }

        internal static void Reply(long sender, ZPackage pkg)
        {
            // Only packages from Server.ServerId are read, and the others are ignored.
            if (sender != Server.ServerId)
            {
                return;
            }

            try
            {
                // Packages larger than 2048 bytes are dropped before any field is read.
                if (pkg.GetArray().Length > 2048)
                {
                    return;
                }

                ZDOID replyTarget = pkg.ReadZDOID();
                long id = pkg.ReadLong();
                string text = pkg.ReadString();
                // Answers for another target, or arriving when nothing is pending or running, are
                // ignored.
                if (replyTarget != Target || (!pending && !Running))
                {
                    return;
                }

                pending = false;
                // An id of 0 means the start was refused, so everything is cleared. The server's
                // text is shown in both cases.
                if (id == 0)
                {
                    Reset();
                }
                else
                {
                    token = id;
                    sequence = 0;
                }

                Message(text);
            }
            catch (Exception error)
            {
                // A malformed package ends up here and does not change state beyond what was
                // already read.
                Plugin.Instance.Log.LogWarning(error.Message);
            }
        }

        internal static void Retarget(long sender, ZPackage pkg)
        {
            if (sender != Server.ServerId)
            {
                return;
            }

            try
            {
                ZDOID oldTarget = pkg.ReadZDOID();
                ZDOID newTarget = pkg.ReadZDOID();
                long id = pkg.ReadLong();
                // Applied only when the old target and the token both match the current session.
                // missingSince is cleared so the grace period restarts for the new object.
                if (Running && Target == oldTarget && token == id)
                {
                    Target = newTarget;
                    missingSince = 0f;
                }
            }
            catch (Exception error)
            {
                Plugin.Instance.Log.LogDebug(error.Message);
            }
        }

        /// <summary>
        /// Runs from the SetControls prefix. cancel combines secondary attack, block, jump and
        /// dodge. Movement above a magnitude of 0.1 (squared 0.01) stops the session.
        /// </summary>
        internal static void Controls(Player player, Vector3 movedir, ref bool primary, ref bool hold, bool cancel)
        {
            // Only the local player's controls are driven.
            if (player != Player.m_localPlayer || !Running)
            {
                return;
            }

            if (cancel || movedir.sqrMagnitude > 0.01f || InputBlocked())
            {
                Stop("Mining paused.");
                return;
            }

            if (!IsHolding())
            {
                // Releasing the key keeps the tap state only while the window is focused.
                Stop("Mining paused.", Application.isFocused);
                return;
            }

            // The controls are left untouched while the target is not loaded, and Update's grace
            // period decides whether the session ends.
            if (!TargetView())
            {
                return;
            }

            if (player.GetCurrentWeapon() != tool || tool == null || (tool.m_shared.m_useDurability && tool.m_durability <= 0f))
            {
                Stop("");
                return;
            }

            // Drive the client's own swing state machine. Attack then performs the original
            // native animation and collision detection.
            primary = true;
            hold = true;
        }

        internal static void Begin(Attack current, Humanoid character)
        {
            // Only the local player's attacks are captured, and the batch starts empty for each
            // swing.
            if (Running && character == Player.m_localPlayer)
            {
                attack = current;
                Batch.Clear();
            }
        }

        /// <summary>
        /// The return value is the Damage prefix result: false skips the native damage. Without a
        /// valid net view the native damage runs normally.
        /// </summary>
        internal static bool Capture(Component rock, HitData hit)
        {
            ZNetView view = rock.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                return true;
            }

            if (attack != null && Running && view.GetZDO().m_uid == Target && hit.GetAttacker() == Player.m_localPlayer)
            {
                // Finds the area index by reflection: MineRock5.GetAreaIndex, or the collider's
                // index in MineRock.m_hitAreas. Any other component uses 0.
                int area = rock is MineRock5 mined
                    ? (int)HarmonyLib.AccessTools.Method(typeof(MineRock5), "GetAreaIndex").Invoke(mined, new object[] { hit.m_hitCollider })
                    : (rock is MineRock legacy ? Array.IndexOf((Collider[])HarmonyLib.AccessTools.Field(typeof(MineRock), "m_hitAreas").GetValue(legacy), hit.m_hitCollider) : 0);

                // A hit with an unknown area, or beyond the cap of 64, is dropped. It is still
                // blocked from local damage because the method returns false.
                if (area >= 0 && Batch.Count < 64)
                {
                    Batch.Add((area, hit.Clone()));
                }
                return false;
            }

            // A manual hit on a deposit that is being mined together is sent to the server
            // instead of being applied locally.
            if (view.GetZDO().GetBool(Deposit.ActiveKey, false) && hit.GetAttacker() == Player.m_localPlayer && hit.m_damage.m_pickaxe > 0f)
            {
                int area = rock is MineRock5 mined
                    ? (int)HarmonyLib.AccessTools.Method(typeof(MineRock5), "GetAreaIndex").Invoke(mined, new object[] { hit.m_hitCollider })
                    : (rock is MineRock legacy ? Array.IndexOf((Collider[])HarmonyLib.AccessTools.Field(typeof(MineRock), "m_hitAreas").GetValue(legacy), hit.m_hitCollider) : 0);

                // When the area cannot be found, the hit is applied locally as usual.
                if (area < 0)
                {
                    return true;
                }

                // The Manual message holds the deposit id, the area and the hit, and has no
                // session token.
                ZPackage manual = new ZPackage();
                manual.Write(view.GetZDO().m_uid);
                manual.Write(area);
                hit.Serialize(ref manual);
                ZRoutedRpc.instance.InvokeRoutedRPC("SharedMining.Manual.v1", manual);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called from the DoMeleeAttack finalizer, so it also runs when the swing throws. Attacks
        /// other than the one Begin recorded are ignored.
        /// </summary>
        internal static void End(Attack current, Exception error)
        {
            if (attack != current)
            {
                return;
            }

            attack = null;
            if (error != null)
            {
                Batch.Clear();
                Stop("Mining stopped because of an error.");
                return;
            }

            // A swing that hit nothing on the target ends the session.
            if (Batch.Count == 0)
            {
                Stop("Your pickaxe missed the deposit. Adjust your aim, then hold Alt again.");
                return;
            }

            // The batch is discarded if the session ended during the swing. Otherwise the Hit
            // message holds the token, the sequence, the count, and then each area with its hit.
            if (Running)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(token);
                pkg.Write(++sequence);
                pkg.Write(Batch.Count);
                foreach ((int area, HitData hit) in Batch)
                {
                    pkg.Write(area);
                    hit.Serialize(ref pkg);
                }

                ZRoutedRpc.instance.InvokeRoutedRPC("SharedMining.Hit.v1", pkg);
            }

            Batch.Clear();
        }

        /// <summary>
        /// Shows the shared progress, miner count and speed of the targeted or hovered deposit.
        /// </summary>
        internal static void Draw()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                MiningHud.Hide();
                return;
            }

            // Falls back to the hovered object when no session target is loaded.
            ZNetView view = TargetView();
            if (!view)
            {
                GameObject hover = player.GetHoverObject();
                view = hover ? hover.GetComponentInParent<ZNetView>() : null;
            }

            // The HUD is shown only for deposits whose ZDO has the active flag set.
            if (!view || !view.IsValid() || !view.GetZDO().GetBool(Deposit.ActiveKey, false))
            {
                MiningHud.Hide();
                return;
            }

            float progress = Mathf.Clamp01(view.GetZDO().GetFloat(Deposit.ProgressKey, 0f));
            ZDO activity = view.GetZDO();
            // The miner count counts only when the activity time is less than 6 seconds behind
            // network time, otherwise 0 is shown.
            int miners = ZNet.instance && ZNet.instance.GetTimeSeconds() - activity.GetLong("VeinMining.activityTime", 0L) < 6
                ? activity.GetInt("VeinMining.miners", 0)
                : 0;
            float speed = activity.GetFloat("VeinMining.speed", 0f);
            // A server reads its own config multiplier, while a client with no stored speed shows
            // 3.
            if (Server.IsServer)
            {
                speed = Plugin.Instance.OreWorkMultiplier.Value;
            }
            else if (speed <= 0f)
            {
                speed = 3f;
            }

            MiningHud.Draw(progress, miners, speed, InputState.Latched && Running);
        }
    }

    /// <summary>
    /// Passes the attack flags of each SetControls call through Client.Controls before the native
    /// method uses them.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Player), "SetControls")]
    internal static class AutoSwing
    {
        private static void Prefix(Player __instance, Vector3 movedir, ref bool attack, ref bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool dodge)
        {
            Client.Controls(__instance, movedir, ref attack, ref attackHold, secondaryAttack || secondaryAttackHold || block || blockHold || jump || dodge);
        }
    }

    /// <summary>
    /// Brackets each melee attack. The finalizer runs even when the attack throws, and because it
    /// returns nothing the exception is not swallowed.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class SwingBatch
    {
        private static void Prefix(Attack __instance, Humanoid ___m_character)
        {
            Client.Begin(__instance, ___m_character);
        }

        private static void Finalizer(Attack __instance, Exception __exception)
        {
            Client.End(__instance, __exception);
        }
    }

    /// <summary>
    /// Patches the Damage method of MineRock5, MineRock and Destructible, with this prefix running
    /// first. While Plugin.Completing is true, Capture is skipped and the native damage always
    /// runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class CaptureHit
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.Method(typeof(MineRock5), "Damage");
            yield return HarmonyLib.AccessTools.Method(typeof(MineRock), "Damage");
            yield return HarmonyLib.AccessTools.Method(typeof(Destructible), "Damage");
        }

        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
        private static bool Prefix(Component __instance, HitData hit)
        {
            return Plugin.Completing || Client.Capture(__instance, hit);
        }
    }
}
