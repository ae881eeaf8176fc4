/*
 * Adds biome-coloured land tiles to the world map. `LandTiles` scans the generated bounds once per
 * map opening and records the tiles whose biome samples contain land above the water level,
 * leaving out tiles whose data is open. `TryAdd` turns one tile's biome samples into a 128 by 128
 * RGBA landmask and uploads it to a texture. It then creates a map-part image whose material reads
 * that mask and the tile's biome texture array, and records the image in the map's tile images.
 * All state is static and lasts for one map opening: `Opened` clears it, while `Closed` and
 * `RemoveAll` destroy the textures this class built.
 */
using System;
using System.Collections.Generic;
using AskaScout.Core;
using SandSailorStudio.Streaming;
using SandSailorStudio.WorldGen;
using SSSGame;
using SSSGame.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace AskaScout;

/// <summary>
/// The biome part of the world map: for a land tile, a landmask texture is built from the tile's
/// biome map and shown as an extra map part with the game's biome textures.
/// </summary>
internal static partial class BiomeParts
{
    private static readonly Dictionary<(int, int), Texture2D> _landmasks = new();

    // Drops every landmask and cached table when the map opens.
    internal static void Opened()
    {
        foreach (Texture2D texture in _landmasks.Values)
        {
            if (texture != null)
                UnityEngine.Object.Destroy(texture);
        }
        _landmasks.Clear();
        _biomeIds.Clear();
        // A null land set makes the next `LandTiles` call rescan, and -1 means no scan has counted
        // terrain areas yet.
        _landTiles = null;
        _ungeneratedAtScan = -1;
        _neighbors = null;
    }

    // True for a tile the last land scan found to hold land.
    internal static bool IsLand(WorldTileId id) => _landTiles != null && _landTiles.Contains((id.WorldX, id.WorldY));

    // Terrain areas that were not yet initialized when the land tiles were scanned.
    private static int _ungeneratedAtScan;

    /// <summary>
    /// True only when a scan has run and found every terrain area already initialized.
    /// </summary>
    internal static bool IslandsBuiltAtScan => _landTiles != null && _ungeneratedAtScan == 0;

    internal static int UngeneratedIslands(WorldDataMap dataMap)
    {
        int unbuilt = 0;
        foreach (var pair in dataMap._areaInstances)
        {
            // `TryCast` gives null for areas that are not terrain areas, so only terrain areas are
            // counted.
            WorldAreaInstance area = pair.Value?.TryCast<TerrainAreaInstance>();
            if (area != null && !area.initialized)
                unbuilt++;
        }
        return unbuilt;
    }

    private static HashSet<(int, int)> _landTiles;

    internal static HashSet<(int, int)> LandTiles(MapMenu map)
    {
        if (_landTiles != null)
            return _landTiles;

        // The set is cached before the checks below, so a failed lookup leaves an empty set, and
        // -1 as the unbuilt count, until the next `Opened`.
        _landTiles = new HashSet<(int, int)>();
        WorldDataMap dataMap = map._worldGenerator?.GetDataMap();
        GeneratorTerrainConfiguration terrain = TerrainConfig();
        if (dataMap == null || terrain == null || !dataMap.GetGeneratedBounds(out RectInt bounds))
            return _landTiles;
        _ungeneratedAtScan = UngeneratedIslands(dataMap);
        float surface = terrain.terrainHeight;
        float offset = terrain.terrainVerticalOffset;
        float sea = terrain.waterLevel;

        // The bounds' maximums are exclusive, so each tile in the rectangle is visited exactly
        // once.
        for (int y = bounds.yMin; y < bounds.yMax; y++)
        {
            for (int x = bounds.xMin; x < bounds.xMax; x++)
            {
                var id = new WorldTileId(x, y);
                // An open tile is kept as the player sees it, edits and all.
                if (map._worldDataManager.OpenData(id, DataAccessMode.ReadOnly) != null)
                    continue;

                WorldTile tile = dataMap.GetTile(id);
                BiomeMap biomeMap = tile?.GetBiomeMap();
                if (biomeMap != null && !biomeMap.IsLocked && TryGetSamples(biomeMap, out ReadOnlySpan<uint> samples)
                    && BiomeLandmask.HasLand(samples, surface, offset, sea))
                {
                    _landTiles.Add((x, y));
                }
            }
        }
        return _landTiles;
    }

    private static GeneratorTerrainConfiguration TerrainConfig()
    {
        if (_surface == null)
            _surface = UnityEngine.Object.FindObjectOfType<TerrainSurfaceManager>();
        return _surface == null ? null : _surface._terrainConfig;
    }

    private const int LandmaskResolution = 128;

    // Neighbour table for the landmask, built once per map open from the map manager's noise scale.
    private static byte[] _neighbors;
    private static readonly Dictionary<nint, int[]> _biomeIds = new();
    /// <summary>
    /// One 65,536-byte buffer (128 × 128 × 4) is reused for every landmask, and each `TryAdd` call
    /// overwrites it before the upload.
    /// </summary>
    private static readonly byte[] _rgba = new byte[LandmaskResolution * LandmaskResolution * 4];
    private static TerrainSurfaceManager _surface;

    // The managed RGBA buffer is copied into one reused Il2Cpp array and loaded from there.
    private const int DataBufferOffset = 16;
    private const int DataLengthOffset = 24;
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> _rawRgba;

    internal static Image TryAdd(MapMenu map, WorldTileId id)
    {
        int x = id.WorldX;
        int y = id.WorldY;
        WorldTile tile = map._worldGenerator?.GetDataMap()?.GetTile(id);
        BiomeMap biomeMap = tile?.GetBiomeMap();
        if (biomeMap == null || biomeMap.IsLocked
            || !TryGetSamples(biomeMap, out ReadOnlySpan<uint> samples))
        {
            return null;
        }
        if (!map._mapManager._GetMapTexturesConfiguration(tile, out BiomeTextureArrayConfig textures)
            || textures == null)
        {
            return null;
        }

        // The neighbour table depends only on the map manager's noise scale.
        _neighbors ??= BiomeLandmask.NeighborTable(
            LandmaskResolution, map._mapManager.biomeSamplingNoiseScale, Mathf.PerlinNoise);
        // `Build` writes the landmask into the shared `_rgba` buffer, using the slot ids of this
        // tile's texture array.
        BiomeLandmask.Build(samples, biomeMap.Resolution, LandmaskResolution, _neighbors,
            BiomeIds(textures), _rgba);
        // The texture is created without mipmaps and as linear data, so the mask values reach the
        // shader unchanged.
        var mask = new Texture2D(LandmaskResolution, LandmaskResolution, TextureFormat.RGBA32,
            false, true)
        {
            name = "Scout_BiomeLandmask",
            wrapMode = TextureWrapMode.Clamp,
        };
        // The Il2Cpp array is allocated once, the same length as the managed buffer, and refilled
        // on each call before the pixels are loaded from it.
        _rawRgba ??= new(_rgba.LongLength);
        _rgba.AsSpan().CopyTo(_rawRgba.AsSpan());
        mask.LoadRawTextureData(_rawRgba);
        // The second argument releases the CPU copy of the pixels once they are uploaded.
        mask.Apply(false, true);

        float tileSize = map._worldDataManager.TileSize;
        // For example, tile (2, 3) with a tile size of 256 covers (512, 768) to (768, 1024), and
        // the mask mapping receives the same corners.
        var rect = new Rect(x * tileSize, y * tileSize, tileSize, tileSize);
        Image image = map._CreateMapPart(rect, x, y);
        Material material = image.material; // per-Image instance
        material.SetTexture("_LandMaskMap", mask);
        material.SetVector("_LandMaskMapping",
            new Vector4(x * tileSize, y * tileSize, (x + 1) * tileSize, (y + 1) * tileSize));
        material.SetTexture("_FogOfWarMap", Texture2D.whiteTexture);
        material.SetTexture("_BiomeTextures", textures.textureArray);
        material.SetFloat("_BiomeCount", textures.GetSlotsCount() - 1);
        // The image is recorded in the map's tile images so that `RemoveAll` can later close the
        // part and destroy its objects.
        map._tileImages[id] = new MapMenu.TileImage { mapImage = image, setupMode = MapMaterialSetupMode.Generic };
        _landmasks[(x, y)] = mask;
        return image;
    }

    // The slot id of each texture-array slot, cached per texture config.
    private static int[] BiomeIds(BiomeTextureArrayConfig textures)
    {
        // The cache key is the native object pointer, so two managed wrappers of the same config
        // share one entry.
        nint address = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)textures).Pointer;
        if (_biomeIds.TryGetValue(address, out int[] ids))
            return ids;

        Il2CppSystem.Collections.Generic.List<TextureArraySlot> slots = textures.GetTextureSlots();
        ids = new int[textures.GetSlotsCount()];
        // The loop stops at the shorter of the slot count and the list length, so slots without a
        // list entry keep id 0.
        for (int i = 0; i < ids.Length && i < slots.Count; i++)
            ids[i] = slots[i].GetSlotId();
        _biomeIds[address] = ids;
        return ids;
    }

    internal static void RemoveAll(MapMenu map)
    {
        // The keys are copied first, because `Closed` removes entries from `_landmasks` during the
        // loop.
        foreach ((int, int) coord in new List<(int, int)>(_landmasks.Keys))
        {
            int x = coord.Item1;
            int y = coord.Item2;
            var id = new WorldTileId(x, y);
            if (map._tileImages.TryGetValue(id, out MapMenu.TileImage entry))
            {
                map.CloseMapPart(id);
                if (entry.mapImage != null)
                {
                    // Each image has its own material instance, so the material is destroyed along
                    // with the image's object.
                    UnityEngine.Object.Destroy(entry.mapImage.material);
                    UnityEngine.Object.Destroy(entry.mapImage.gameObject);
                }
                map._tileImages.Remove(id);
            }
            Closed(id);
        }
    }

    internal static void Closed(WorldTileId id)
    {
        // Tiles that have no landmask from this class are ignored.
        if (!_landmasks.Remove((id.WorldX, id.WorldY), out Texture2D mask))
        {
            return;
        }

        if (mask != null)
        {
            UnityEngine.Object.Destroy(mask);
        }
    }
}
