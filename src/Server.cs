using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SharedMining;

/// <summary>
/// Runs the shared sessions. Each batch of hits from a client becomes work on the deposit's
/// ledger, and the deposit is broken natively once no work remains.
/// </summary>
internal static class Server
{
    private sealed class Session
    {
        internal long Peer;
        internal ZDOID Player;
        internal ZDOID Deposit;
        internal long Token;
        internal int Sequence;
        internal float KeptAt;
    }
    private readonly static List<Session> Sessions = [];
    internal static bool IsServer => ZNet.instance && ZNet.instance.IsServer();
    internal static long ServerId => ZRoutedRpc.instance?.GetServerPeerID() ?? 0L;
    internal static void Reset() => Sessions.Clear();
    /// <summary>
    /// A session that has sent no keep-alive for more than three of the client's 3 second periods
    /// is ended.
    /// </summary>
    internal static void Update() => Sessions.RemoveAll(s => Time.time - s.KeptAt > 10f);
    private static Session Find(long sender, long token) => Sessions.FirstOrDefault(s => s.Peer == sender && s.Token == token);
    private static void Reply(long peer, ZDOID target, long token, string text)
    {
        ZPackage pkg = new();
        pkg.Write(target);
        pkg.Write(token);
        pkg.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "SharedMining.Reply.v1", pkg);
    }
    internal static void Start(long sender, ZPackage pkg)
    {
        ZDOID target = ZDOID.None;
        try
        {
            int version = pkg.ReadInt();
            target = pkg.ReadZDOID();
            ZDOID playerId = pkg.ReadZDOID();
            Deposit deposit = version == 1 ? Deposit.Find(target) : null;
            if (deposit == null) { Reply(sender, target, 0L, "This deposit can't be mined together."); return; }
            // A saved ledger that no longer fits the deposit throws here and refuses the session.
            WorkLedger ledger = deposit.Load();
            GameObject player = ZNetScene.instance.FindInstance(playerId);
            // The reach is the client's own 6 units, measured to the nearest live part.
            if (!player || deposit.Distance(player.transform.position) > 6f) { Reply(sender, target, 0L, "Move closer to the deposit."); return; }
            deposit.Data.SetOwner(ServerId);
            deposit.Data.Set(Deposit.ActiveKey, true);
            deposit.Save(ledger);
            Session session = new() { Peer = sender, Player = playerId, Deposit = target, Token = System.Random.Shared.NextInt64(1L, long.MaxValue), KeptAt = Time.time };
            Sessions.Add(session);
            Stamp(deposit);
            Reply(sender, target, session.Token, "Vein Mining started.");
        }
        catch (Exception error)
        {
            Plugin.Instance.Log.LogWarning("Could not start shared mining: " + error.Message);
            Reply(sender, target, 0L, "This deposit's saved progress can't be used.");
        }
    }
    internal static void Keep(long sender, ZPackage pkg)
    {
        Session session = Find(sender, pkg.ReadLong());
        if (session != null) session.KeptAt = Time.time;
    }
    internal static void Stop(long sender, ZPackage pkg) => Sessions.Remove(Find(sender, pkg.ReadLong()));
    internal static void Hit(long sender, ZPackage pkg)
    {
        Session session = Find(sender, pkg.ReadLong());
        int sequence = pkg.ReadInt(), count = pkg.ReadInt();
        // Only the sender's own session takes a batch, each batch once and in order, and never more
        // hits than the client's cap of 64.
        if (session == null || sequence <= session.Sequence || count < 0 || count > 64) return;
        session.Sequence = sequence;
        session.KeptAt = Time.time;
        Deposit deposit = Deposit.Find(session.Deposit);
        if (deposit == null) { Completed(session.Deposit); return; }
        WorkLedger ledger = deposit.Load();
        GameObject player = ZNetScene.instance.FindInstance(session.Player);
        float factor = player ? MiningCompatibility.Factor(player.GetComponent<Player>()) : 0f;
        HitData last = null;
        for (int i = 0; i < count; i++)
        {
            int area = pkg.ReadInt();
            HitData hit = new();
            hit.Deserialize(ref pkg);
            // A hit below the deposit's tier, or on a slot the ledger doesn't have, does no work.
            if (area < 0 || area >= ledger.Remaining.Length || hit.m_toolTier < deposit.Tier) continue;
            hit.ApplyResistance(deposit.ResistanceAt(area));
            List<int> slots = ledger.Apply(area, hit.GetTotalDamage() * deposit.WorkMultiplier);
            if (slots.Count == 0) continue;
            foreach (int slot in slots) deposit.Data.Set("SharedMining.factor." + slot, factor);
            MiningCompatibility.Contribute(hit, deposit);
            last = hit;
        }
        deposit.Save(ledger);
        Stamp(deposit);
        if (ledger.Complete && last != null)
        {
            ZDOID id = deposit.Data.m_uid;
            deposit.Finish(last);
            Completed(id);
        }
    }
    /// <summary>
    /// The activity the HUD shows: when the deposit was last worked, by how many, and how fast.
    /// </summary>
    private static void Stamp(Deposit deposit)
    {
        deposit.Data.Set("VeinMining.activityTime", (long)ZNet.instance.GetTimeSeconds());
        deposit.Data.Set("VeinMining.miners", Sessions.Count(s => s.Deposit == deposit.Data.m_uid));
        deposit.Data.Set("VeinMining.speed", deposit.WorkMultiplier);
    }
    /// <summary>
    /// An ordinary hit on an active deposit is applied here as the owner, through the rock's own
    /// damage call, so that ObserveNativeMining reconciles it with the ledger.
    /// </summary>
    internal static void Manual(long sender, ZPackage pkg)
    {
        Deposit deposit = Deposit.Find(pkg.ReadZDOID());
        int area = pkg.ReadInt();
        HitData hit = new();
        hit.Deserialize(ref pkg);
        if (deposit == null || !deposit.Data.GetBool(Deposit.ActiveKey, false) || area < 0 || area >= deposit.Parts.Length) return;
        deposit.Data.SetOwner(ServerId);
        hit.m_hitCollider = deposit.Parts[area];
        if (deposit.Rock is MineRock5 five)
            AccessTools.Method(typeof(MineRock5), "RPC_Damage").Invoke(five, [sender, hit]);
        else if (deposit.Rock is MineRock old)
            AccessTools.Method(typeof(MineRock), "RPC_Hit").Invoke(old, [sender, hit, area]);
        else
            AccessTools.Method(typeof(Destructible), "RPC_Damage").Invoke(deposit.Rock, [sender, hit]);
    }
    internal static void Completed(ZDOID id) => Sessions.RemoveAll(s => s.Deposit == id);
    /// <summary>
    /// Moves every session on a deposit that turned into its next stage, and tells each client.
    /// </summary>
    internal static void Retarget(ZDOID old, ZDOID next)
    {
        foreach (Session session in Sessions.Where(s => s.Deposit == old))
        {
            session.Deposit = next;
            ZPackage pkg = new();
            pkg.Write(old);
            pkg.Write(next);
            pkg.Write(session.Token);
            ZRoutedRpc.instance.InvokeRoutedRPC(session.Peer, "SharedMining.Retarget.v1", pkg);
        }
    }
}
