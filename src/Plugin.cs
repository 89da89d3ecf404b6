/*
 * Entry point for the mod. Awake binds the hold key, the ore work multiplier and the included and
 * excluded prefab lists, applies every Harmony patch in the assembly, and passes the same Harmony
 * instance to MiningCompatibility. Each frame runs Client.Update, then Server.Update, then
 * Client.Draw, and OnDestroy removes this mod's patches and the HUD. Each new routed-call network
 * resets the client, manual and server state and registers seven versioned calls, and each scene
 * awakening runs the prefab audit.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SharedMining;

[BepInPlugin(Guid, "Vein Mining", "1.0.0")]
[BepInDependency("org.bepinex.plugins.mining", BepInDependency.DependencyFlags.SoftDependency)]
internal sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// This is both the plug-in id and the Harmony id, so UnpatchAll in OnDestroy removes only the
    /// patches made under this id.
    /// </summary>
    internal const string Guid = "SharedMining";
    /// <summary>
    /// Set in Awake. It is static so that patches and other classes can reach the settings and the
    /// logger without holding a reference.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Set while the mod's own finishing hits run, so its patches let them through untouched.
    /// </summary>
    internal static bool Completing;
    internal ConfigEntry<KeyboardShortcut> HoldKey;
    internal ConfigEntry<float> OreWorkMultiplier;
    internal ConfigEntry<string> Included, Excluded;
    private Harmony harmony;
    internal ManualLogSource Log => Logger;

    private void Awake()
    {
        Instance = this;
        HoldKey = Config.Bind("General", "Hold key", new KeyboardShortcut(KeyCode.LeftAlt), "Hold while aiming at an ore deposit to mine it together; tap twice to keep mining.");
        OreWorkMultiplier = Config.Bind("General", "Ore work multiplier", 3f, "How much work each shared hit does on a deposit, as a multiple of its damage.");
        Included = Config.Bind("General", "Included prefabs", "", "Comma-separated prefab names that are always supported.");
        Excluded = Config.Bind("General", "Excluded prefabs", "", "Comma-separated prefab names that are never supported.");
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        MiningCompatibility.Initialize(harmony);
    }

    private void Update()
    {
        Client.Update();
        Server.Update();
        Client.Draw();
    }

    private void OnDestroy()
    {
        harmony?.UnpatchAll(Guid);
        MiningHud.Destroy();
    }
}

/// <summary>
/// Each new network gets the calls the client sends to the server and those the server answers
/// with; what an earlier world left behind is cleared.
/// </summary>
[HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
internal static class RegisterCalls
{
    private static void Postfix(ZRoutedRpc __instance)
    {
        Client.Reset();
        ManualMining.Reset();
        Server.Reset();
        // These names must match the strings passed to InvokeRoutedRPC. Server sends
        // SharedMining.Reply.v1 and SharedMining.Retarget.v1 to the client handlers registered
        // below.
        __instance.Register<ZPackage>("SharedMining.Start.v1", Server.Start);
        __instance.Register<ZPackage>("SharedMining.Stop.v1", Server.Stop);
        __instance.Register<ZPackage>("SharedMining.Keep.v1", Server.Keep);
        __instance.Register<ZPackage>("SharedMining.Hit.v1", Server.Hit);
        __instance.Register<ZPackage>("SharedMining.Manual.v1", Server.Manual);
        __instance.Register<ZPackage>("SharedMining.Reply.v1", Client.Reply);
        __instance.Register<ZPackage>("SharedMining.Retarget.v1", Client.Retarget);
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class AuditPrefabs
{
    private static void Postfix() => Catalog.Audit();
}
