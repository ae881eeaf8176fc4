/*
 * Saves the revealed map as up to two PNG images, one of the whole world and one of the start
 * island, by moving through a phase machine that Tick advances once per frame. Gather reads areas,
 * markers, island bounds and icon pixels in steps that fit the frame budget, then sets up one
 * banded image per pass. WaitForRedraw waits until the map stops redrawing and sorts tiles into
 * chunks. Render draws fog and tiles chunk by chunk into a render texture and copies each chunk
 * back, and each finished pass goes to its own worker thread, which draws the icons and writes the
 * file. All state is static and shared across frames, so only one export runs at a time, and Clear
 * returns everything to Idle after success, failure or a stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using AskaScout.Core;
using SandSailorStudio.Inventory;
using SandSailorStudio.Storage;
using SandSailorStudio.Streaming;
using SandSailorStudio.WorldGen;
using SSSGame;
using SSSGame.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AskaScout
{
    // Renders the world map, and the start island, to PNG images.
    internal static class WorldExport
    {
        /// <summary>
        /// Long sides, in pixels, of the two images; each is handed to WorldExportPlan together
        /// with the world area it covers.
        /// </summary>
        private const int WorldLongSide = 4096;
        private const int IslandLongSide = 1024;
        /// <summary>
        /// Passed to WorldRect.Padded to enlarge the start island's bounds before its image is
        /// planned.
        /// </summary>
        private const float IslandMargin = 0.05f;
        private const string WorldMapName = "world map";
        private const string IslandName = "island";
        /// <summary>
        /// The render target is RenderSize square, and ReadChunk reads RenderSize / ChunkSize =
        /// 1024 / 256 = 4 render pixels for each chunk pixel, so a full 256 x 256 chunk fills the
        /// whole target.
        /// </summary>
        private const int RenderSize = 1024;
        private const int ChunkSize = 256;

        /// <summary>
        /// _phase selects the work Tick does; _step orders the sub-steps inside Gather.
        /// </summary>
        private static Phase _phase;
        private static Step _step;
        /// <summary>
        /// Set by Start and cleared by Clear; every phase before Encode reads the game through
        /// them.
        /// </summary>
        private static MapMenu _map;
        private static WorldDataMap _dataMap;
        /// <summary>
        /// Inclusive tile indices: Start subtracts one from the exclusive RectInt maxima, so bounds
        /// with xMin 0 and xMax 16 give tiles 0 to 15.
        /// </summary>
        private static (int x, int y) _minTile;
        private static (int x, int y) _maxTile;
        /// <summary>
        /// World size of one tile; TileWorld multiplies tile indices by it.
        /// </summary>
        private static float _tileSize;
        private static string _worldPath;
        private static string _islandPath;
        /// <summary>
        /// Index into _passes, shared by the Bands step and by Render.
        /// </summary>
        private static int _pass;
        /// <summary>
        /// Set by AddPasses when no island holds the start point; it removes the island pass and
        /// adds a note to the final message.
        /// </summary>
        private static bool _islandMissing;
        private static CavesManager _caves;
        private static FrameStyle? _mapFrame;
        /// <summary>
        /// Exist only from the Textures step until Render finishes or Clear runs; ReleaseTextures
        /// frees them.
        /// </summary>
        private static RenderTexture _target;
        private static Texture2D _readback;
        /// <summary>
        /// Render cursors: the current chunk, the next tile in it, and whether that chunk has been
        /// cleared and given its background yet.
        /// </summary>
        private static int _chunk;
        /// <summary>
        /// One cursor reused by every phase: the area index in Markers, the icon index in Icons,
        /// the band index in Bands and the tile index in Render.
        /// </summary>
        private static int _next;
        private static bool _chunkStarted;

        /// <summary>
        /// Filled by AddPasses with the world pass first, then the island pass.
        /// </summary>
        private static readonly List<Pass> _passes = new List<Pass>();
        /// <summary>
        /// Snapshot of non-null area instances with their ids, taken in the Areas step and dropped
        /// in the Textures step.
        /// </summary>
        private static readonly List<(int id, AreaInstance instance)> _areas = new List<(int id, AreaInstance instance)>();

        // One entry per marker: its position, its icon index and whether it draws on top.
        private static readonly List<ExportMarker> _markers = new List<ExportMarker>();

        // The bounds of every terrain island.
        private static readonly List<WorldRect> _islands = new List<WorldRect>();

        /// <summary>
        /// Parallel to _markers, same index: the icon slot in _iconInfos, or -1 for no icon, and
        /// the on-top flag used to order drawing.
        /// </summary>
        private static readonly List<int> _markerIcons = new List<int>();
        private static readonly List<bool> _markerOnTop = new List<bool>();

        // One entry per distinct marker item, in the order first seen.
        private static readonly List<ItemInfo> _iconInfos = new List<ItemInfo>();
        /// <summary>
        /// Keyed by the native pointer of each ItemInfo, so markers that share one item object
        /// share one icon slot and its texture is read only once.
        /// </summary>
        private static readonly Dictionary<IntPtr, int> _iconIndex = new Dictionary<IntPtr, int>();

        /// <summary>
        /// Parallel to _iconInfos and filled in the Icons step; an entry can be null when no pixels
        /// could be had.
        /// </summary>
        private static readonly List<RgbaImage?> _icons = new List<RgbaImage?>();
        private static readonly List<FrameStyle?> _frames = new List<FrameStyle?>();

        /// <summary>
        /// One job per finished pass; jobs for earlier passes can still run while a later pass
        /// renders.
        /// </summary>
        private static readonly List<EncodeJob> _jobs = new List<EncodeJob>();

        internal static bool Running => _phase != Phase.Idle;

        /// <summary>
        /// Does nothing while an export runs; otherwise checks the world, stores what the later
        /// phases need and enters Gather at the Name step.
        /// </summary>
        internal static void Start(MapMenu map)
        {
            if (Running)
                return;

            // A missing generator, data map or bounds ends here with a message, before any static
            // state is set.
            WorldDataMap dataMap = map._worldGenerator?.GetDataMap();
            RectInt bounds = default;
            if (dataMap == null || !dataMap.GetGeneratedBounds(ref bounds))
            {
                Fail("the world has no generated bounds");
                return;
            }
            if (Refused(dataMap))
                return;

            _map = map;
            _dataMap = dataMap;
            _minTile = (bounds.xMin, bounds.yMin);
            _maxTile = (bounds.xMax - 1, bounds.yMax - 1);
            _tileSize = map._worldDataManager.TileSize;
            _passes.Clear();
            _islandMissing = false;
            _step = Step.Name;
            _phase = Phase.Gather;
            Toast("Scout is saving the map. Keep the map open until it is done.");
            Plugin.Log.LogInfo("[scout] world export started.");
        }

        // Refuses while islands are still being built, or were built after the map opened.
        private static bool Refused(WorldDataMap dataMap)
        {
            // Called from Start and again by BeginRender, so islands that begin building while the
            // export gathers still stop it before rendering.
            int waiting = BiomeParts.UngeneratedIslands(dataMap);
            ExportReadiness readiness = WorldExportPlan.Readiness(BiomeParts.IslandsBuiltAtScan, waiting);
            switch (readiness)
            {
                case ExportReadiness.IslandsBuilding:
                    Plugin.Log.LogInfo($"[scout] world export not started: {waiting} islands are still being built.");
                    Toast("Scout cannot save the world map yet: islands are still being built. Try again in a moment.");
                    return true;

                case ExportReadiness.ReopenMap:
                    Plugin.Log.LogInfo("[scout] world export not started: islands were built after the map opened.");
                    Toast("Scout cannot save the world map yet: close the map and open it again.");
                    return true;

                default:
                    return false;
            }
        }

        // The world is going, so partial work is discarded. Anything already encoded stays on
        // disk, complete.
        internal static void Stop(string why)
        {
            // A stop during Encode does nothing: the jobs by then hold arrays and images of their
            // own and run to their end.
            if (!Running || _phase == Phase.Encode)
                return;

            // Only jobs that finished without an error count as kept; any still running are
            // cancelled by Clear.
            var kept = new List<string>();
            foreach (EncodeJob job in _jobs)
            {
                bool wrote = job.Finished && job.Error == null;
                if (wrote)
                    kept.Add(job.PngPath);
            }
            string message = kept.Count == 0
                ? $"[scout] world export stopped: {why}; no file written."
                : $"[scout] world export stopped: {why}; kept {string.Join(", ", kept)}, no other file written.";
            Plugin.Log.LogInfo(message);
            Clear();
        }

        internal static void ResetForWorld() => Stop("a world loaded");

        /// <summary>
        /// Expected once per frame; a single deadline is taken up front and shared by the whole
        /// tick.
        /// </summary>
        internal static void Tick()
        {
            if (!Running)
                return;

            long deadline = FrameBudget.Deadline();
            // Every phase except Encode reads the map, so it needs the whole map shown; losing
            // that ends the export.
            if (_phase != Phase.Encode && !MapReveal.ShowsAllLand)
            {
                Stop("MapReveal is no longer WholeMap");
                return;
            }

            // Any exception from a phase ends the export through Clear, which also cancels running
            // encodes.
            try
            {
                switch (_phase)
                {
                    case Phase.Gather: Gather(deadline); break;
                    case Phase.WaitForRedraw: BeginRender(); break;
                    case Phase.Render: Render(deadline); break;
                    case Phase.Encode: PollEncode(); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[scout] world export failed; no file written: {e}");
                Clear();
                Toast("Scout could not save the world map. The log has the details.");
            }
        }

        // Reads what the export needs from the game, one step at a time within the frame budget.
        private static void Gather(long deadline)
        {
            switch (_step)
            {
                case Step.Name:
                    string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                    // The Pictures folder matters only when ExportFolder is empty. Clear runs
                    // before Fail because Fail alone leaves _phase in Gather.
                    if (string.IsNullOrWhiteSpace(ScoutConfig.ExportFolder.Value) && string.IsNullOrEmpty(pictures))
                    {
                        Clear();
                        Fail("Windows reports no Pictures folder; set ExportFolder in [Map]");
                        return;
                    }
                    // Both image paths are built from the same folder settings and the same name.
                    string name = Seed();
                    _worldPath = WorldExportPlan.ImagePath(ScoutConfig.ExportFolder.Value, pictures, name);
                    _islandPath = WorldExportPlan.IslandImagePath(ScoutConfig.ExportFolder.Value, pictures, name);
                    _step = Step.Caves;
                    break;

                case Step.Caves:
                    // The manager may be absent; AddMarker copes with a null _caves through
                    // null-conditional reads.
                    _caves = Object.FindObjectOfType<CavesManager>();
                    _step = Step.Areas;
                    break;

                case Step.Areas:
                    // The marker, icon and island collections are emptied here, before the Markers
                    // step refills them.
                    _areas.Clear();
                    foreach (var area in _dataMap._areaInstances)
                    {
                        if (area.Value != null)
                            _areas.Add((area.Key, area.Value));
                    }
                    _markers.Clear();
                    _markerIcons.Clear();
                    _markerOnTop.Clear();
                    _iconInfos.Clear();
                    _iconIndex.Clear();
                    _islands.Clear();
                    _next = 0;
                    _step = Step.Markers;
                    break;

                case Step.Markers:
                    // The deadline is checked before each area, so a frame that starts past it
                    // makes no progress and the step simply waits for the next frame.
                    while (_next < _areas.Count && !FrameBudget.Passed(deadline))
                    {
                        (int id, AreaInstance instance) entry = _areas[_next++];
                        AddMarker(entry);
                        AddIsland(entry.instance);
                    }
                    if (_next < _areas.Count)
                        break;
                    _step = Step.Island;
                    break;

                case Step.Island:
                    // Runs only after every area is read, because finding the start island needs
                    // all island bounds.
                    AddPasses();
                    _icons.Clear();
                    _frames.Clear();
                    // Read once here; Frame derives each icon's frame from it.
                    _mapFrame = MarkerIcons.MapFrame(_map);
                    _next = 0;
                    _step = Step.Icons;
                    break;

                // Item icon textures, read back once each to RGBA pixels.
                case Step.Icons:
                    while (_next < _iconInfos.Count && !FrameBudget.Passed(deadline))
                    {
                        ItemInfo info = _iconInfos[_next++];
                        _icons.Add(Icon(info));
                        _frames.Add(Frame(info));
                    }
                    if (_next < _iconInfos.Count)
                        break;
                    _step = Step.Textures;
                    break;

                case Step.Textures:
                    // The readback texture has the same size and a matching 8-bit RGBA layout, so
                    // ReadPixels can copy any chunk region into it.
                    _target = new RenderTexture(RenderSize, RenderSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                    {
                        name = "Scout_WorldExport"
                    };
                    _target.Create();
                    _readback = new Texture2D(RenderSize, RenderSize, TextureFormat.RGBA32, false)
                    {
                        name = "Scout_WorldExport"
                    };
                    // Areas are no longer needed once markers and islands are read.
                    _areas.Clear();
                    foreach (Pass pass in _passes)
                        pass.Image = new BandedImage(pass.Plan.Width, pass.Plan.Height, ChunkSize);
                    _pass = 0;
                    _next = 0;
                    _step = Step.Bands;
                    break;

                // One band of the pass images per frame.
                case Step.Bands:
                    // When allocation fails, AllocateBand has already called Clear and emptied
                    // _passes, so this returns before touching any more state.
                    BandedImage image = _passes[_pass].Image;
                    if (!AllocateBand(image))
                        return;
                    // After the last band of the last pass, _pass goes back to 0 and rendering
                    // waits for the map to finish redrawing.
                    if (++_next >= image.BandCount)
                    {
                        _next = 0;
                        if (++_pass >= _passes.Count)
                        {
                            _pass = 0;
                            _phase = Phase.WaitForRedraw;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// StartIsland returns the index of the island holding the start origin, or a negative
        /// value when none does.
        /// </summary>
        private static void AddPasses()
        {
            Vector2 startOrigin = _map._worldGenerator.StartOrigin;
            int start = WorldExportPlan.StartIsland(_islands, startOrigin.x, startOrigin.y);
            _islandMissing = start < 0;
            if (_islandMissing)
                Plugin.Log.LogWarning(FormattableString.Invariant($"[scout] world export found no island at the start point ({startOrigin.x:F0}, {startOrigin.y:F0}) among {_islands.Count} islands; it saves no island image."));

            // The world rect spans whole tiles: with a tile size of 64, tiles 0 to 15 give 0 to
            // 1024 on each axis.
            if (WorldExportPlan.SavesWorldMap(ScoutConfig.ExportWorldMap.Value, !_islandMissing))
            {
                WorldRect world = new WorldRect(
                    _minTile.x * _tileSize,
                    _minTile.y * _tileSize,
                    (_maxTile.x + 1) * _tileSize,
                    (_maxTile.y + 1) * _tileSize);
                _passes.Add(new Pass
                {
                    Name = WorldMapName,
                    Plan = new WorldExportPlan(world, WorldLongSide),
                    Path = _worldPath
                });
            }

            if (!_islandMissing)
            {
                WorldRect island = _islands[start].Padded(IslandMargin);
                _passes.Add(new Pass
                {
                    Name = IslandName,
                    Plan = new WorldExportPlan(island, IslandLongSide),
                    Path = _islandPath
                });
            }

            foreach (Pass pass in _passes)
                Plugin.Log.LogInfo(FormattableString.Invariant($"[scout] world export {pass.Name}: {pass.Plan.Width} x {pass.Plan.Height} px at {pass.Plan.MetersPerPixel} m per pixel."));
        }

        /// <summary>
        /// Only OutOfMemoryException is handled here; other exceptions reach the catch in Tick.
        /// Bytes / 1048576 reports the size in MB.
        /// </summary>
        private static bool AllocateBand(BandedImage image)
        {
            try
            {
                image.AllocateBand(_next);
                return true;
            }
            catch (OutOfMemoryException)
            {
                Plugin.Log.LogError($"[scout] world export failed: not enough memory for a {image.Width} x {image.Height} image ({image.Bytes / 1048576} MB); no file written.");
                Clear();
                Toast("Scout could not save the world map: not enough memory.");
                return false;
            }
        }

        // An area with a marker handler shows that handler's marker; a cave area shows the cave
        // marker at the cave's own position when the caves manager knows it.
        private static void AddMarker((int id, AreaInstance instance) entry)
        {
            AreaInstance area = entry.instance;
            IAreaInstanceMarkerHandler handler = area.areaInstanceMarkerHandler;
            if (handler != null)
            {
                ItemInfo info = handler.GetMarkerInfo();
                // For terrain markers the shown item is chosen by MarkerRevealRule from the
                // handler's item and the island's own marker.
                TerrainAreaMarkerHandler terrain = handler.TryCast<TerrainAreaMarkerHandler>();
                if (terrain != null)
                    info = MarkerRevealRule.ShownMarker(info, MarkerReveal.OwnIslandMarker(terrain));
                AddMarker(info, area.position);
                return;
            }
            if (!MarkerReveal.IsCaveArea(area))
                return;

            CavesManager.CaveExplorationHandler cave = null;
            // If there is no manager, no handler table or no entry for this id, cave stays null
            // and the area's own position is used.
            _caves?._explorationHandlers?.TryGetValue(entry.id, out cave);
            Vector2Int position = cave?.caveAreaInstance != null ? cave.caveAreaInstance.position : area.position;
            AddMarker(_caves?.caveMarkerInfo, position);
        }

        /// <summary>
        /// Every call appends exactly one entry to _markers, _markerOnTop and _markerIcons, which
        /// keeps the three lists aligned by index.
        /// </summary>
        private static void AddMarker(ItemInfo info, Vector2Int position)
        {
            if (info == null)
            {
                // A marker with no item still takes a slot, drawn under the others and with no
                // icon.
                _markers.Add(new ExportMarker(position.x, position.y));
                _markerOnTop.Add(false);
                _markerIcons.Add(-1);
                return;
            }

            string key = DistanceRule.MarkerKey(info.name);
            _markers.Add(new ExportMarker(position.x, position.y));
            _markerOnTop.Add(WorldExportPlan.DrawsOnTop(key));
            if (!WorldExportPlan.DrawsIcon(key))
            {
                _markerIcons.Add(-1);
                return;
            }

            // The first marker for an item gets the next slot; with items A, B, A the slots are 0,
            // 1, 0 and _iconInfos holds A and B.
            if (!_iconIndex.TryGetValue(info.Pointer, out int index))
            {
                _iconIndex[info.Pointer] = index = _iconInfos.Count;
                _iconInfos.Add(info);
            }
            _markerIcons.Add(index);
        }

        // The bounds of a terrain island.
        private static void AddIsland(AreaInstance area)
        {
            // Non-terrain areas add no bounds. The Vector4 is read as minimum x, minimum z,
            // maximum x and maximum z, the order WorldRect takes.
            if (area.TryCast<TerrainAreaInstance>() is not { } terrain)
                return;
            Vector4 bounds = terrain.GetBounds();
            _islands.Add(new WorldRect(bounds.x, bounds.y, bounds.z, bounds.w));
        }

        /// <summary>
        /// Without a map frame, icons are drawn unframed; an item without prefab colours gets the
        /// map frame unchanged, and one with colours gets it recoloured.
        /// </summary>
        private static FrameStyle? Frame(ItemInfo info)
        {
            if (!_mapFrame.HasValue)
                return null;

            var colors = MarkerIcons.PrefabColors(info);
            if (!colors.HasValue)
                return _mapFrame;

            return _mapFrame.Value.WithMarkerColors(colors.Value.Item1, colors.Value.Item2);
        }

        /// <summary>
        /// The disk copy comes first; otherwise the texture is copied and saved only if loading
        /// reported no disk error. A null result leaves its markers without icons.
        /// </summary>
        private static RgbaImage? Icon(ItemInfo info)
        {
            RgbaImage? cached = MarkerIcons.Load(info, out bool diskError);
            if (cached.HasValue)
                return cached;

            RgbaImage? copied = MarkerIcons.Copy(info);
            if (copied.HasValue && !diskError)
                MarkerIcons.Save(info, copied.Value);
            return copied;
        }

        /// <summary>
        /// Runs once the map stops redrawing. For each pass it lists the chunks and their world
        /// rects, then assigns each map tile inside the bounds to every chunk it overlaps, so a
        /// tile on a chunk edge is drawn into both.
        /// </summary>
        private static void BeginRender()
        {
            if (MapReveal.Redrawing)
                return;

            if (Refused(_dataMap))
            {
                Clear();
                return;
            }

            var passTiles = new List<WorldRect[]>();
            foreach (Pass pass in _passes)
            {
                pass.Chunks = pass.Plan.Chunks(ChunkSize);
                pass.ChunkTiles = new List<List<(int x, int y)>>();
                WorldRect[] rects = new WorldRect[pass.Chunks.Count];
                for (int i = 0; i < pass.Chunks.Count; i++)
                {
                    pass.ChunkTiles.Add(new List<(int x, int y)>());
                    rects[i] = pass.Plan.ChunkWorld(pass.Chunks[i]);
                }
                passTiles.Add(rects);
            }

            // Only tiles the map holds an image for are listed.
            foreach (var entry in _map._tileImages)
            {
                int x = entry.Key.WorldX;
                int y = entry.Key.WorldY;
                if (x < _minTile.x || x > _maxTile.x || y < _minTile.y || y > _maxTile.y)
                    continue;

                WorldRect tile = TileWorld(x, y);
                for (int pass = 0; pass < _passes.Count; pass++)
                {
                    WorldRect[] chunks = passTiles[pass];
                    for (int c = 0; c < chunks.Length; c++)
                        if (chunks[c].Overlaps(tile))
                            _passes[pass].ChunkTiles[c].Add((x, y));
                }
            }

            _chunk = 0;
            _next = 0;
            _chunkStarted = false;
            _phase = Phase.Render;
        }

        /// <summary>
        /// Tile (2, 3) with a tile size of 64 covers 128 to 192 on x and 192 to 256 on z.
        /// </summary>
        private static WorldRect TileWorld(int x, int y) => new WorldRect(
            x * _tileSize,
            y * _tileSize,
            (x + 1) * _tileSize,
            (y + 1) * _tileSize);

        /// <summary>
        /// Each loop iteration does one unit of work: clear and draw the background, draw one tile,
        /// or read the chunk back. The target keeps its pixels between frames, so a chunk can span
        /// several frames.
        /// </summary>
        private static void Render(long deadline)
        {
            // While the map redraws, wait, then start the current pass's chunks again.
            if (MapReveal.Redrawing)
            {
                // BeginRender rebuilds the chunk lists and resets _chunk, so the current pass
                // renders again from its first chunk; passes already handed to encoders are
                // unaffected.
                _phase = Phase.WaitForRedraw;
                return;
            }

            Pass pass = _passes[_pass];
            // The active target and the GL matrix are restored in the finally block, so the game's
            // own drawing is unaffected even when a draw throws.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = _target;
            GL.PushMatrix();
            try
            {
                while (_chunk < pass.Chunks.Count && !FrameBudget.Passed(deadline))
                {
                    PixelRect chunk = pass.Chunks[_chunk];
                    (int x0, int z0) = pass.Plan.ChunkRenderOrigin(chunk);
                    // Maps render coordinates x0 to x0 + RenderSize onto the target, so the
                    // chunk's render origin lands on pixel 0.
                    GL.LoadPixelMatrix(x0, x0 + RenderSize, z0, z0 + RenderSize);

                    List<(int x, int y)> tiles = pass.ChunkTiles[_chunk];
                    if (!_chunkStarted)
                    {
                        // Clears colour only, leaving depth alone.
                        GL.Clear(false, true, Color.clear);
                        DrawBackground(pass.Plan);
                        _chunkStarted = true;
                    }
                    else if (_next < tiles.Count)
                    {
                        DrawTile(pass.Plan, tiles[_next]);
                        _next++;
                    }
                    else
                    {
                        ReadChunk(pass, chunk);
                        _chunk++;
                        _next = 0;
                        _chunkStarted = false;
                    }
                }
            }
            finally
            {
                GL.PopMatrix();
                RenderTexture.active = previous;
            }

            if (_chunk < pass.Chunks.Count)
                return;

            // The finished pass starts encoding at once, while any following pass renders.
            StartEncode(pass);
            _chunk = 0;
            if (++_pass < _passes.Count)
                return;

            ReleaseTextures();
            _phase = Phase.Encode;
        }

        // Hands a finished pass to the worker. The encoder owns the Image from here: it draws the
        // icons onto it and compresses it.
        private static void StartEncode(Pass pass)
        {
            EncodeJob job = new EncodeJob
            {
                Name = pass.Name,
                Image = pass.Image,
                Plan = pass.Plan,
                Markers = _markers.ToArray(),
                MarkerIcons = _markerIcons.ToArray(),
                Order = WorldExportPlan.IconOrder(_markerOnTop),
                Icons = _icons.ToArray(),
                Frames = _frames.ToArray(),
                PngPath = pass.Path
            };
            pass.Image = null;
            _jobs.Add(job);
            new Thread(Encode) { IsBackground = true, Name = "Scout world export" }.Start(job);
        }

        private static void DrawTile(WorldExportPlan plan, (int x, int y) tile)
        {
            // A tile that has left the map since BeginRender is skipped. Each tile is drawn with
            // its whole texture, UV 0 to 1.
            if (!_map._tileImages.TryGetValue(new WorldTileId(tile.x, tile.y), out MapMenu.TileImage image))
                return;

            Material material = image?.mapImage?.material;
            if (material == null)
                return;

            WorldRect world = TileWorld(tile.x, tile.y);
            Quad(material, plan.RenderPoint(world.MinX, world.MinZ), plan.RenderPoint(world.MaxX, world.MaxZ), 0, 0, 1, 1);
        }

        // The fog behind the land tiles, drawn across the whole pass area.
        private static void DrawBackground(WorldExportPlan plan)
        {
            Material material = _map.BackgroundFogTile?.material;
            if (material == null)
                return;

            Vector2 origin = _map._worldMinCorner;
            Vector2 extent = _map._worldMaxCorner;
            WorldRect area = plan.Area;
            // Maps the pass area onto the fog texture as a fraction of the map's world corners:
            // with corners 0 and 4000, an area from 1000 to 2000 gives u0 0.25 and u1 0.5.
            float u0 = (area.MinX - origin.x) / (extent.x - origin.x);
            float u1 = (area.MaxX - origin.x) / (extent.x - origin.x);
            float v0 = (area.MinZ - origin.y) / (extent.y - origin.y);
            float v1 = (area.MaxZ - origin.y) / (extent.y - origin.y);
            Quad(material, plan.RenderPoint(area.MinX, area.MinZ), plan.RenderPoint(area.MaxX, area.MaxZ), u0, v0, u1, v1);
        }

        // u0, v0 are the minimum corner of the UV rectangle.
        private static void Quad(Material material, (float x, float z) min, (float x, float z) max, float u0, float v0, float u1, float v1)
        {
            material.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            GL.TexCoord2(u0, v0);
            GL.Vertex3(min.x, min.z, 0);
            GL.TexCoord2(u0, v1);
            GL.Vertex3(min.x, max.z, 0);
            GL.TexCoord2(u1, v1);
            GL.Vertex3(max.x, max.z, 0);
            GL.TexCoord2(u1, v0);
            GL.Vertex3(max.x, min.z, 0);
            GL.End();
        }

        // Back into the pass image.
        private static unsafe void ReadChunk(Pass pass, PixelRect chunk)
        {
            int scale = RenderSize / ChunkSize;
            _readback.ReadPixels(new Rect(0, 0, chunk.Width * scale, chunk.Height * scale), 0, 0, false);
            var data = _readback.GetRawTextureData<byte>();
            pass.Plan.CopyChunk(new ReadOnlySpan<byte>(data.m_Buffer, data.m_Length), RenderSize, chunk, pass.Image);
        }

        // Draws the icons and writes PngPath through a temporary file. On the worker.
        private static void Encode(object state)
        {
            EncodeJob job = (EncodeJob)state;
            string temp = job.PngPath + ".part";
            try
            {
                DrawIcons(job);
                Directory.CreateDirectory(Path.GetDirectoryName(job.PngPath));
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
                {
                    PngEncoder.Write(stream, job.Image, job.Cancel.Token);
                }
                job.Image = null;
                // Checked again after the write, so a cancel that arrives during the last bytes
                // still stops the move.
                job.Cancel.Token.ThrowIfCancellationRequested();
                File.Move(temp, job.PngPath, true);
            }
            catch (OperationCanceledException)
            {
                DeleteTemp(temp);
            }
            catch (Exception e)
            {
                job.Error = e.ToString();
                DeleteTemp(temp);
            }
            finally
            {
                job.Image = null;
                job.Finished = true;
            }
        }

        /// <summary>
        /// Only IO and access errors are caught; each is logged and the export goes on.
        /// </summary>
        private static void DeleteTemp(string temp)
        {
            try
            {
                File.Delete(temp);
            }
            catch (IOException e)
            {
                Plugin.Log.LogWarning($"[scout] world export could not delete {temp}: {e.Message}");
            }
            catch (UnauthorizedAccessException e)
            {
                Plugin.Log.LogWarning($"[scout] world export could not delete {temp}: {e.Message}");
            }
        }

        // Draws each marker's icon onto the image, in the job's order. On the worker.
        private static void DrawIcons(EncodeJob job)
        {
            var prepared = new RgbaImage?[job.Icons.Length];
            for (int i = 0; i < prepared.Length; i++)
                if (job.Icons[i].HasValue)
                    prepared[i] = job.Frames[i] == null
                        ? IconImage.Resize(job.Icons[i].Value, WorldExportPlan.IconSize)
                        : IconImage.Framed(job.Icons[i].Value, WorldExportPlan.IconSize, job.Frames[i].Value);

            foreach (int m in job.Order)
            {
                int index = job.MarkerIcons[m];
                if (index < 0 || !prepared[index].HasValue)
                    continue;
                ExportMarker marker = job.Markers[m];
                if (job.Plan.TryPlaceIcon(marker.X, marker.Z, out IconPlacement placement))
                    IconImage.Composite(job.Image, placement, prepared[index].Value);
            }
        }

        /// <summary>
        /// Waits for every job. The jobs and the missing-island flag are copied before Clear
        /// empties them, and the folder shown comes from the first job's path.
        /// </summary>
        private static void PollEncode()
        {
            foreach (EncodeJob job in _jobs)
                if (!job.Finished)
                    return;

            EncodeJob[] jobs = _jobs.ToArray();
            bool missing = _islandMissing;
            Clear();

            var wrote = new List<string>();
            bool failed = false;
            foreach (EncodeJob job in jobs)
            {
                if (job.Error != null)
                {
                    failed = true;
                    Plugin.Log.LogError($"[scout] world export could not write {job.PngPath}: {job.Error}");
                    continue;
                }
                wrote.Add(job.Name == IslandName ? "the start island" : "the world map");
                Plugin.Log.LogInfo($"[scout] world export saved {job.PngPath}.");
            }

            string folder = Path.GetDirectoryName(jobs[0].PngPath);
            string message = wrote.Count == 0
                ? "Scout could not save the map."
                : $"Scout saved {string.Join(" and ", wrote)} in {folder}.";
            if (missing)
                message += " It could not find the start island.";
            if (failed)
                message += " Some images were not saved. The log has the details.";
            Toast(message);
        }

        /// <summary>
        /// Only logs and shows a message; it does not touch export state, so callers that have
        /// begun must call Clear.
        /// </summary>
        private static void Fail(string why)
        {
            Plugin.Log.LogError($"[scout] world export failed: {why}.");
            Toast($"Scout could not save the world map: {why}.");
        }

        // Cancels any encode still running and drops everything the export holds. Every world
        // change, error and shutdown ends up here.
        private static void Clear()
        {
            foreach (EncodeJob job in _jobs)
                job.Cancel.Cancel();
            _jobs.Clear();
            ReleaseTextures();
            _phase = Phase.Idle;
            _map = null;
            _dataMap = null;
            _caves = null;
            _passes.Clear();
            _areas.Clear();
            _markers.Clear();
            _islands.Clear();
            _markerIcons.Clear();
            _markerOnTop.Clear();
            _iconInfos.Clear();
            _iconIndex.Clear();
            _icons.Clear();
            _frames.Clear();
            _mapFrame = null;
        }

        /// <summary>
        /// Release frees the GPU memory before Destroy. The fields are nulled, so a second call
        /// does nothing.
        /// </summary>
        private static void ReleaseTextures()
        {
            if (_target != null)
            {
                _target.Release();
                Object.Destroy(_target);
            }
            if (_readback != null)
                Object.Destroy(_readback);
            _target = null;
            _readback = null;
        }

        private static void Toast(string text) => NotificationMenu.Display(NotificationType.Message, ref text, false);

        // The seed names the file; the world's name is the fallback.
        private static string Seed()
        {
            string seed = _map._worldGenerator?.worldConfiguration?.randomGeneratorConfig?.GetSeedPhrase();
            if (!string.IsNullOrWhiteSpace(seed))
                return seed;

            string name = WorldName();
            Plugin.Log.LogWarning($"[scout] the world's seed could not be read; the export is named after the world, '{name}'.");
            return name;
        }

        // The active session's name, asked of the game. Empty when there is no storage manager.
        private static string WorldName()
        {
            StorageManager storage = Object.FindObjectOfType<StorageManager>();
            if (storage == null)
                return "";
            string name = storage._activeSessionName;
            if (!string.IsNullOrEmpty(name))
                return name;
            return storage.ActiveSessionMetaData?.sessionName;
        }

        /// <summary>
        /// Image is null once the pass is handed to an encoder. Chunks and ChunkTiles are parallel
        /// and are built in BeginRender.
        /// </summary>
        private sealed class Pass
        {
            public string Name;
            public WorldExportPlan Plan;
            public string Path;
            public BandedImage Image;
            public List<PixelRect> Chunks;
            public List<List<(int x, int y)>> ChunkTiles;
        }

        /// <summary>
        /// All fields except Finished and Error are set before the thread starts; the worker sets
        /// Error and then Finished, and the main thread reads Error only after seeing Finished.
        /// </summary>
        private sealed class EncodeJob
        {
            public string Name;
            public BandedImage Image;
            public WorldExportPlan Plan;
            public ExportMarker[] Markers;
            public int[] MarkerIcons;
            public int[] Order;
            public RgbaImage?[] Icons;
            public FrameStyle?[] Frames;
            public string PngPath;
            public volatile bool Finished;
            public string Error;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        }

        /// <summary>
        /// An export moves through these in order, except that Render can return to WaitForRedraw;
        /// any phase can drop straight to Idle.
        /// </summary>
        private enum Phase
        {
            Idle,
            Gather,
            WaitForRedraw,
            Render,
            Encode
        }

        /// <summary>
        /// Gather steps in order; each depends on the ones before it.
        /// </summary>
        private enum Step
        {
            Name,
            Caves,
            Areas,
            Markers,
            Island,
            Icons,
            Textures,
            Bands
        }
    }
}
