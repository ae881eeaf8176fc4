/*
 * Enlarges the map screen's world rectangle and everything laid out against it, and puts the
 * game's zoom limit back afterwards. The calls run in order. BeforeSetup snapshots Content's pivot
 * before the game lays out the map, and Opened records the game's rectangle and the zoom behaviour
 * with its limits. Set may then run any number of times while the map is open, and Closed restores
 * the zoom. Set rewrites the corners and Content's size, rebuilds the fog-of-war texture for the
 * new tile count, moves every tile image, icon and marker, and widens the zoom floor unless the
 * game's rectangle is back.
 */
using System;
using AskaScout.Core;
using SSSGame;
using SSSGame.UI;
using SandSailorStudio.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AskaScout;

/// <summary>Grows the map screen beyond the game's _worldMinCoord/_worldMaxCoord rectangle, extending the fog-of-war texture with it.</summary>
internal static class MapExtent
{
    /// <summary>
    /// The game's own rectangle from the latest open; Set compares against it to tell when the map
    /// has been put back.
    /// </summary>
    private static Vector2Int _gameMin;
    private static Vector2Int _gameMax;

    // The pivot Content had before the game's setup, the map's ElementZoomBehaviour (found by its target rect) and the zoom limits the game gave it.
    private static Vector2 _setupPivot;
    private static ElementZoomBehaviour? _zoom;
    private static Vector2 _gameZoom;

    internal static (int, int) GameMin => (_gameMin.x, _gameMin.y);
    internal static (int, int) GameMax => (_gameMax.x, _gameMax.y);

    internal static void BeforeSetup(MapMenu map)
    {
        if (map.Content != null)
        {
            // Snapshot before the game's setup, so Set can return Content to it.
            _setupPivot = map.Content.pivot;
        }
    }

    internal static void Opened(MapMenu map)
    {
        _gameMin = map._worldMinCoord;
        _gameMax = map._worldMaxCoord;

        _zoom = FindZoom(map);
        if (_zoom != null)
        {
            _gameZoom = _zoom.MinMaxScroll;
        }
    }

    /// <summary>The zoom must clear before a later open snapshots it as the game's value.</summary>
    internal static void Closed()
    {
        if (_zoom != null)
        {
            _zoom.MinMaxScroll = _gameZoom;
        }

        _zoom = null;
    }

    /// <summary>Moves the map's world rectangle to the given tiles and re-lays everything placed against it.</summary>
    internal static void Set(MapMenu map, (int, int) min, (int, int) max)
    {
        Vector2Int curMin = map._worldMinCoord;
        Vector2Int curMax = map._worldMaxCoord;
        // Unchanged bounds skip everything, including the texture rebuild.
        if (curMin.x == min.Item1 && curMin.y == min.Item2 && curMax.x == max.Item1 && curMax.y == max.Item2)
        {
            return;
        }

        if (map.Content == null)
        {
            return;
        }

        float tileSize = map.TileSize;
        // Bounds are inclusive tiles, so min (-2,-1) and max (5,4) give 8 columns and 6 rows.
        int cols = max.Item1 - min.Item1 + 1;
        int rows = max.Item2 - min.Item2 + 1;

        map._worldMinCoord = new Vector2Int(min.Item1, min.Item2);
        map._worldMaxCoord = new Vector2Int(max.Item1, max.Item2);
        map._worldMinCorner = new Vector2(min.Item1 * tileSize, min.Item2 * tileSize);
        // The max corner adds one because the far edge of the max tile closes the rectangle: with
        // a tile size of 100, max (5,4) gives (600, 500).
        map._worldMaxCorner = new Vector2((max.Item1 + 1) * tileSize, (max.Item2 + 1) * tileSize);
        map.Content.sizeDelta = new Vector2(cols * tileSize, rows * tileSize);

        // Carry the explored tiles over into a texture of the new size.
        ResizeExplorationMap(map, (curMin.x, curMin.y), (curMax.x, curMax.y), min, max);
        if (map.BackgroundFogTile != null && map._worldExplorationMap != null)
        {
            Material fog = map.BackgroundFogTile.material;
            fog.SetTexture("_FogOfWarMap", map._worldExplorationMap);
            // These values scale with the tile counts: 8 by 6 tiles gives _WaterTile (96, 72) and
            // _BtTile 12.
            fog.SetVector("_WaterTile", new Vector4(12 * cols, 12 * rows, 0f, 0f));
            fog.SetFloat("_BtTile", 2 * Math.Min(cols, rows));
            map.BackgroundFogTile.rectTransform.sizeDelta = map.Content.sizeDelta;
        }

        Il2CppSystem.Collections.Generic.Dictionary<SandSailorStudio.Streaming.WorldTileId, MapMenu.TileImage>.Enumerator tiles = map._tileImages.GetEnumerator();
        while (tiles.MoveNext())
        {
            Il2CppSystem.Collections.Generic.KeyValuePair<SandSailorStudio.Streaming.WorldTileId, MapMenu.TileImage> pair = tiles.Current;
            UnityEngine.UI.Image? mapImage = pair.Value?.mapImage;
            if (mapImage == null)
            {
                continue;
            }

            // Each tile image goes to its tile's centre in world X and Z, and GetMappedPosition
            // maps that point against the corners just written.
            Vector3 worldPos = new Vector3((pair.Key.WorldX + 0.5f) * tileSize, 0f, (pair.Key.WorldY + 0.5f) * tileSize);
            mapImage.rectTransform.anchoredPosition = map.GetMappedPosition(worldPos);
        }

        map._UpdatePlayerIcon();

        if (map._playerIcon != null)
        {
            // Return Content to the pivot it had before the game's setup, then center on the player.
            map.Content.pivot = _setupPivot;
            map.LookAt(map._playerIcon);
        }

        // Re-place the objective markers and the walls' perimeter.
        map._objectiveContainer?.UpdateMarkers(true);
        if (map._wallsPerimeterWidget != null)
        {
            map._wallsPerimeterWidget.RefreshMappedPosition();
        }

        if (_zoom != null)
        {
            // Let the zoom go out far enough for the larger map; back at the game's rectangle, its own limit returns.
            Vector2 window = _zoom.parentRect == null ? Vector2.zero : _zoom.parentRect.rect.size;
            bool restored = min.Item1 == GameMin.Item1 && min.Item2 == GameMin.Item2 && max.Item1 == GameMax.Item1 && max.Item2 == GameMax.Item2;
            // A missing parent rect or a window of zero width keeps the game's floor, the same as
            // a restored rectangle.
            float floor = restored || window.x <= 0f
                ? _gameZoom.x
                : MapBounds.ZoomFloor(_gameZoom.x, (window.x, window.y), (cols * tileSize, rows * tileSize));
            _zoom.MinMaxScroll = new Vector2(floor, _gameZoom.y);
        }
    }

    private static void ResizeExplorationMap(MapMenu map, (int, int) oldMin, (int, int) oldMax, (int, int) min, (int, int) max)
    {
        Texture2D? old = map._worldExplorationMap;
        if (old == null)
        {
            return;
        }

        int cols = max.Item1 - min.Item1 + 1;
        int rows = max.Item2 - min.Item2 + 1;

        Il2CppStructArray<Color32> oldPixels = old.GetPixels32();
        // Only the red channel is kept, one byte per tile, which matches the R8 format of the new
        // texture.
        byte[] src = new byte[oldPixels.Length];
        for (int i = 0; i < src.Length; i++)
        {
            src[i] = oldPixels[i].r;
        }

        // MapBounds.CopyTiles receives both rectangles, because src follows the old layout and dst
        // the new one.
        byte[] dst = new byte[cols * rows];
        MapBounds.CopyTiles(src, oldMin, oldMax, dst, min, max);

        // With no mip chain, the raw data is exactly cols*rows bytes, the size LoadRawTextureData
        // expects.
        Texture2D fresh = new Texture2D(cols, rows, TextureFormat.R8, false, false)
        {
            name = "Scout_WorldExplorationMap",
        };
        // Point filtering stops neighbouring tiles from blending, and clamping keeps edge tiles
        // from sampling the opposite side.
        fresh.filterMode = FilterMode.Point;
        fresh.wrapMode = TextureWrapMode.Clamp;

        Il2CppStructArray<byte> il2cpp = new Il2CppStructArray<byte>(dst.Length);
        new ReadOnlySpan<byte>(dst).CopyTo(il2cpp.AsSpan());
        fresh.LoadRawTextureData(il2cpp);
        fresh.Apply(false);

        // The new texture is assigned before the old one is destroyed, so the map never holds a
        // destroyed texture.
        map._worldExplorationMap = fresh;
        UnityEngine.Object.Destroy(old);
    }

    /// <summary>The zoom whose target is the map's Content, looked for among the map's children and else above Content.</summary>
    private static ElementZoomBehaviour? FindZoom(MapMenu map)
    {
        if (map.Content == null)
        {
            return null;
        }

        ElementZoomBehaviour[] all = map.GetComponentsInChildren<ElementZoomBehaviour>(true);
        for (int i = 0; i < all.Length; i++)
        {
            // A zoom counts only if its target is Content itself.
            if (all[i].targetRect == map.Content)
            {
                return all[i];
            }
        }

        ElementZoomBehaviour? inParent = map.Content.GetComponentInParent<ElementZoomBehaviour>();
        // A zoom found above Content is accepted only when its target is Content too.
        return inParent != null && inParent.targetRect == map.Content ? inParent : null;
    }
}
