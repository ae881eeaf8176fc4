/*
 * Shows hidden map markers while the reveal setting is on, by flipping the game's answer in
 * Harmony postfixes on the marker display-condition checks; GameShowsMarker can still read the
 * unflipped answer. A biome registration the game would not yet make is caught in the
 * RegisterBiomeMarker prefix and stored per handler. The _UpdateExploration postfix replays it
 * once the game's own check passes, and _updating ties the two calls to one handler. A refresh
 * pass, started on world ready or when the setting flips, queues area handlers, cave handlers and
 * handler-less cave areas and works through them under a per-frame budget, with Tick resuming it.
 */
using System.Collections.Generic;
using AskaShared;
using AskaScout.Core;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio.Inventory;
using SandSailorStudio.WorldGen;
using SSSGame;
using static SSSGame.CavesManager;
using UnityEngine;

namespace AskaScout;

// Shows the map markers the game keeps hidden while Scout's MapReveal is on:
// biome markers and cave markers.
//
// A biome marker the game would not show yet has its registration in the
// preferences withheld, and registered once the game shows the marker itself.
// Caves the manager holds no handler for get a marker spawned by Scout.
[HarmonyPatch]
internal static class MarkerReveal
{
    // The item property the cave id is written into as the marker's linked id.
    private const int LinkedIdProperty = 1101;

    // A biome marker registration held back until the game would show it.
    private readonly struct Withheld
    {
        public Withheld(int biomeId, AreaInstanceMarkerHandler handler)
        {
            BiomeId = biomeId;
            Handler = handler;
        }

        public int BiomeId { get; }
        public AreaInstanceMarkerHandler Handler { get; }
    }

    /// <summary>
    /// Keyed by the handler's native pointer, so every managed wrapper of the same native object
    /// finds one entry; holds the biome id to register later.
    /// </summary>
    private static readonly Dictionary<nint, Withheld> _withheld = new();
    /// <summary>
    /// Cave ids whose marker stands only through the reveal; an id leaves once the game would show
    /// the marker itself and it is registered.
    /// </summary>
    private static readonly HashSet<int> _scoutCaves = new();
    /// <summary>
    /// Native pointers of the marker handlers found by the current scan; DropUnseenWithheld prunes
    /// _withheld against it.
    /// </summary>
    private static readonly HashSet<nint> _seen = new();
    /// <summary>
    /// Scratch list, so _withheld is not changed while its keys are enumerated, which would throw.
    /// </summary>
    private static readonly List<nint> _stale = new();

    // Markers Scout spawned for caves the manager has no handler for.
    private static readonly Dictionary<int, MarkerObject> _freeCaveMarkers = new();

    // The reveal pass, paced a slice a frame.
    private static readonly List<IAreaInstanceMarkerHandler> _passHandlers = new();
    /// <summary>
    /// Cave exploration handlers taken from the manager; the pass refreshes them after the area
    /// handlers.
    /// </summary>
    private static readonly List<CaveExplorationHandler> _passCaves = new();
    /// <summary>
    /// Used only inside BeginRefresh to gather cave areas; cleared before the pass runs.
    /// </summary>
    private static readonly List<(int CaveId, AreaInstance Area)> _passCaveAreas = new();
    /// <summary>
    /// With the reveal off, entries carry a null area and serve only for removal.
    /// </summary>
    private static readonly List<(int CaveId, AreaInstance Area)> _passFreeCaves = new();

    /// <summary>
    /// True only inside GameShowsMarker; the display overrides then leave the game's answer alone.
    /// </summary>
    private static bool _readingGame;
    /// <summary>
    /// The reveal state the last refresh applied; OnMapRevealChanged compares the setting against
    /// it.
    /// </summary>
    private static bool _shown;
    /// <summary>
    /// The handler whose _UpdateExploration is running, set by the prefix and cleared by the
    /// postfix, so calls made during it know their source.
    /// </summary>
    private static AreaInstanceMarkerHandler? _updating;
    private static PreferencesManager? _prefs;
    /// <summary>
    /// Found at each refresh; RefreshFreeCave reads its cave marker info.
    /// </summary>
    private static CavesManager? _cavesManager;

    /// <summary>
    /// _passNext is one cursor over the three pass lists taken end to end.
    /// </summary>
    private static bool _passing;
    private static bool _passWorldReady;
    private static int _passNext;

    public static void Init(Harmony harmony)
    {
        harmony.PatchAll(typeof(BaseDisplayConditionPatch));
        harmony.PatchAll(typeof(TerrainDisplayConditionPatch));
        harmony.PatchAll(typeof(IslandMarkerInfoPatch));
        harmony.PatchAll(typeof(UpdateExplorationPatch));
        harmony.PatchAll(typeof(RegisterBiomeMarkerPatch));
        harmony.PatchAll(typeof(CaveMarkerPatch));

        // The subscription makes a toggle start a refresh at once.
        ScoutConfig.MapReveal.SettingChanged += OnMapRevealChanged;
    }

    // Asks the game for its own answer. _readingGame keeps OverrideDisplay
    // out of it.
    private static bool GameShowsMarker(AreaInstanceMarkerHandler handler)
    {
        // The finally resets the flag even if the call throws; otherwise every later override
        // would be skipped.
        _readingGame = true;
        try
        {
            return handler._CheckMarkerDisplayCondition();
        }
        finally
        {
            _readingGame = false;
        }
    }

    // Ends any pass still going and starts one for the world just entered.
    internal static bool RefreshOnWorldReady()
    {
        // Any pass left from the previous world stops, so its handlers are not touched again.
        EndPass();

        // With the reveal off no pass runs; Scout's cave markers and withheld biomes are dropped.
        if (!MapReveal.ShowsAllLand)
        {
            // Clears what an earlier pass left, so the game's own answers stand.
            _withheld.Clear();
            _scoutCaves.Clear();
            DropFreeCaveMarkers();
            _shown = false;
            return true;
        }

        // Returns false when no world data map resolves yet.
        return BeginRefresh("world ready", worldReady: true);
    }

    // Flipping MapReveal has to put every marker on the new terms without
    // waiting for anything else to trip the next refresh.
    private static void OnMapRevealChanged(object? sender, System.EventArgs e)
    {
        // Does nothing when the setting already matches what the last refresh applied.
        if (MapReveal.ShowsAllLand == _shown) return;

        // Not a world-ready pass, so _scoutCaves and the free markers stay for the pass to
        // register or remove.
        BeginRefresh("MapReveal changed", worldReady: false);
    }

    private static bool BeginRefresh(string why, bool worldReady)
    {
        // Taken before the scan, so the scan's time counts against the first slice.
        long deadline = FrameBudget.Deadline();

        WorldDataMap? map = MapAccess.Resolve(out string source);
        // Returns before _shown is set, so a later toggle still compares against the previously
        // applied state.
        if (map == null || map._areaInstances == null)
        {
            // No world data yet.
            return false;
        }

        _shown = MapReveal.ShowsAllLand;

        if (worldReady)
        {
            // The previous world's cave ids and free markers are of no use in the new one.
            _scoutCaves.Clear();
            DropFreeCaveMarkers();
        }

        // Every area with a marker handler is refreshed; cave areas without
        // one are candidates for a marker of Scout's own.
        _passHandlers.Clear();
        _passCaveAreas.Clear();
        _seen.Clear();
        Il2CppSystem.Collections.Generic.Dictionary<int, AreaInstance>.Enumerator areas = map._areaInstances.GetEnumerator();
        while (areas.MoveNext())
        {
            var entry = areas.Current;
            AreaInstance? area = entry.Value;
            if (area == null) continue;

            IAreaInstanceMarkerHandler? mh = area.areaInstanceMarkerHandler;
            // Handlers are recorded by native pointer so withheld entries can be matched to them.
            if (mh != null)
            {
                _passHandlers.Add(mh);
                _seen.Add(mh.Pointer);
                continue;
            }

            // Only areas without a handler whose native class is a cave area become candidates.
            if (IsCaveArea(area)) _passCaveAreas.Add((entry.Key, area));
        }
        // Only a world-ready scan sees the new world's full set of handlers, so only then are
        // withheld entries pruned.
        if (worldReady) DropUnseenWithheld();

        // The caves the manager holds exploration handlers for, by cave id.
        _passCaves.Clear();
        _cavesManager = Object.FindObjectOfType<CavesManager>();
        // With no manager found, handlers is null and no caves are queued.
        Il2CppSystem.Collections.Generic.Dictionary<int, CaveExplorationHandler>? handlers = _cavesManager?._explorationHandlers;
        if (handlers != null)
        {
            Il2CppSystem.Collections.Generic.Dictionary<int, CaveExplorationHandler>.Enumerator caves = handlers.GetEnumerator();
            while (caves.MoveNext())
            {
                CaveExplorationHandler? cave = caves.Current.Value;
                if (cave != null) _passCaves.Add(cave);
            }
        }

        // With the reveal on, every cave area the manager has no handler for
        // gets a free marker; with it off, the free markers already standing
        // are queued for removal.
        _passFreeCaves.Clear();
        // For example, with cave areas 3 and 7 and the manager holding a handler for 3 only, area
        // 7 alone is queued for a free marker.
        if (_shown)
        {
            foreach ((int caveId, AreaInstance area) in _passCaveAreas)
            {
                if (handlers != null && handlers.ContainsKey(caveId)) continue;
                _passFreeCaves.Add((caveId, area));
            }
        }
        else
        {
            // The list is copied here, so RefreshFreeCave can later remove entries from
            // _freeCaveMarkers safely.
            foreach ((int caveId, _) in _freeCaveMarkers)
                _passFreeCaves.Add((caveId, null!));
        }
        _passCaveAreas.Clear();

        _passWorldReady = worldReady;
        _passNext = 0;
        _passing = true;

        // The first slice runs at once.
        ContinueRefresh(deadline);
        return true;
    }

    // Called each frame; resumes a pass still going.
    internal static void Tick()
    {
        if (_passing) ContinueRefresh(FrameBudget.Deadline());
    }

    private static void ContinueRefresh(long deadline)
    {
        // Cumulative bounds: with 5 handlers, 2 caves and 3 free caves, indexes 0-4 are handlers,
        // 5-6 caves, 7-9 free caves, and the pass ends at 10.
        int handlers = _passHandlers.Count;
        int caves = handlers + _passCaves.Count;
        int freeCaves = caves + _passFreeCaves.Count;

        while (_passNext < freeCaves)
        {
            // The cursor moves before the work, so an item that throws is not retried on the next
            // Tick.
            int i = _passNext++;
            if (i < handlers) _passHandlers[i].RefreshExploration();
            else if (i < caves) RefreshCave(_passCaves[i - handlers]);
            else RefreshFreeCave(_passFreeCaves[i - caves]);

            // Stop once this frame's budget is spent.
            if (_passNext < freeCaves && FrameBudget.Passed(deadline)) return;
        }

        EndPass();
    }

    private static void EndPass()
    {
        // _passNext is left as is; BeginRefresh resets it.
        _passing = false;
        _passHandlers.Clear();
        _passCaves.Clear();
        _passFreeCaves.Clear();
    }

    // Lets the game refresh the cave's marker. On a world-ready pass, a cave
    // whose marker stands although the game itself would not show it is
    // noted as Scout's.
    private static void RefreshCave(CaveExplorationHandler cave)
    {
        // The game's refresh runs CaveMarkerPatch, which may spawn or register a marker.
        cave._RefreshMarkerState();
        if (!_passWorldReady || cave._markerObject == null || cave.data == null) return;
        // Passes the explored flag and the number of open nodes; a standing marker the game would
        // not show is taken as Scout's.
        if (!MarkerRevealRule.GameShowsCave(cave.data.explored, cave.data.openNodes?.Count ?? 0))
            _scoutCaves.Add(cave.data.caveId);
    }

    // Spawns a free marker for a cave while the reveal is on, or removes it
    // while the reveal is off.
    private static void RefreshFreeCave((int CaveId, AreaInstance Area) cave)
    {
        // Reads the setting now, as it may have flipped since the pass was queued.
        if (!MapReveal.ShowsAllLand) { RemoveFreeCaveMarker(cave.CaveId); return; }
        // A cave that already has a free marker gets no second one.
        if (_freeCaveMarkers.ContainsKey(cave.CaveId) || _cavesManager == null) return;

        MarkerObject? marker = SpawnCaveMarker(_cavesManager.caveMarkerInfo, cave.Area, cave.CaveId);
        if (marker == null) return;

        _freeCaveMarkers[cave.CaveId] = marker;
    }

    private static void RemoveFreeCaveMarker(int caveId)
    {
        // Remove returns false when the id has no entry; the entry goes even if its marker was
        // already destroyed.
        if (!_freeCaveMarkers.Remove(caveId, out MarkerObject? marker)) return;

        if (marker != null) marker.RemoveMarkerFromWorld();
    }

    // Removes every free marker Scout spawned.
    private static void DropFreeCaveMarkers()
    {
        // The Unity null check skips markers already destroyed.
        foreach (MarkerObject? marker in _freeCaveMarkers.Values)
            if (marker != null) marker.RemoveMarkerFromWorld();

        _freeCaveMarkers.Clear();
    }

    // True for cave areas, judged by the native class.
    internal static bool IsCaveArea(AreaInstance area) => IL2CPP.il2cpp_class_is_assignable_from(
        Il2CppClassPointerStore<CaveAreaInstance>.NativeClassPtr,
        IL2CPP.il2cpp_object_get_class(area.Pointer));

    // Forgets withheld registrations whose handler is no longer in the world.
    private static void DropUnseenWithheld()
    {
        // Collects the stale keys first, then removes them.
        _stale.Clear();
        foreach (nint handler in _withheld.Keys)
            if (!_seen.Contains(handler)) _stale.Add(handler);
        foreach (nint handler in _stale)
            _withheld.Remove(handler);
    }

    // While the game is answering its own question - GameShowsMarker asks with
    // _readingGame set - its answer stands. Otherwise the reveal rule decides.
    private static void OverrideDisplay(AreaInstanceMarkerHandler handler, ref bool result)
    {
        if (_readingGame) return;

        // The rule combines the game's answer with the reveal setting.
        bool show = MarkerRevealRule.ShowsMarker(result, MapReveal.ShowsAllLand);
        // The result changes only when the rule disagrees and the object's native class is a
        // marker handler.
        if (show == result || !IsMarkerHandler(handler)) return;

        result = show;
    }

    // True when the object really is an area marker handler, by the native class.
    private static bool IsMarkerHandler(AreaInstanceMarkerHandler handler) => IL2CPP.il2cpp_class_is_assignable_from(
        Il2CppClassPointerStore<AreaInstanceMarkerHandler>.NativeClassPtr,
        IL2CPP.il2cpp_object_get_class(handler.Pointer));

    // The area's own item info, when it is a marker.
    internal static ItemInfo? OwnIslandMarker(TerrainAreaMarkerHandler handler)
    {
        ItemInfo? itemInfo = handler._areaInstance?.area?.itemInfo;
        // Gives the area's item info only when it casts to MarkerInfo; otherwise null.
        return itemInfo?.TryCast<MarkerInfo>() != null ? itemInfo : null;
    }

    // While its exploration is being updated, a terrain handler may hand out
    // the area's own marker info instead.
    [HarmonyPatch(typeof(TerrainAreaMarkerHandler), nameof(TerrainAreaMarkerHandler.GetMarkerInfo))]
    private static class IslandMarkerInfoPatch
    {
        [HarmonyPostfix]
        private static void Postfix(TerrainAreaMarkerHandler __instance, ref ItemInfo __result)
        {
            AreaInstanceMarkerHandler? updating = _updating;
            // Compared by native pointer, as separate wrappers of one object are not
            // reference-equal.
            bool updatingThis = updating != null && updating.Pointer == __instance.Pointer;
            if (!MarkerRevealRule.UsesOwnIslandMarker(MapReveal.ShowsAllLand, updatingThis)) return;

            ItemInfo? own = OwnIslandMarker(__instance);
            // The rule chooses between the game's marker and the area's own, which may be null.
            __result = MarkerRevealRule.ShownMarker(__result, own);
        }
    }

    // The terrain handler's own display condition gets the same override.
    [HarmonyPatch(typeof(TerrainAreaMarkerHandler), nameof(TerrainAreaMarkerHandler._CheckMarkerDisplayCondition))]
    private static class TerrainDisplayConditionPatch
    {
        /// <summary>
        /// A postfix on the base method does not run for an override, so the terrain handler is
        /// patched separately.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(TerrainAreaMarkerHandler __instance, ref bool __result)
        {
            OverrideDisplay(__instance, ref __result);
        }
    }

    // Every handler's display condition, with the reveal applied.
    [HarmonyPatch(typeof(AreaInstanceMarkerHandler), nameof(AreaInstanceMarkerHandler._CheckMarkerDisplayCondition))]
    private static class BaseDisplayConditionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(AreaInstanceMarkerHandler __instance, ref bool __result)
        {
            OverrideDisplay(__instance, ref __result);
        }
    }

    // Notes which handler is updating, and registers a withheld biome once the
    // game would show its marker itself.
    [HarmonyPatch(typeof(AreaInstanceMarkerHandler), nameof(AreaInstanceMarkerHandler._UpdateExploration))]
    private static class UpdateExplorationPatch
    {
        [HarmonyPrefix]
        private static void Prefix(AreaInstanceMarkerHandler __instance)
        {
            _updating = __instance;
        }

        [HarmonyPostfix]
        private static void Postfix(AreaInstanceMarkerHandler __instance)
        {
            // Cleared before RegisterBiomeMarker is called below, so its prefix sees no updating
            // handler and lets the registration through rather than withholding it again.
            _updating = null;

            // Fast path: nothing is withheld.
            if (_withheld.Count == 0) return;
            if (!_withheld.TryGetValue(__instance.Pointer, out Withheld withheld)) return;

            MarkerObject? markerObject = __instance._markerObject;
            // A handler without a marker object loses its withheld entry unregistered.
            if (markerObject == null) { _withheld.Remove(__instance.Pointer); return; }
            // Not yet shown by the game itself: the entry waits for a later update.
            if (!GameShowsMarker(__instance)) return;

            PreferencesManager? preferences = Preferences();
            // Without preferences the entry stays for a later update.
            if (preferences == null) return;

            _withheld.Remove(__instance.Pointer);
            preferences.RegisterBiomeMarker(withheld.BiomeId, markerObject.objectiveMarker);
        }
    }

    /// <summary>
    /// Skips the original registration only during a handler's update while the reveal is on and
    /// the game itself would not show the marker; the biome id is stored instead, a later call for
    /// the same handler overwriting it.
    /// </summary>
    [HarmonyPatch(typeof(PreferencesManager), nameof(PreferencesManager.RegisterBiomeMarker))]
    private static class RegisterBiomeMarkerPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PreferencesManager __instance, int biomeId)
        {
            // Keeps the preferences instance for the replay.
            _prefs = __instance;

            AreaInstanceMarkerHandler? handler = _updating;
            if (handler == null || !MapReveal.ShowsAllLand || GameShowsMarker(handler)) return true;

            _withheld[handler.Pointer] = new Withheld(biomeId, handler);
            return false;
        }
    }

    // Keeps a cave's marker in line with the reveal after the game refreshed it.
    [HarmonyPatch(typeof(CaveExplorationHandler), nameof(CaveExplorationHandler._RefreshMarkerState))]
    private static class CaveMarkerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(CaveExplorationHandler __instance)
        {
            // Off with nothing of Scout's standing: the game's own state stays.
            bool revealing = MapReveal.ShowsAllLand;
            // Revealing or not, the postfix goes on whenever Scout has a cave marker standing, so
            // those can be removed or registered.
            if (!revealing && _scoutCaves.Count == 0 && _freeCaveMarkers.Count == 0) return;

            CaveData? data = __instance.data;
            if (data == null) return;
            int caveId = data.caveId;

            // The cave has a handler now, so a free marker for it goes.
            if (_freeCaveMarkers.Count != 0) RemoveFreeCaveMarker(caveId);

            int moving = data.openNodes?.Count ?? 0;
            MarkerObject? scout = __instance._markerObject;

            // No marker: spawn one where the reveal shows the cave.
            if (scout == null)
            {
                // No marker stands, so the cave is no longer counted as Scout's.
                _scoutCaves.Remove(caveId);
                if (!MarkerRevealRule.ShowsCave(data.explored, moving, revealing)) return;

                scout = SpawnCaveMarker(__instance.markerInfo, __instance.caveAreaInstance, caveId);
                if (scout == null) return;

                // Stored in the handler's own field, so the game's later refreshes find it.
                __instance._markerObject = scout;
                _scoutCaves.Add(caveId);
                return;
            }

            // A marker of Scout's that the game would now show itself is
            // registered with the preferences.
            if (MarkerRevealRule.GameShowsCave(data.explored, moving) && _scoutCaves.Remove(caveId))
            {
                // The id has already left _scoutCaves at this point.
                PreferencesManager? preferences = Preferences();
                if (preferences == null) return;

                preferences.RegisterCaveMarker(caveId, scout.objectiveMarker);
            }
        }
    }

    // Found again while there is none or the one held was destroyed.
    private static PreferencesManager? Preferences()
    {
        // The Unity null check also catches a held instance that was destroyed.
        if (_prefs == null) _prefs = Object.FindObjectOfType<PreferencesManager>();
        return _prefs;
    }

    // Spawns a cave marker item at the area's position, with the cave id
    // written as its linked id.
    private static MarkerObject? SpawnCaveMarker(MarkerInfo info, AreaInstance area, int caveId)
    {
        if (info == null || area == null) return null;

        // The cave id goes into the item as a float property before spawning.
        Item item = info.CreateItem();
        int key = LinkedIdProperty;
        float linkedId = caveId;
        bool changed = true;
        item.TrySetPropertyValue(ref key, ref linkedId, ref changed);

        ItemObjectSpawnContext context = default;
        int multiplier = 1;
        // The area's two-dimensional position maps to world x and z at height zero.
        Vector3 worldPos = new(area.position.x, 0, area.position.y);
        Quaternion rotation = Quaternion.identity;
        Vector3 scale = Vector3.one;

        GameObject? spawned = info.SpawnObject(ref context, ref multiplier, ref worldPos, ref rotation, ref scale, null, false);
        if (spawned == null) return null;

        var markerObject = spawned.GetComponent<MarkerObject>();
        // A spawned object without a MarkerObject is destroyed, so nothing is left in the world
        // untracked.
        if (markerObject == null)
        {
            Object.Destroy(spawned);
            return null;
        }

        // Set up with the item that carries the linked id.
        markerObject.Setup(ref context, item);
        return markerObject;
    }

}
