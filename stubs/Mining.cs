// Stand-in for the Smoothbrain Mining plug-in (GUID org.bepinex.plugins.mining, version 1.1.6), which
// can't be had here: a mining skill on each player that the "Mining IncreaseSkill" RPC raises, kept
// with its factor on the player's ZDO, and a handler on every rock hit that sets the mining flag and
// factor, which add that share of ore to what the rock drops.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Mining
{
    [BepInPlugin("org.bepinex.plugins.mining", "Mining", "1.1.6")]
    public class Mining : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony("org.bepinex.plugins.mining");
            harmony.Patch(AccessTools.Method(typeof(Character), "Awake"), postfix: new HarmonyMethod(typeof(Mining), nameof(AddSkill)));
            foreach (string method in new[] { "MineRock5:DamageArea", "MineRock:RPC_Hit", "Destructible:RPC_Damage" })
                harmony.Patch(AccessTools.Method(method), prefix: new HarmonyMethod(typeof(Mining), nameof(OnHit)));
            harmony.Patch(AccessTools.Method(typeof(DropTable), nameof(DropTable.GetDropList)), postfix: new HarmonyMethod(typeof(Mining), nameof(MoreOre)));
        }

        private void OnDestroy() => harmony.UnpatchAll(harmony.Id);

        private static void AddSkill(Character __instance)
        {
            if (__instance is not Player) return;
            ZDO zdo = __instance.GetComponent<ZNetView>().GetZDO();
            __instance.GetComponent<ZNetView>().Register<int>("Mining IncreaseSkill", (sender, amount) =>
            {
                float level = System.Math.Min(100f, zdo.GetFloat("Mining Skill", 0f) + amount);
                zdo.Set("Mining Skill", level);
                zdo.Set("Mining Skill Factor", level / 100f);
            });
        }

        private static void OnHit(HitData hit) => SetMiningFlag.HandleMining(hit);

        private static void MoreOre(List<GameObject> __result)
        {
            if (SetMiningFlag.IsMining) __result.AddRange(__result.Take((int)(__result.Count * SetMiningFlag.MiningFactor)).ToList());
        }

        public static class SetMiningFlag
        {
            public static bool IsMining;
            public static float MiningFactor;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool HandleMining(HitData hit)
            {
                Player player = hit.GetAttacker() as Player;
                IsMining = player;
                MiningFactor = player ? player.GetComponent<ZNetView>().GetZDO().GetFloat("Mining Skill Factor", 0f) : 0f;
                return true;
            }
        }
    }
}
