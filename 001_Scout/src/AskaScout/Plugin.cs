/*
 * Loads the plugin: binds the configuration, registers the injected scanner type with IL2CPP and a
 * local player tool that carries it, then creates one Harmony instance, identified by the plugin
 * GUID, that the patching modules share.
 */
using AskaScout.Core;
using AskaShared.Game;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace AskaScout;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    public const string PluginGuid    = "ixretro.scout";
    public const string PluginName    = "Scout";
    public const string PluginVersion = "1.1.1";

    internal static BepInEx.Logging.ManualLogSource Log;

    public override void Load()
    {
        Log = base.Log;
        Log.LogInfo($"{PluginName} v{PluginVersion} loading");

        ScoutConfig.Init(Config);

        // Must register before any code that does `new AreaScanner(...)` runs.
        ClassInjector.RegisterTypeInIl2Cpp<AreaScanner>();
        LocalPlayerTool.Register(Log, "AskaScout_Scanner", UnityEngine.Vector3.zero, new System.Type[] { typeof(AreaScanner) });

        Harmony harmony = new(PluginGuid);
        // The same Harmony instance carries the MapReveal, MarkerReveal and fishing-ground
        // patches.
        MapReveal.Init(harmony);

        ExportButton.Init();
        MarkerReveal.Init(harmony);
        FishingGroundRepair.Init(harmony);

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded (Enabled={ScoutConfig.Enabled.Value}).");
    }
}
