/*
 * Watches every fishing ground the population manager holds and, once each one settles, triggers
 * the game's biome discovery for any left undiscovered. Seed reads the manager's existing list on
 * the first Scan that finds the manager, and after that the Register and Unregister patches keep
 * the tracked set current. Each Scan asks StrandedFishingGround.Check about every entry. Pending
 * entries stay, all others leave the set, and the stranded ones are repaired after the pass.
 */
using System;
using System.Collections.Generic;
using AskaScout.Core;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using SandSailorStudio.WorldGen;
using SSSGame;
using UnityEngine;

namespace AskaScout;

/// <summary>Re-runs the game's biome discovery for fishing grounds left stranded.</summary>
internal static class FishingGroundRepair
{
    private static PopulationManager? _population;
    private static bool _seeded;

    /// <summary>
    /// Keyed by the native object pointer, so different managed wrappers of one fishing ground
    /// share a single entry.
    /// </summary>
    private static readonly Dictionary<nint, Tracked> _tracked = new();

    // Keys to drop once the enumeration over _tracked is done.
    private static readonly List<nint> _leaving = new();

    /// <summary>
    /// Holds the entries found stranded in a pass; like _leaving, it is reused every frame and
    /// cleared when done, so a pass allocates no new list.
    /// </summary>
    private static readonly List<Tracked> _stranded = new();

    public static void Init(Harmony harmony)
    {
        harmony.PatchAll(typeof(RegisterPatch));
        harmony.PatchAll(typeof(UnregisterPatch));
    }

    /// <summary>
    /// Drops all tracked state, so the next Scan looks up the population manager again and reseeds.
    /// </summary>
    public static void Reset()
    {
        _tracked.Clear();
        _leaving.Clear();
        _stranded.Clear();
        _population = null;
        _seeded = false;
    }

    /// <summary>Called once per frame; cheap until a fishing ground appears.</summary>
    public static void Scan()
    {
        if (!_seeded && !Seed())
        {
            return;
        }

        foreach (KeyValuePair<nint, Tracked> pair in _tracked)
        {
            Tracked entry = pair.Value;
            FishingGround? ground = entry.Ground;
            // A destroyed Unity object compares equal to null, so a removed ground counts as not
            // alive and Check receives false and zero for its fields.
            bool alive = ground != null;

            // The biome's reference can bind after registration; cache only once it exists.
            if (alive && entry.Area == null)
            {
                entry.Area = ground!._biome?.areaInstance;
            }

            GroundCheck check = StrandedFishingGround.Check(
                alive,
                alive && ground!._discovered,
                alive && ground!._disabled,
                entry.Area != null && entry.Area.isExplored,
                alive ? ground!._currentCount : 0);

            if (check == GroundCheck.Pending)
            {
                continue;
            }

            // Every settled result leaves tracking, so each ground is judged at most once unless
            // it is registered again.
            _leaving.Add(pair.Key);
            if (check == GroundCheck.Stranded)
            {
                _stranded.Add(entry);
            }
        }

        // Removal waits until the foreach ends, because changing a Dictionary during enumeration
        // throws.
        for (int i = 0; i < _leaving.Count; i++)
        {
            _tracked.Remove(_leaving[i]);
        }

        _leaving.Clear();

        // Repairs run after the enumeration is done.
        for (int i = 0; i < _stranded.Count; i++)
        {
            Repair(_stranded[i]);
        }

        _stranded.Clear();
    }

    private static bool Seed()
    {
        if (_population == null)
        {
            _population = UnityEngine.Object.FindObjectOfType<PopulationManager>();
        }

        if (_population == null)
        {
            return false;
        }

        Il2CppSystem.Collections.Generic.List<FishingGround> grounds = _population._fishingGrounds;
        if (grounds == null)
        {
            return false;
        }

        // Track skips pointers it already holds, so grounds the Register patch added earlier are
        // not tracked twice.
        for (int i = 0; i < grounds.Count; i++)
        {
            Track(grounds[i]);
        }

        _seeded = true;
        return true;
    }

    private static bool Track(FishingGround? ground)
    {
        if (ground == null)
        {
            return false;
        }

        IntPtr pointer = ground.Pointer;
        if (_tracked.ContainsKey(pointer))
        {
            return false;
        }

        _tracked.Add(pointer, new Tracked(ground));
        return true;
    }

    private static void Repair(Tracked entry)
    {
        FishingGround ground = entry.Ground;
        AreaInstance? area = entry.Area;
        int fish;
        try
        {
            // The count is read before the call, so the log shows the fish count from before the
            // repair.
            fish = ground._currentCount;
            ground._OnBiomeDiscovered();
            Plugin.Log.LogInfo($"Scout repaired stranded fishing ground '{area!.name}' ({ground.fish?.name}), fish={fish}, discovered={ground._discovered}.");
        }
        catch (Exception e)
        {
            // The entry has already left _tracked, so a failed repair is not retried.
            Plugin.Log.LogWarning($"Scout repair of fishing ground '{area!.name}' failed: {e.Message}");
        }
    }

    /// <summary>A tracked fishing ground and, once known, its area.</summary>
    private sealed class Tracked
    {
        public Tracked(FishingGround ground)
        {
            Ground = ground;
        }

        public FishingGround Ground { get; }

        public AreaInstance? Area { get; set; }
    }

    [HarmonyPatch(typeof(PopulationManager), nameof(PopulationManager.Register), new[] { typeof(FishingGround) })]
    private static class RegisterPatch
    {
        [HarmonyPostfix]
        private static void Postfix(FishingGround fishingGround)
        {
            // A ground registered without a fish is not tracked from here.
            if (fishingGround == null || fishingGround.fish == null)
            {
                return;
            }

            Track(fishingGround);
        }
    }

    [HarmonyPatch(typeof(PopulationManager), nameof(PopulationManager.Unregister), new[] { typeof(FishingGround) })]
    private static class UnregisterPatch
    {
        [HarmonyPostfix]
        private static void Postfix(FishingGround fishingGround)
        {
            if (fishingGround != null)
            {
                _tracked.Remove(fishingGround.Pointer);
            }
        }
    }
}
