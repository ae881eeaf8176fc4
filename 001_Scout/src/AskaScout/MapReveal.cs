/*
 * Makes the world map's fog follow the reveal setting, by patching how the game sets up tile
 * materials and map parts. Under WholeMap the prefixes turn HighRes setup into All and the fog
 * goes white. Otherwise opening the map records it in _openMap and starts Redraw. Redraw builds
 * the reveal circles, the map's bounds and the circles reaching each tile, then ContinueRedraw
 * walks the tiles a batch per frame, with Tick resuming it. Each tile keeps one fog texture in
 * _revealFog; older ones wait in _staleFog until a redraw finishes. Closing the map clears
 * _openMap and the circles, which switches the postfixes off.
 */
using System;
using System.Collections.Generic;
using AskaScout.Core;
using HarmonyLib;
using SandSailorStudio.Streaming;
using SandSailorStudio.WorldGen;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Bep = BepInEx;
using SSSGame;
using SSSGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AskaScout;

// The map's fog of war. MapReveal.WholeMap gives every tile the same fully
// white fog, as if it had all been revealed. MapReveal.AroundDiscoveries draws
// each tile's fog from the part of its own mask the game has already revealed,
// plus circles around the discovered areas and caves, so black is still fog and
// white is showing. A redraw walks every tile of the map, so it is spread over
// frames by Tick.
internal static class MapReveal
{
    private const string FogProperty = "_FogOfWarMap";
    /// <summary>
    /// One byte per texel, matching the R8 fog textures, so _mask and _rawMask always hold 64 × 64
    /// = 4096 bytes.
    /// </summary>
    private const int MaskResolution = 64;

    // The reveal circles that reach each tile.
    private static Dictionary<(int, int), List<RevealCircle>> _revealCircles = new();

    // The fog drawn for each tile, reused when the reveal is drawn again.
    private static Dictionary<(int, int), Texture2D> _revealFog = new();

    // The fog a map part was being shown with before a new reveal, kept until
    // the redraw has replaced it on every tile, so destroying them doesn't leave
    // the game a material whose texture no longer exists.
    private static Dictionary<(int, int), Texture2D> _staleFog = new();

    // The map that is open, if any.
    private static MapMenu? _openMap;

    // The size of a world tile.
    private static float _tileSize;

    // The 64 by 64 mask for one tile.
    private static readonly byte[] _mask = new byte[MaskResolution * MaskResolution];

    // _mask, handed to Il2Cpp.
    private static Il2CppStructArray<byte>? _rawMask;

    // A reveal is redrawn piece by piece, rather than in one pass that stalls the game.
    private static bool _redrawing;
    /// <summary>
    /// Index into a row-major walk of the open map's tiles, from 0 up to their count; it keeps its
    /// value between frames.
    /// </summary>
    private static int _redrawNext;

    /// <summary>
    /// These read the config each time, so they follow a setting change at once.
    /// </summary>
    internal static bool ShowsAllLand => ScoutConfig.MapReveal.Value == ScoutConfig.MapRevealMode.WholeMap;
    internal static bool Redrawing => _redrawing;
    internal static bool ShowsAroundDiscoveries => ScoutConfig.MapReveal.Value == ScoutConfig.MapRevealMode.AroundDiscoveries;

    // Under WholeMap a tile is set up fully revealed instead of through its mask.
    private static void UnfogUnderWholeMap(ref MapMaterialSetupMode mode)
    {
        // Only HighRes is rewritten. Other modes, and every mode outside WholeMap, pass through
        // unchanged.
        if (mode == MapMaterialSetupMode.HighRes && ShowsAllLand) mode = MapMaterialSetupMode.All;
    }

    /// <summary>
    /// The setting handlers only act on an open map through Redraw. A closed map picks up the
    /// change when it is next opened.
    /// </summary>
    public static void Init(Harmony harmony)
    {
        harmony.PatchAll(typeof(SetupMapMaterialPatch));
        harmony.PatchAll(typeof(UpdateMapMaterialPatch));
        harmony.PatchAll(typeof(SetUpMapPartPatch));
        harmony.PatchAll(typeof(MapOpenPatch));
        harmony.PatchAll(typeof(MapClosePatch));
        harmony.PatchAll(typeof(CloseMapPartPatch));
        ScoutConfig.MapReveal.SettingChanged += OnMapRevealChanged;
        ScoutConfig.RevealRadius.SettingChanged += OnRevealRadiusChanged;
    }

    private static void OnMapRevealChanged(object? sender, EventArgs e) => Redraw();

    // The radius only means something when it's drawn out, and MapReveal.WholeMap doesn't
    // draw any.
    private static void OnRevealRadiusChanged(object? sender, EventArgs e)
    {
        if (ScoutConfig.MapReveal.Value != ScoutConfig.MapRevealMode.WholeMap) Redraw();
    }

    // Starts drawing the reveal again on the open map, at the size Scout.RevealRadius says.
    // Only while the map is open, so reopening it redraws it.
    private static void Redraw()
    {
        var map = _openMap;
        if (map == null) return;
        // The deadline is taken before the setup below, so that work counts against the first
        // batch's budget.
        var deadline = FrameBudget.Deadline();
        BiomeParts.RemoveAll(map);
        // Done before any tile is drawn, so SetRevealFog can take over the previous textures
        // instead of making new ones.
        RetireRevealFog();
        // BuildCircles' circles, RevealMask.ByTile and DrawRevealMask all work in this tile size,
        // so it is read first.
        _tileSize = map._worldDataManager.TileSize;
        // WholeMap reveals nothing, so there are no circles to draw into the fog or
        // to bound the map by.
        var circles = ShowsAroundDiscoveries ? BuildCircles(map) : null;
        var (min, max) = Bounds(map, circles);
        MapExtent.Set(map, min, max);
        // An empty lookup makes the material postfixes return early and makes AddRevealPart add
        // nothing.
        _revealCircles = circles is null ? new Dictionary<(int, int), List<RevealCircle>>()
                                         : RevealMask.ByTile(circles, _tileSize, min, max);
        SetBackgroundFog(map, ShowsAllLand ? Texture2D.whiteTexture : map._worldExplorationMap);
        _redrawNext = 0;
        _redrawing = true;
        // The first batch runs now. Tick carries on with the rest on later frames.
        ContinueRedraw(map, deadline);
    }

    // The extent the map is shown at: the game's own, widened by the land tiles the
    // reveal reaches, or by all land tiles where there's no reveal to go by.
    private static ((int, int), (int, int)) Bounds(MapMenu map, List<RevealCircle>? circles)
    {
        // WholeMap keeps the game's own extent unchanged.
        if (ScoutConfig.MapReveal.Value == ScoutConfig.MapRevealMode.WholeMap) return (MapExtent.GameMin, MapExtent.GameMax);
        var land = BiomeParts.LandTiles(map);
        var found = new List<(int, int)>();
        RectInt game = default;
        if (circles is null)
        {
            // With no circles, every land tile widens the extent.
            found.AddRange(land);
        }
        else
        {
            var dataMap = map._worldGenerator?.GetDataMap();
            // Without a data map or generated bounds, nothing is found and only the game's extent
            // goes into the union.
            if (dataMap is not null && dataMap.GetGeneratedBounds(ref game))
            {
                // RectInt's max is exclusive, so 1 is taken off to pass inclusive corners. For
                // example, a rect spanning x 0 to 8 gives tiles 0 to 7.
                var drawn = RevealMask.ByTile(circles, _tileSize,
                    (game.xMin, game.yMin), (game.xMax - 1, game.yMax - 1));
                // Only tiles that a circle reaches and that are land count, so a circle reaching
                // out over the sea doesn't widen the map.
                foreach (var tile in drawn.Keys) if (land.Contains(tile)) found.Add(tile);
            }
        }
        return MapBounds.Union(MapExtent.GameMin, MapExtent.GameMax, found);
    }

    // Called every frame while the map is open.
    internal static void Tick()
    {
        if (!_redrawing) return;
        var map = _openMap;
        // If the map has gone without the close patch running, the redraw is dropped rather than
        // left waiting.
        if (map == null)
        {
            _redrawing = false;
            return;
        }
        ContinueRedraw(map, FrameBudget.Deadline());
    }

    // Redraws the map's tiles in order until the frame's budget runs out, then
    // carries on from there next frame.
    private static void ContinueRedraw(MapMenu map, long deadline)
    {
        // Read once per batch, so every tile in a batch is drawn under the same mode.
        var allLand = ShowsAllLand;
        var min = map._worldMinCoord;
        var max = map._worldMaxCoord;
        var width = max.x - min.x + 1;
        // Both ends are inclusive. For min (-2,-1) and max (1,0), width is 4 and total is 8; index
        // 5 gives x = -2 + 1 = -1 and y = -1 + 1 = 0.
        var total = width * (max.y - min.y + 1);
        while (_redrawNext < total)
        {
            var x = min.x + _redrawNext % width;
            var y = min.y + _redrawNext / width;
            // The index moves on before the tile is drawn, so an early return never draws the same
            // tile twice.
            _redrawNext++;
            RedrawTile(map, x, y, allLand);
            // Resumes from this point next frame.
            if (_redrawNext < total && FrameBudget.Passed(deadline)) return;
        }
        // Only reached once every tile is done. Stale textures are not destroyed by a redraw cut
        // short by closing or by a new Redraw.
        _redrawing = false;
        // Only once every tile has let go of its fog, which the loop above just did.
        foreach (var fog in _staleFog.Values) if (fog != null) UnityEngine.Object.Destroy(fog);
        _staleFog.Clear();
    }

    private static void RedrawTile(MapMenu map, int x, int y, bool allLand)
    {
        var id = new WorldTileId(x, y);
        // Tiles with no part in _tileImages are added if the mode allows.
        if (!map._tileImages.TryGetValue(id, out MapMenu.TileImage existing))
        {
            // The game skips tiles it has worked out are bare, so the new bounds
            // and any newly discovered land are added back.
            if (allLand) AddLandPart(map, id, fromRedraw: true);
            else AddRevealPart(map, id, fromRedraw: true);
            return;
        }
        // Parts added by this code are stored as HighRes too, so they are redrawn here. Parts the
        // game set up in other modes are left alone.
        if (existing.setupMode != MapMaterialSetupMode.HighRes) return;
        if (allLand)
        {
            existing.mapImage.material.SetTexture(FogProperty, Texture2D.whiteTexture);
            return;
        }
        // A tile with an exploration mask of its own goes through the game's own
        // apply, so it picks up whatever the player has seen since.
        if (HasExplorationMask(map, id))
        {
            // The UpdateMapMaterial postfix below then draws the reveal over the game's mask.
            map._mapManager.UpdateMapMaterial(x, y, existing.mapImage.material,
                MapMaterialSetupMode.HighRes);
        }
        else if (!ApplyRevealFog(x, y, existing.mapImage.material))
        {
            // Nothing is revealed on it any more, so it has nothing left worth drawing.
            RemovePart(map, id, existing);
        }
    }

    // The fog drawn for the last reveal is kept until the new redraw has replaced it
    // everywhere. A tile still holding older stale fog has that destroyed now.
    private static void RetireRevealFog()
    {
        // Example: if tile (3,4) still holds stale A from a redraw that never finished and now
        // retires B, then A is destroyed, since no tile will take it over again.
        foreach (var fog in _revealFog)
        {
            if (_staleFog.TryGetValue(fog.Key, out Texture2D old) && old != null
                && old != fog.Value) UnityEngine.Object.Destroy(old);
            _staleFog[fog.Key] = fog.Value;
        }
        _revealFog.Clear();
    }

    // A circle around each explored area and cave, at the radius Scout.RevealRadius says.
    private static List<RevealCircle> BuildCircles(MapMenu map)
    {
        var radius = ScoutConfig.RevealRadius.Value;
        var circles = new List<RevealCircle>();
        // The resolved source may be null, in which case only caves give circles.
        var source = MapAccess.Resolve(out _);
        var areas = source?._areaInstances;
        if (areas is not null)
        {
            var iter = areas.GetEnumerator();
            while (iter.MoveNext())
            {
                var area = iter.Current.Value;
                // Only explored areas that have a marker handler give a circle.
                if (area is not null && area.isExplored && area.areaInstanceMarkerHandler is not null)
                    circles.Add(new RevealCircle(area.position.x, area.position.y, radius));
            }
        }
        var caves = map._mapManager._cavesManager?._explorationHandlers;
        if (caves is not null)
        {
            var iter = caves.GetEnumerator();
            while (iter.MoveNext())
            {
                var cave = iter.Current.Value;
                if (cave?.data is not null && cave.data.explored && cave.caveAreaInstance is not null)
                {
                    // The cave's area instance is cast so its position can be read.
                    var pos = ((AreaInstance)cave.caveAreaInstance).position;
                    circles.Add(new RevealCircle(pos.x, pos.y, radius));
                }
            }
        }
        return circles;
    }

    // Adds a part the game skipped for a tile the reveal reaches. A tile without
    // data is drawn as land during a redraw, if the land set says it is land.
    private static void AddRevealPart(MapMenu map, WorldTileId id, bool fromRedraw)
    {
        int x = id.WorldX;
        int y = id.WorldY;
        // Tiles no circle reaches get no part. This also keeps the _revealCircles lookup in
        // DrawRevealMask from failing.
        if (!_revealCircles.ContainsKey((x, y)))
        {
            return;
        }
        var data = map._worldDataManager.OpenData(id, DataAccessMode.ReadOnly);
        if (data is null)
        {
            // With no data, the mask is all fog plus the circles. Outside a redraw such tiles are
            // skipped.
            if (fromRedraw && BiomeParts.IsLand(id) && DrawRevealMask(null, x, y))
            {
                var part = BiomeParts.TryAdd(map, id);
                if (part != null) SetRevealFog(x, y, part.material);
            }
            return;
        }
        // A tile with nothing revealed on it is left out.
        if (!DrawRevealMask(data, x, y)) return;
        var image = map._CreateMapPart(data.area, x, y);
        // Set up fully revealed, then its fog is replaced by the reveal below. The setup postfix
        // leaves All alone, so the fog is drawn only once.
        if (!map._mapManager.SetupMapMaterial(x, y, image.material,
            MapMaterialSetupMode.All))
        {
            // On failure the new material and object are destroyed, so no half-made part is left
            // on the map.
            UnityEngine.Object.Destroy(image.material);
            UnityEngine.Object.Destroy(image.gameObject);
            return;
        }
        SetRevealFog(x, y, image.material);
        // Stored as HighRes so later redraws and updates treat the part as fogged.
        map._tileImages[id] = new MapMenu.TileImage { mapImage = image,
            setupMode = MapMaterialSetupMode.HighRes };
    }

    // Re-draws a tile's fog with the reveal on it. False where there's nothing to
    // draw, so the tile's left as the game set it up.
    private static bool ApplyRevealFog(int x, int y, Material material)
    {
        var map = _openMap;
        // False when the map is closed or no circle reaches the tile. The setup and update
        // postfixes then leave the game's own fog as it is.
        if (map == null || !_revealCircles.ContainsKey((x, y))) return false;
        var data = map._worldDataManager.OpenData(new WorldTileId(x, y),
            DataAccessMode.ReadOnly);
        if (data is null) return false;
        if (!DrawRevealMask(data, x, y)) return false;
        SetRevealFog(x, y, material);
        return true;
    }

    // Fills _mask with the tile's own exploration mask, or with fog where it has
    // none, and draws the reveal's circles over it. False where the tile is
    // already fully revealed or the circles don't touch it.
    private static bool DrawRevealMask(WorldTileData? tileData, int x, int y)
    {
        // DrawRevealMask needs _revealCircles to hold the tile's key. Both of its callers check
        // that first.
        Texture2D? fog = tileData is null ? null : ExplorationDataHandler.Handler
            .GetExplorationMask(tileData, DataAccessMode.ReadOnly);
        if (fog == null)
        {
            // All zero means fog everywhere, so only the circles will show anything.
            Array.Clear(_mask);
        }
        else
        {
            // A tile whose mask is the shared white texture already shows everything, so there is
            // nothing to add.
            if (fog == Texture2D.whiteTexture) return false;
            var raw = fog.GetRawTextureData<byte>();
            // Only the first 4096 bytes of the game's mask are copied, one per texel of a 64 × 64
            // tile.
            for (var i = 0; i < _mask.Length; i++) _mask[i] = raw[i];
        }
        return RevealMask.Draw(_mask, MaskResolution, x, y, _tileSize,
            _revealCircles[(x, y)]);
    }

    private static void SetRevealFog(int x, int y, Material material)
    {
        // The same fog texture for this tile every time it's drawn, so drawing it
        // again doesn't leak textures. A stale one from the last reveal is taken
        // over rather than a new one made.
        if (!_revealFog.TryGetValue((x, y), out Texture2D? fog))
        {
            if (!_staleFog.Remove((x, y), out fog) || fog == null)
            {
                fog = new Texture2D(MaskResolution, MaskResolution,
                    TextureFormat.R8, false, false) { name = "Scout_RevealFog" };
                fog.wrapMode = TextureWrapMode.Clamp;
            }
            _revealFog[(x, y)] = fog;
        }
        // Loaded into the texture directly, rather than pixel by pixel.
        _rawMask ??= new Il2CppStructArray<byte>(_mask.LongLength);
        _mask.AsSpan().CopyTo(_rawMask.AsSpan());
        fog.LoadRawTextureData(_rawMask);
        // Uploads without mipmaps, matching a texture made with none.
        fog.Apply(false);
        material.SetTexture(FogProperty, fog);
    }


    // Adds a part the game skipped for a land tile. A tile without data is
    // drawn as land during a redraw, if the land set says it is land.
    private static void AddLandPart(MapMenu map, WorldTileId id, bool fromRedraw)
    {
        var data = map._worldDataManager.OpenData(id, DataAccessMode.ReadOnly);
        if (data is null)
        {
            // Outside a redraw, a tile with no data gets no part.
            if (fromRedraw && BiomeParts.IsLand(id)) BiomeParts.TryAdd(map, id);
            return;
        }
        // Tiles with no area instance, or whose environment is sea, stay skipped.
        if (data.WorldMapTile.WorldAreaInstance is null ||
            map._terrainDataHandler.GetEnvironment(data) == TerrainAreaEnvironment.Sea) return;
        int x = id.WorldX;
        int y = id.WorldY;
        var image = map._CreateMapPart(data.area, x, y);
        // On failure the new material and object are destroyed, so no half-made part is left on
        // the map.
        if (!map._mapManager.SetupMapMaterial(x, y, image.material, MapMaterialSetupMode.All))
        {
            UnityEngine.Object.Destroy(image.material);
            UnityEngine.Object.Destroy(image.gameObject);
            return;
        }
        // Stored as HighRes so a later WholeMap redraw sets its fog to white.
        var part = new MapMenu.TileImage { mapImage = image, setupMode = MapMaterialSetupMode.HighRes };
        map._tileImages[id] = part;
    }

    private static void RemovePart(MapMenu map, WorldTileId id, MapMenu.TileImage part)
    {
        // The game closes the part first, then its material and object go.
        map.CloseMapPart(id);
        UnityEngine.Object.Destroy(part.mapImage.material);
        UnityEngine.Object.Destroy(part.mapImage.gameObject);
        // With the entry gone, a later redraw finds no part and goes back through AddRevealPart.
        map._tileImages.Remove(id);
    }

    // Whether the tile has an exploration mask of its own.
    private static bool HasExplorationMask(MapMenu map, WorldTileId id)
    {
        var data = map._worldDataManager.OpenData(id, DataAccessMode.ReadOnly);
        return data is not null && ExplorationDataHandler.Handler
            .GetExplorationMask(data, DataAccessMode.ReadOnly) != null;
    }

    private static void SetBackgroundFog(MapMenu map, Texture fog)
    {
        // Nothing happens without a background tile or the game's exploration map, even when the
        // fog being set is white.
        if (map.BackgroundFogTile == null || map._worldExplorationMap == null) return;
        map.BackgroundFogTile.material.SetTexture(FogProperty, fog);
    }

    [HarmonyPatch(typeof(UIGameMapManager), nameof(UIGameMapManager.SetupMapMaterial))]
    private static class SetupMapMaterialPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref MapMaterialSetupMode mode) => UnfogUnderWholeMap(ref mode);

        [HarmonyPostfix]
        private static void Postfix(int worldTileX, int worldTileY,
            UnityEngine.Material material, MapMaterialSetupMode mode, bool __result)
        {
            // No circles means no reveal to draw: the map is closed or the mode isn't
            // AroundDiscoveries.
            if (_revealCircles.Count == 0) return;
            // A failed setup, or one not done in HighRes, keeps the game's result.
            if (!__result || mode != MapMaterialSetupMode.HighRes) return;
            ApplyRevealFog(worldTileX, worldTileY, material);
        }
    }

    // Where a tile's material is given its fog again, the reveal is drawn over it too.
    [HarmonyPatch(typeof(UIGameMapManager), nameof(UIGameMapManager.UpdateMapMaterial))]
    private static class UpdateMapMaterialPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref MapMaterialSetupMode mode) => UnfogUnderWholeMap(ref mode);

        [HarmonyPostfix]
        private static void Postfix(int worldTileX, int worldTileY, UnityEngine.Material material,
            MapMaterialSetupMode mode)
        {
            // No circles means no reveal to draw. Only HighRes updates get the reveal drawn over
            // them.
            if (_revealCircles.Count == 0) return;
            if (mode != MapMaterialSetupMode.HighRes) return;
            ApplyRevealFog(worldTileX, worldTileY, material);
        }
    }

    // When the game decides a tile has nothing worth showing, a part is added
    // for it here instead, as land or as the reveal.
    [HarmonyPatch(typeof(MapMenu), nameof(MapMenu.SetUpMapPart))]
    private static class SetUpMapPartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MapMenu __instance, WorldTileId id, bool __result)
        {
            // A true result means the game made the part itself.
            if (__result) return;
            if (ShowsAllLand) AddLandPart(__instance, id, fromRedraw: false);
            else AddRevealPart(__instance, id, fromRedraw: false);
        }
    }

    // The map's extent is set up again on every open, and the reveal redrawn.
    [HarmonyPatch(typeof(MapMenu), nameof(MapMenu.OnSetup))]
    private static class MapOpenPatch
    {
        [HarmonyPrefix]
        private static void Prefix(MapMenu __instance) => MapExtent.BeforeSetup(__instance);

        [HarmonyPostfix]
        private static void Postfix(MapMenu __instance)
        {
            // Set before Redraw, which does nothing without an open map.
            _openMap = __instance;
            MapExtent.Opened(__instance);
            BiomeParts.Opened();
            // WholeMap isn't redrawn on open; the setup prefix already opened every part unfogged,
            // so only the background needs its fog set.
            if (ShowsAllLand) SetBackgroundFog(__instance, Texture2D.whiteTexture);
            if (ScoutConfig.MapReveal.Value != ScoutConfig.MapRevealMode.WholeMap) Redraw();
            ExportButton.Opened(__instance);
        }
    }

    [HarmonyPatch(typeof(MapMenu), nameof(MapMenu.OnClosed))]
    private static class MapClosePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // Clearing the circles stops the postfixes drawing onto a closed map. _revealFog is
            // kept, so the next Redraw reuses its textures through _staleFog.
            _openMap = null;
            _redrawing = false;
            _revealCircles = new();
            MapExtent.Closed();
            ExportButton.Closed();
            WorldExport.Stop("the map closed");
        }
    }

    // Lets the land parts know a tile's part was closed.
    [HarmonyPatch(typeof(MapMenu), nameof(MapMenu.CloseMapPart))]
    private static class CloseMapPartPatch
    {
        /// <summary>
        /// Runs for every closed part, including those closed by RemovePart.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(WorldTileId id) => BiomeParts.Closed(id);
    }
}
