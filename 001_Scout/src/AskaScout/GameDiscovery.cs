/*
 * Marks areas and caves as explored the way the game does, sends the matching network updates, and
 * raises the game's discovery notification through a gate. TryResolve must succeed first. It
 * caches the network world-data manager, the local player and that player's explorer, which the
 * discovery methods then use without checking. DiscoverArea splits biome areas from terrain areas
 * and holds fishing grounds to the game's own exploration predicate. Both paths go through
 * MarkExplored, caves go through DiscoverCave, and every notification passes through Notify, which
 * asks the shared gate first.
 */
using AskaScout.Core;
using SandSailorStudio.WorldGen;
using SSSGame;
using SSSGame.Network;
using SSSGame.UI;
using UnityEngine;

namespace AskaScout;

/// <summary>
/// The game-side calls for discovering areas and caves: exploration state, the marker handler's
/// exploration refresh, the network updates and the discovery notification.
/// </summary>
internal sealed class GameDiscovery
{
    private readonly DiscoveryNotificationGate _gate;

    private NetworkWorldDataManager? _net;
    private UIGameMapManager.Explorer? _explorer;
    private PlayerCharacter? _player;

    public GameDiscovery(DiscoveryNotificationGate gate)
    {
        _gate = gate;
    }

    /// <summary>Finds the local player's map explorer and the network manager, once.</summary>
    public bool TryResolve()
    {
        // Only a found explorer is cached; until then every call repeats the scene searches.
        if (_explorer != null)
        {
            return true;
        }

        PlayerCharacter? player = AskaShared.Game.LocalPlayerTool.LocalCharacter?.TryCast<PlayerCharacter>();
        if (player == null)
        {
            return false;
        }

        UIGameMapManager map = UnityEngine.Object.FindObjectOfType<UIGameMapManager>();
        if (map == null)
        {
            return false;
        }

        NetworkWorldDataManager? net = map._netWorldDataManager;
        if (net == null)
        {
            return false;
        }

        Il2CppSystem.Collections.Generic.List<UIGameMapManager.Explorer>? explorers = map._explorers;
        if (explorers == null)
        {
            return false;
        }

        Transform playerTransform = player.transform;
        // The local player's explorer is the one attached to the player's own transform.
        for (int i = 0; i < explorers.Count; i++)
        {
            UIGameMapManager.Explorer explorer = explorers[i];
            if (explorer != null && explorer.transform == playerTransform)
            {
                _player = player;
                _net = net;
                _explorer = explorer;
                Plugin.Log.LogInfo("Scout found the game's map explorer for the local player.");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns Discovered whenever the area was marked, even with no notification; BiomeNotLoaded
    /// and CheckFailed leave the area untouched. notified reports whether the gate let a
    /// notification out.
    /// </summary>
    public Outcome DiscoverArea(AreaInstance area, IAreaInstanceMarkerHandler handler, bool fishingGround, out bool notified)
    {
        notified = false;
        if (handler.TryCast<BiomeAreaMarkerHandler>() == null)
        {
            // Any handler that is not a biome handler takes the terrain path, which always marks
            // the area.
            DiscoverTerrainArea(area, handler, out notified);
            return Outcome.Discovered;
        }

        // For a fishing ground, only the game's own exploration predicate decides.
        if (fishingGround)
        {
            Biome? biome = area.AreaBehaviour?.TryCast<Biome>();
            if (biome == null || biome.markerInfo == null)
            {
                return Outcome.BiomeNotLoaded;
            }

            if (!Biome.ExplorationPredicate(biome, _explorer))
            {
                return Outcome.CheckFailed;
            }
        }

        MarkExplored(area, handler);

        MarkerObject? marker = handler.GetMarkerObject()?.TryCast<MarkerObject>();
        if (marker == null || !handler.ShowDiscoverNotification())
        {
            return Outcome.Discovered;
        }

        // Hostile status is refreshed before isInactive is read, so the notification's hostile
        // flag comes from the refreshed state.
        marker.RefreshSpawnersHostileStatus(true);
        MarkerInfo? markerInfo = marker.ItemInstance.info.TryCast<MarkerInfo>();
        bool hostile = !marker.BiomeAreaInstance.isInactive;
        notified = Notify(markerInfo, false, hostile);

        return Outcome.Discovered;
    }

    private void DiscoverTerrainArea(AreaInstance area, IAreaInstanceMarkerHandler handler, out bool notified)
    {
        notified = false;

        MarkExplored(area, handler);

        // Base IAreaInstanceMarkerHandler.GetMarkerInfo().
        MarkerInfo? markerInfo = handler.GetMarkerInfo()?.TryCast<MarkerInfo>();
        if (markerInfo == null || !handler.ShowDiscoverNotification())
        {
            return;
        }

        notified = Notify(markerInfo, false, false);
    }

    /// <summary>Marks the area explored, refreshes its marker, raises its discovery event and sends the update.</summary>
    private void MarkExplored(AreaInstance area, IAreaInstanceMarkerHandler handler)
    {
        // Requires a prior successful TryResolve, because _net is used without a null check.
        area.isExplored = true;
        handler.RefreshExploration();

        area.OnDiscovered?.Invoke();

        _net!.UpdateBiomeAreaInstance(area, true);
    }

    /// <summary>Marks a cave explored and notifies on its first discovery.</summary>
    public void DiscoverCave(CaveData data, MarkerInfo? caveMarkerInfo, out bool notified)
    {
        notified = false;

        // The explored state and its network update go out whether or not a notification follows.
        data.SetExploredState(true);
        _net!.ExploreCave(data.caveId, true);

        // Only a cave with no opened nodes yet gets a notification.
        if (data.HasOpenedNodes() || caveMarkerInfo == null)
        {
            return;
        }

        notified = Notify(caveMarkerInfo, true, false);
    }

    /// <summary>Sends the game's discovery notification when the gate lets it through.</summary>
    public bool Notify(MarkerInfo? markerInfo, bool caveVersion, bool hostile)
    {
        // Passes both the current setting and the game time, so the gate decides from both.
        if (!_gate.TryTake(ScoutConfig.ShowDiscoveryNotifications.Value, Time.time))
        {
            return false;
        }

        _net!.SendBiomeDiscoveredNotification(markerInfo, _player, caveVersion, hostile);
        return true;
    }

    public enum Outcome
    {
        Discovered,
        BiomeNotLoaded,
        CheckFailed,
    }
}
