using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using SharedMining;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharedMining.Tests;

/// <summary>
/// Each test loads the plug-in through the stand-in loader into a new stand-in world, with the
/// stand-in Smoothbrain Mining at 1.1.6, and uses it with keys and frames as a player would.
/// </summary>
public sealed class VeinMiningTests : IDisposable
{
    /// <summary>
    /// The settings file the plug-in reads. A test may write it before loading, and Dispose deletes
    /// it afterwards.
    /// </summary>
    private static readonly string Settings = Path.Combine(Paths.ConfigPath, "SharedMining.cfg");

    public VeinMiningTests() => Load(typeof(Mining.Mining).Assembly);

    public void Dispose()
    {
        World.Reset();
        File.Delete(Settings);
    }

    /// <summary>
    /// Reset comes first so objects and plug-in infos from an earlier load are gone. Then both
    /// assemblies are loaded, and then the world is built.
    /// </summary>
    private static void Load(Assembly mining)
    {
        World.Reset();
        Chainloader.Load(typeof(Plugin).Assembly, mining);
        World.Build();
    }

    private static ZDO Data(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// An unset key reads as 0, which the refusal tests compare against.
    /// </summary>
    private static float Progress(GameObject go) => Data(go).GetFloat(Deposit.ProgressKey, 0f);
    private static bool Shown(string message) => MessageHud.instance.m_shown.Contains(message);
    /// <summary>
    /// FindObjectsOfType skips inactive objects, so a hidden HUD adds no text and an empty HUD
    /// gives "".
    /// </summary>
    private static string Hud() => string.Join(" | ", UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Text>().Select(t => t.text));

    /// <summary>
    /// The key stays held afterwards. Input.Press only counts a key that isn't already held, so a
    /// second Hold on the same key needs a Release first to read as a fresh press.
    /// </summary>
    private static void Hold(KeyCode key, float seconds)
    {
        Input.Press(key);
        World.Step(seconds);
    }

    /// <summary>
    /// Delivers a call to the server as if another peer had sent it.
    /// </summary>
    private static void Send(long peer, string method, params object[] fields)
    {
        ZPackage pkg = new();
        foreach (object field in fields)
        {
            // Fields are written in order by runtime type. Anything that is not an int, long or
            // ZDOID is cast to HitData and serialized, so any other type throws.
            if (field is int i) pkg.Write(i);
            else if (field is long l) pkg.Write(l);
            else if (field is ZDOID id) pkg.Write(id);
            else ((HitData)field).Serialize(ref pkg);
        }
        ZRoutedRpc.instance.Deliver(peer, method, pkg);
    }

    /// <summary>
    /// Another peer's player beside the copper deposit opens a session; returns its token.
    /// </summary>
    private static long RemoteSession(long peer, GameObject deposit)
    {
        // The remote player stands two units on the -z side of the deposit.
        Player remote = World.AddPlayer(deposit.transform.position + new Vector3(0f, 0f, -2f));
        Send(peer, "SharedMining.Start.v1", 1, Data(deposit).m_uid, remote.GetZDOID());
        // The reply is the last call sent to that peer. A ZDOID comes first and is skipped, and
        // then the session token is read.
        ZPackage reply = ZRoutedRpc.instance.m_sent.Last(s => s.Target == peer).Package;
        reply.ReadZDOID();
        return reply.ReadLong();
    }

    [Fact]
    public void SettingsEditedInTheCfgFileAreUsedAndUnloadingRemovesThePatches()
    {
        World.Reset();
        File.WriteAllText(Settings, "[General]\nHold key = G\nOre work multiplier = 6\n");
        Load(typeof(Mining.Mining).Assembly);
        Hold(KeyCode.G, 0.5f);
        Assert.True(Shown("Vein Mining started."));
        // 180/300 is the pickaxe's 30 damage times the multiplier 6, over the 300 health of the
        // deposit's three areas. The HUD test shows 30% at the default.
        Assert.Equal(180f / 300f, Progress(World.Copper), 3);
        World.Reset();
        // Reset destroys the plug-in's object, after which no patch under its Harmony id is left.
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
    }

    [Fact]
    public void HoldingTheKeyMinesTheCopperDepositOut()
    {
        Hold(KeyCode.LeftAlt, 8f);
        Assert.True(Shown("Vein Mining started."));
        Assert.False(World.Copper);
        // The deposit's three areas each drop a fixed stack of 2 copper ore, which gives the 6 on
        // the ground.
        Assert.Equal(6, World.Ground()["CopperOre"]);
    }

    [Fact]
    public void RefusalsShowTheirMessages()
    {
        // Tier 1 is below the deposit's minimum tool tier of 2.
        World.Player.m_rightItem.m_shared.m_toolTier = 1;
        Hold(KeyCode.LeftAlt, 0.4f);
        Assert.True(Shown("Your pickaxe is too weak for this deposit."));
        Input.Release(KeyCode.LeftAlt);
        World.Player.m_rightItem = null;
        Hold(KeyCode.LeftAlt, 0.4f);
        Assert.True(Shown("Equip a usable pickaxe first."));
        Input.Release(KeyCode.LeftAlt);
        World.Player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_skillType = Skills.SkillType.Pickaxes, m_toolTier = 2 } };
        // The first two refusals still pass, and exclusion by prefab name stops the session before
        // any progress is saved.
        Plugin.Instance.Excluded.Value = "CopperDeposit";
        Hold(KeyCode.LeftAlt, 1.5f);
        Assert.True(Shown("This deposit can't be mined together."));
        Assert.False(Client.Running);
        Assert.Equal(0f, Progress(World.Copper));
    }

    [Fact]
    public void MovingPausesTheSessionAndAMissStopsIt()
    {
        Hold(KeyCode.LeftAlt, 0.5f);
        // LeftAlt is still held from the previous Hold, so W is pressed while mining.
        Hold(KeyCode.W, 0.1f);
        Assert.True(Shown("Mining paused."));
        Assert.False(Client.Running);
        Input.ReleaseAll();
        // The player steps back to z -0.4, about 4.9 units from the deposit's near face at z 4.5,
        // while still facing it.
        World.Face(new Vector3(0f, 0f, -0.4f), new Vector3(0f, 0f, 1f));
        Hold(KeyCode.LeftAlt, 0.5f);
        Assert.True(Shown("Your pickaxe missed the deposit. Adjust your aim, then hold Alt again."));
        Assert.False(Client.Running);
    }

    [Fact]
    public void TheStagedDepositIsMinedOutThroughBothStages()
    {
        // The staged deposit sits at x -10, so the player takes the same place in front of it as
        // before the copper one.
        World.Face(new Vector3(-10f, 0f, 2f), new Vector3(0f, 0f, 1f));
        Hold(KeyCode.LeftAlt, 8f);
        Assert.False(World.Staged);
        // The two areas of the stage each drop a stack of 2 tin ore. The shell drops nothing
        // itself.
        Assert.Equal(4, World.Ground()["TinOre"]);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<MineRock5>(), r => r.name.StartsWith("TinDeposit"));
    }

    [Fact]
    public void OrdinaryHitsOnAnActiveDepositLowerItsSavedProgress()
    {
        // A remote session keeps the deposit active, so the local player's ordinary Mouse0 swings
        // count against its saved progress.
        RemoteSession(2L, World.Copper);
        Hold(KeyCode.Mouse0, 0.5f);
        Assert.Equal(30f / 300f, Progress(World.Copper), 3);
        // The player aims at the middle box, area index 1, whose health falls from 100 by the one
        // 30-damage hit.
        Assert.Equal(70f, Data(World.Copper).GetFloat("health1", 0f));
    }

    [Fact]
    public void OrdinaryHitsThatBreakAStagedRockMoveTheSessionsToItsNextStage()
    {
        RemoteSession(2L, World.Staged);
        World.Face(new Vector3(-10f, 0f, 2f), new Vector3(0f, 0f, 1f));
        Hold(KeyCode.Mouse0, 1.5f);
        Assert.False(World.Staged);
        (long target, string method, ZPackage pkg) = ZRoutedRpc.instance.m_sent.Last();
        Assert.Equal((2L, "SharedMining.Retarget.v1"), (target, method));
        // The first ZDOID is skipped. The second names the new stage object that the session moves
        // to.
        pkg.ReadZDOID();
        GameObject stage = ZNetScene.instance.FindInstance(pkg.ReadZDOID());
        Assert.True(Data(stage).GetBool(Deposit.ActiveKey, false));
        Assert.Equal(50f / 150f, Progress(stage), 3);
    }

    [Fact]
    public void TheHudShowsTheTargetedActiveDepositAndHidesOtherwise()
    {
        Hold(KeyCode.LeftAlt, 0.5f);
        Assert.Equal("Vein Mining | 30% | 3× · 1 miner", Hud());
        Input.Release(KeyCode.LeftAlt);
        // Facing +x, the player's ray passes beside the deposit, and one more frame lets the HUD
        // hide.
        World.Face(new Vector3(0f, 0f, 2f), new Vector3(1f, 0f, 0f));
        World.Step(0.1f);
        Assert.Equal("", Hud());
    }

    [Fact]
    public void ThePrefabAuditListsEveryDepositPrefabAndWhetherItIsSupported()
    {
        string[] lines = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "SharedMining.prefabs.tsv"));
        // The header plus one line per registered deposit prefab, in the order added to the scene:
        // CopperDeposit, StoneRock, TinDeposit_frac, TinDeposit, Tree.
        Assert.Equal(6, lines.Length);
        Assert.StartsWith("CopperDeposit\tMineRock5\tTrue\tCopperOre", lines[1]);
        Assert.StartsWith("Tree\tDestructible\tFalse", lines[5]);
    }

    [Fact]
    public void SharedHitsRaiseTheMiningSkillAndItsFactorAddsOreWhenFinished()
    {
        Data(World.Player.gameObject).Set("Mining Skill", 50f);
        Hold(KeyCode.LeftAlt, 8f);
        Assert.Equal(54f, Data(World.Player.gameObject).GetFloat("Mining Skill", 0f));
        Assert.Equal(9, World.Ground()["CopperOre"]);
    }

    [Fact]
    public void AnotherSmoothbrainMiningVersionDisablesSharedMining()
    {
        Load(typeof(VeinMiningTests).Assembly);
        Hold(KeyCode.LeftAlt, 0.5f);
        Assert.True(Shown("This version of Smoothbrain Mining is not supported."));
        Assert.False(Client.Running);
    }

    [Fact]
    public void TheLedgerSpillsOverReconcilesAndCompletes()
    {
        // Three areas of 10 work each, 30 in all. Applying 15 at area 1 empties it and spills 5
        // into area 2, so both are returned and progress is 15/30.
        WorkLedger ledger = new([10f, 10f, 10f], 30f);
        Assert.Equal([1, 2], ledger.Apply(1, 15f));
        Assert.Equal(0.5f, ledger.Progress);
        // Reconciling keeps the lower value per area: min(10,4)=4, min(0,10)=0 and min(5,0)=0,
        // giving [4,0,0].
        ledger.ReconcileNative([10f, 10f, 10f], [4f, 10f, 0f]);
        Assert.Equal([4f, 0f, 0f], ledger.Remaining);
        Assert.False(ledger.Complete);
        // Area 2 is already empty, so the work wraps to area 0. Only the 4 left there is used, and
        // the rest is dropped.
        Assert.Equal([0], ledger.Apply(2, 100f));
        Assert.True(ledger.Complete);
        Assert.Equal(1f, ledger.Progress);
    }

    [Fact]
    public void ADoubleTapLatchesAndAPressWhileLatchedUnlatches()
    {
        MiningInput input = new();
        Assert.False(input.Press(1f));
        // A press earlier in time than the last one does not latch.
        Assert.False(input.Press(0.9f));
        Assert.False(input.Latched);
        Assert.False(input.Press(1.2f));
        Assert.True(input.Latched);
        // A press while latched returns true and clears the latch. The next two presses are 0.5
        // apart and latch nothing.
        Assert.True(input.Press(1.3f));
        Assert.False(input.Latched);
        Assert.False(input.Press(2f));
        Assert.False(input.Press(2.5f));
        Assert.False(input.Latched);
    }

    [Fact]
    public void CatalogSupportsDepositsByWhatTheyDropAndByName()
    {
        // Prefabs are looked up by the stable hash of their name, as the scene stores them.
        GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name.GetStableHashCode());
        Assert.True(Catalog.Supported(Prefab("CopperDeposit")));
        Assert.True(Catalog.Supported(Prefab("TinDeposit")));
        Assert.False(Catalog.Supported(Prefab("Tree")));
        Plugin.Instance.Excluded.Value = "StoneRock";
        Plugin.Instance.Included.Value = "StoneRock, Tree";
        Assert.False(Catalog.Supported(Prefab("StoneRock")));
        Assert.True(Catalog.Supported(Prefab("Tree")));
        // Once the shell takes normal chop damage, it no longer counts as a rock and the staged
        // deposit is unsupported.
        Prefab("TinDeposit").GetComponent<Destructible>().m_damages.m_chop = HitData.DamageModifier.Normal;
        Assert.False(Catalog.Supported(Prefab("TinDeposit")));
        // With no drops left, the copper deposit is no longer supported by what it drops.
        Prefab("CopperDeposit").GetComponent<MineRock5>().m_dropItems.m_drops.Clear();
        Assert.False(Catalog.Supported(Prefab("CopperDeposit")));
    }

    [Fact]
    public void StaleSavedProgressIsRefused()
    {
        // Saved data written as two ints, which the plug-in refuses to use.
        ZPackage stale = new();
        stale.Write(1);
        stale.Write(5);
        Data(World.Copper).Set(Deposit.DataKey, stale.GetArray());
        Hold(KeyCode.LeftAlt, 0.5f);
        Assert.True(Shown("This deposit's saved progress can't be used."));
        Assert.False(Client.Running);
    }

    [Fact]
    public void HitsOutsideTheSendersLiveSessionOrInOrderChangeNothing()
    {
        long token = RemoteSession(2L, World.Copper);
        // Each swing deals 10 pickaxe damage at the given tool tier.
        HitData Swing(short tier) => new() { m_damage = { m_pickaxe = 10f }, m_toolTier = tier };
        // Peer 3 is not the token's owner, so the hit changes nothing.
        Send(3L, "SharedMining.Hit.v1", token, 1, 1, 1, Swing(2));
        Assert.Equal(0f, Progress(World.Copper));
        Send(2L, "SharedMining.Hit.v1", token, 1, 1, 1, Swing(2));
        // 10 damage at the default multiplier of 3 is 30 of 300, or 0.1.
        Assert.Equal(0.1f, Progress(World.Copper), 3);
        // The same fields sent again are ignored, and so is the next hit with a tier-1 swing.
        Send(2L, "SharedMining.Hit.v1", token, 1, 1, 1, Swing(2));
        Send(2L, "SharedMining.Hit.v1", token, 2, 1, 1, Swing(1));
        Assert.Equal(0.1f, Progress(World.Copper), 3);
        // After 11 seconds of frames the session is no longer live, and a later hit is ignored.
        World.Step(11f);
        Send(2L, "SharedMining.Hit.v1", token, 3, 1, 1, Swing(2));
        Assert.Equal(0.1f, Progress(World.Copper), 3);
    }
}

/// <summary>
/// Smoothbrain Mining at a version other than 1.1.6, with the members that are reached by name.
/// </summary>
[BepInPlugin("org.bepinex.plugins.mining", "Mining", "1.2.0")]
public class OtherMining : BaseUnityPlugin
{
    public static class SetMiningFlag
    {
        public static bool IsMining;
        public static float MiningFactor;
        public static bool HandleMining() => true;
    }
}
