/*
 * Runs every frame to mark nearby map areas and ruin caves as explored for the local player, once
 * the player is close enough. Each frame it first advances the map, export and marker helpers. At
 * the configured interval it runs one scan: it resolves the world map and the local player's
 * discovery state, opens one notification window on the shared gate and repairs fishing grounds.
 * It then discovers each unprocessed area whose XZ distance is within its base radius times its
 * per-kind multiplier, and does the same for caves. `Start` must run before `Update`, because it
 * creates the gate and the discovery object that every scan uses.
 */
using System.Collections.Generic;
using AskaScout.Core;
using BepInEx.Logging;
using SandSailorStudio.WorldGen;
using UnityEngine;

namespace AskaScout;

/// <summary>
/// Polls the game's area dictionary and discovers anything within the player's
/// effective discovery radius that the local player has not explored yet.
/// </summary>
public class AreaScanner : MonoBehaviour
{
    private const float FallbackBaseRadiusMeters = 100f;
    private const float CaveBaseRadiusMeters = 60f;

    /// <summary>
    /// Game time before which no new scan starts; it stays at zero until the first scan, so the
    /// first enabled frame scans at once.
    /// </summary>
    private float _nextScan;
    /// <summary>
    /// Cave ids that are finished, whether explored, revealed or failed; none of them is checked
    /// again.
    /// </summary>
    private readonly HashSet<int> _revealedCaves = [];
    /// <summary>
    /// Area uids that are finished; an area whose discovery is only deferred stays out of this set
    /// so later scans retry it.
    /// </summary>
    private readonly HashSet<int> _processed = [];
    private DiscoveryNotificationGate _gate;
    private GameDiscovery _discovery;
    private bool _unresolvedLogged;
    private bool _markersRefreshed;
    private float _nextMarkerRefreshTry;

    /// <summary>
    /// Keys that pack a uid with a deferral outcome, so each area logs each kind of deferral only
    /// once.
    /// </summary>
    private readonly HashSet<long> _deferredLogged = [];

    private float _attachTime;

    private void Start()
    {
        _attachTime = UnityEngine.Time.time;
        // The gate and the discovery object share the attach time, and the discovery object uses
        // the same gate.
        _gate = new DiscoveryNotificationGate(_attachTime);
        _discovery = new GameDiscovery(_gate);
        FishingGroundRepair.Reset();
        WorldExport.ResetForWorld();
    }

    // The map dictionary lives in the loaded world's data; resolve it lazily and keep it.
    private WorldDataMap _map;

    private void Update()
    {
        MapReveal.Tick();
        WorldExport.Tick();
        if (!_markersRefreshed && UnityEngine.Time.time >= _nextMarkerRefreshTry)
        {
            // Retries about every 2 seconds and stops for good once `RefreshOnWorldReady` returns
            // true.
            _nextMarkerRefreshTry = UnityEngine.Time.time + 2f;
            _markersRefreshed = MarkerReveal.RefreshOnWorldReady();
        }
        MarkerReveal.Tick();
        // The helper ticks above still run while scanning is disabled.
        if (!ScoutConfig.Enabled.Value) return;
        if (UnityEngine.Time.time < _nextScan) return;
        // The interval has a floor of 0.25 s; for example, a configured 0 still scans only four
        // times a second.
        _nextScan = UnityEngine.Time.time + UnityEngine.Mathf.Max(0.25f, ScoutConfig.ScanIntervalSeconds);
        Scan();
    }

    // Ruin caves (CavesManager) have their own dictionaries: a resident cave whose exploration
    // handler says not-yet-explored is revealed once the player is close enough.
    private SSSGame.CavesManager _caves;

    private void Scan()
    {
        try
        {
            var map = ResolveMap();
            if (map == null) return;
            var areas = map._areaInstances;
            if (areas == null) return;

            // Refuse to do anything until we can resolve the LOCAL player's exploration
            // state. Every mutation below (discovery, the fishing-ground repair) is per-player.
            if (!_discovery.TryResolve())
            {
                // Waits an 8-second grace period after attach and warns only once, so a slow world
                // load does not flood the log.
                if (!_unresolvedLogged && UnityEngine.Time.time > _attachTime + 8f)
                {
                    _unresolvedLogged = true;
                    Plugin.Log.LogWarning("Scout is waiting for the game's map explorer for the local player; it discovers nothing until it is found.");
                }
                return;
            }

            var playerPos = transform.position;
            var playerXZ = new UnityEngine.Vector2(playerPos.x, playerPos.z);

            // One notification window per scan, however many areas this pass discovers.
            _gate.BeginScan();

            FishingGroundRepair.Scan();

            foreach (var kvp in areas)
            {
                int uid = kvp.Key;
                // An area that is already processed is skipped before any handler call.
                if (_processed.Contains(uid)) continue;
                var ai = kvp.Value;
                if (ai == null) continue;

                if (ai.isExplored)
                {
                    // Areas that the game itself explored are recorded so they are never measured
                    // again.
                    _processed.Add(uid);
                    continue;
                }

                var handler = ai.areaInstanceMarkerHandler;
                if (handler == null) continue;

                float baseRadius = FallbackBaseRadiusMeters; // fallback when the handler reports none
                // A handler that throws or reports a radius of zero or less falls back to 100 m.
                try { float r = handler.GetDiscoveryRadius(); if (r > 0f) baseRadius = r; } catch { }

                // The marker kind, keyed from the marker info's asset name.
                string markerKey = null;
                try
                {
                    var info = handler.GetMarkerInfo();
                    if (info != null) markerKey = DistanceRule.MarkerKey(info.name);
                }
                catch { }

                // A null key, when the marker info is missing or throws, is still passed on to get
                // a multiplier.
                float mult = ScoutConfig.GetMultiplierForMarker(markerKey);

                // OFF for THIS kind: the game discovers it at its own distance.
                if (DistanceRule.LeavesToGame(mult)) continue;

                // For example, a 100 m base radius with a multiplier of 1.5 gives a 150 m
                // threshold.
                float threshold = baseRadius * mult;

                // No world position means no distance, and an unknown distance is neither
                // "far" nor "near" - so the area is left alone until one resolves.
                if (!TryGetWorldXZ(ai, out var zoneXZ)) continue;

                // Only the horizontal plane counts, so height differences never block a discovery.
                float dist = UnityEngine.Vector2.Distance(playerXZ, zoneXZ);
                if (dist > threshold) continue;
                string areaName = null;
                try { areaName = ai.name; } catch { }

                Discover(ai, handler, DistanceRule.IsFishingGround(markerKey), uid, areaName, dist, threshold);
            }

            // --- Ruin caves ---
            ScanCaves(playerXZ);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Scout scan failed: {e.Message}");
        }
    }

    // Resident cave entrances with a live, not yet explored exploration handler are revealed
    // once the player is within the cave radius of the entrance.
    private void ScanCaves(UnityEngine.Vector2 playerXZ)
    {
        try
        {
            if (_caves == null) _caves = UnityEngine.Object.FindObjectOfType<SSSGame.CavesManager>();
            if (_caves == null) return;

            var handlers = _caves._explorationHandlers;
            var residents = _caves._residentCaves;
            if (handlers == null || residents == null) return;

            float mult = ScoutConfig.GetCaveMultiplier();
            if (DistanceRule.LeavesToGame(mult)) return;
            float threshold = CaveBaseRadiusMeters * mult;

            foreach (var kvp in handlers)
            {
                int id = kvp.Key;
                if (_revealedCaves.Contains(id)) continue;
                var handler = kvp.Value;
                if (handler == null || handler.data == null) continue;
                if (handler.data.explored) { _revealedCaves.Add(id); continue; }

                SSSGame.CaveEntrance entrance = null;
                try { residents.TryGetValue(id, out entrance); }
                catch { }
                if (entrance == null) continue;

                UnityEngine.Vector3 pos;
                try { pos = entrance.transform.position; } catch { continue; }
                float dist = UnityEngine.Vector2.Distance(playerXZ, new UnityEngine.Vector2(pos.x, pos.z));
                if (dist > threshold) continue;

                RevealCave(id, handler, dist, threshold);
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Scout cave scan failed: {e.Message}");
        }
    }

    /// <summary>
    /// Reveals a cave and always marks it as done, so the state is written only once even when the
    /// write throws.
    /// </summary>
    private void RevealCave(int id, SSSGame.CavesManager.CaveExplorationHandler handler, float dist, float threshold)
    {
        try
        {
            _discovery.DiscoverCave(handler.data, _caves.caveMarkerInfo, out var notified);
            _revealedCaves.Add(id); // processed whatever the outcome
            Plugin.Log.LogInfo($"Scout discovered cave {id} at {dist:F1}m (<= {threshold:F1}m), notified={notified}.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Scout reveal cave {id} failed: {e.Message}");
            _revealedCaves.Add(id); // no retries against an error (nor a double state write)
        }
    }

    private void Discover(AreaInstance ai, IAreaInstanceMarkerHandler handler, bool fishingGround,
                          int uid, string name, float dist, float threshold)
    {
        try
        {
            // The full outcome, not a bool: a zone that is not done yet is retried, not
            // permanently excluded.
            var outcome = _discovery.DiscoverArea(ai, handler, fishingGround, out var notified);
            if (outcome != GameDiscovery.Outcome.Done)
            {
                // The uid is shifted left two bits and the outcome fills the low bits; for
                // example, uid 5 with outcome value 1 gives key 21.
                if (_deferredLogged.Add(((long)uid << 2) | (int)outcome))
                    Plugin.Log.LogInfo($"Scout deferred '{name}' at {dist:F1}m ({outcome}); it is retried on later scans.");
                return;
            }

            _processed.Add(uid);
            Plugin.Log.LogInfo($"Scout discovered '{name}' at {dist:F1}m (<= {threshold:F1}m), notified={notified}.");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Scout discover '{name}' failed: {e.Message}");
            _processed.Add(uid); // no retries against an error (nor a double notification)
        }
    }

    /// <summary>
    /// Resolves the game's world-data map once and caches it. Null until it can be found.
    /// </summary>
    private WorldDataMap ResolveMap()
    {
        // Once the map is found it is cached; until then, each scan calls `MapAccess.Resolve`
        // again.
        if (_map != null) return _map;
        _map = MapAccess.Resolve(out _);
        return _map;
    }

    private static bool TryGetWorldXZ(AreaInstance ai, out UnityEngine.Vector2 xz)
    {
        xz = default;
        try
        {
            var tp = ai.position; // Vector2Int
            // The tile position's y component is used as the world Z axis.
            xz = new UnityEngine.Vector2(tp.x, tp.y);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
