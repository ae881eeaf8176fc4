/*
 * Plans the export of one whole-map image. The constructor fits a world area to a canvas whose
 * longer side has a given pixel length, and the instance then turns world positions into
 * supersampled render coordinates. It also cuts the canvas into chunks, maps each chunk back to
 * world space and to its render origin, copies each read-back chunk into the output image, and
 * clips centred icons to the image's edges. Static helpers decide which icons are drawn and in
 * what order, whether the export is ready, which pictures are saved, which island the start is on,
 * and the file paths. Image rows run downward while world Z and the render canvas run upward, so
 * several methods flip Y.
 */
using System.Text;

namespace AskaScout.Core;

/// <summary>The maths for exporting the whole land map as one image: how a fixed world area turns into a pixel size, how
/// a world position becomes a pixel, and how the canvas is cut into chunks that are rendered and then stitched together.
/// Unity-free, so the fit and the seam maths are checked offline.</summary>
public sealed class WorldExportPlan
{
    /// <summary>The exported map is drawn this many times its nominal size and then averaged back down.</summary>
    public const int Supersample = 4;

    /// <summary>
    /// This is the side of a square icon in output pixels; TryPlaceIcon centres the icon by
    /// subtracting half of this size.
    /// </summary>
    public const int IconSize = 32;

    public WorldExportPlan(WorldRect area, int longSide)
    {
        Area = area;
        // The longer side of the area maps to longSide pixels, so both axes share one scale; for
        // example, a 2000 by 1000 area with longSide 4096 gives about 0.488 metres per pixel, a
        // Width of 4096 and a Height of 2048.
        MetersPerPixel = Math.Max(area.Width, area.Height) / longSide;
        // Rounding half away from zero and a floor of one pixel keep each side at least one pixel
        // long.
        Width = Math.Max(1, (int)Math.Round(area.Width / MetersPerPixel, MidpointRounding.AwayFromZero));
        Height = Math.Max(1, (int)Math.Round(area.Height / MetersPerPixel, MidpointRounding.AwayFromZero));
    }

    public WorldRect Area { get; }
    public float MetersPerPixel { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>Where a world position lands in the map the renderer draws - supersampled pixels from the area's
    /// corner, Y measured up.</summary>
    public (float X, float Y) RenderPoint(float worldX, float worldZ) =>
        ((worldX - Area.MinX) / MetersPerPixel * Supersample, (worldZ - Area.MinZ) / MetersPerPixel * Supersample);

    /// <summary>Where a chunk's origin lands in the renderer's supersampled canvas. A <see cref="PixelRect"/> has its
    /// origin top-left with Y down, the canvas measures Y up.</summary>
    public (int X, int Y) ChunkRenderOrigin(PixelRect chunk) =>
        (chunk.X * Supersample, (Height - chunk.Y - chunk.Height) * Supersample);

    /// <summary>One chunk's rectangle as a world-space <see cref="WorldRect"/>.</summary>
    public WorldRect ChunkWorld(PixelRect chunk)
    {
        // Chunk rows count down from the top of the image, so the chunk's top edge sits (Height -
        // Y) pixels above MinZ. For example, with Height 2048, a chunk at Y 0 that is 512 tall,
        // and 0.5 metres per pixel, the top edge is MinZ + 1024 and the bottom edge is MinZ + 768.
        var originZ = Area.MinZ + ((Height - chunk.Y) * MetersPerPixel);
        var originX = Area.MinX + (chunk.X * MetersPerPixel);
        return new WorldRect(originX, originZ - chunk.Height * MetersPerPixel,
                          originX + chunk.Width * MetersPerPixel, originZ);
    }

    /// <summary>Which markers are worth drawing as icons: fishing grounds take no part in the export.</summary>
    public static bool DrawsIcon(string markerKey) => !DistanceRule.IsFishingGround(markerKey);

    /// <summary>Whether the export can run and what it needs done first.</summary>
    public static ExportReadiness Readiness(bool builtAtMapOpen, int ungeneratedNow) =>
        ungeneratedNow > 0 ? ExportReadiness.IslandsBuilding
        : builtAtMapOpen ? ExportReadiness.Ready
        : ExportReadiness.ReopenMap;

    /// <summary>Whether an icon is drawn on top of the others: a marker whose key names an island.</summary>
    public static bool DrawsOnTop(string markerKey) =>
        markerKey != null && markerKey.Contains("Island", StringComparison.Ordinal);

    /// <summary>The order the icons are drawn in, by index: every icon that is not on top first, then those on top,
    /// each group in its original order, so an icon on top is never covered by one that is not.</summary>
    public static int[] IconOrder(IReadOnlyList<bool> onTop)
    {
        var order = new List<int>(onTop.Count);
        for (var i = 0; i < onTop.Count; i++)
        {
            // Two passes keep each group in its original order; for example, the flags true,
            // false, true, false give the order 1, 3, 0, 2.
            if (!onTop[i]) order.Add(i);
        }
        for (var i = 0; i < onTop.Count; i++)
        {
            if (onTop[i]) order.Add(i);
        }
        return order.ToArray();
    }

    /// <summary>Whether the whole-map picture gets written: when it is asked for, or when no island was found to crop
    /// the island picture from.</summary>
    public static bool SavesWorldMap(bool exportWorldMap, bool islandFound) => exportWorldMap || !islandFound;

    /// <summary>The index of the island the start lands on: the smallest rectangle in <paramref name="islands"/> that
    /// holds (<paramref name="startX"/>, <paramref name="startZ"/>), or -1 when none does.</summary>
    public static int StartIsland(IReadOnlyList<WorldRect> islands, float startX, float startZ)
    {
        var best = -1;
        var bestArea = float.MaxValue;
        for (var i = 0; i < islands.Count; i++)
        {
            var island = islands[i];
            var candidateArea = island.Width * island.Height;
            // The smallest rectangle that holds the point wins, so nested or overlapping islands
            // resolve to the tightest one. Because the comparison is strict, a tie keeps the
            // earlier index.
            if (island.Contains(startX, startZ) && candidateArea < bestArea)
            {
                best = i;
                bestArea = candidateArea;
            }
        }
        return best;
    }

    /// <summary>
    /// Tiles the canvas row by row, left to right, with square chunks of size pixels, and cuts the
    /// last column and row short. For example, Width 1000 with size 512 gives chunks at X 0 and
    /// 512, with widths 512 and 488. The size must be positive for the loops to advance.
    /// </summary>
    public List<PixelRect> Chunks(int size)
    {
        var chunks = new List<PixelRect>();
        for (var y = 0; y < Height; y += size)
        {
            for (var x = 0; x < Width; x += size)
            {
                chunks.Add(new PixelRect(X: x, Y: y, Width: Math.Min(size, Width - x), Height: Math.Min(size, Height - y)));
            }
        }
        return chunks;
    }

    /// <summary>Copies one chunk out of the renderer's readback, filtered down from the supersampled size, into
    /// <paramref name="image"/> at the chunk's own position.</summary>
    public void CopyChunk(ReadOnlySpan<byte> read, int rowStride, PixelRect chunk, BandedImage image) =>
        GpuReadback.Downsample(read, rowStride, chunk.Width, chunk.Height, Supersample, image, chunk.X, chunk.Y);

    /// <summary>Where an icon of <see cref="IconSize"/> pixels centred on a world position falls in the image, clipped
    /// to its edges, with the offset of the visible part inside the icon. False when the position is off the map.</summary>
    public bool TryPlaceIcon(float worldX, float worldZ, out IconPlacement placement)
    {
        placement = default;
        var texelX = (int)Math.Floor((worldX - Area.MinX) / MetersPerPixel);
        // The row is flipped because image rows run down while Z runs up, so a position at MinZ
        // lands on the last row.
        var screenY = Height - 1 - (int)Math.Floor((worldZ - Area.MinZ) / MetersPerPixel);
        // Only the icon's centre decides whether the icon is placed, so a centre just inside the
        // edge still draws the part of the icon that fits.
        if (texelX < 0 || texelX >= Width || screenY < 0 || screenY >= Height)
        {
            return false;
        }
        // For example, a centre at column 5 gives left = -11, so the placed rectangle starts at
        // column 0 and is 21 wide. The returned offset of 11 skips the icon's clipped left part.
        var left = texelX - (IconSize / 2);
        var bottom = screenY - (IconSize / 2);
        var destFromX = Math.Max(left, 0);
        var destFromY = Math.Max(bottom, 0);
        placement = new IconPlacement(
            new PixelRect(X: destFromX, Y: destFromY, Width: Math.Min(left + IconSize, Width) - destFromX, Height: Math.Min(bottom + IconSize, Height) - destFromY),
            destFromX - left,
            destFromY - bottom);
        return true;
    }

    /// <summary>
    /// The whole-map picture is written as &lt;folder&gt;/&lt;seed&gt;.png, with the seed cleaned
    /// by FileName.
    /// </summary>
    public static string ImagePath(string folderSetting, string picturesFolder, string seed) =>
        Path.Combine(Folder(folderSetting, picturesFolder), FileName(seed) + ".png");

    /// <summary>The island picture of a run's export, <c>"&lt;seed&gt; island.png"</c> beside <see cref="ImagePath"/>'s
    /// whole-map export.</summary>
    public static string IslandImagePath(string folderSetting, string picturesFolder, string seed) =>
        Path.Combine(Folder(folderSetting, picturesFolder), FileName(seed) + " island.png");

    /// <summary>
    /// A blank setting falls back to a Scout subfolder of picturesFolder; otherwise the setting is
    /// used as given, after trimming.
    /// </summary>
    private static string Folder(string folderSetting, string picturesFolder) =>
        string.IsNullOrWhiteSpace(folderSetting) ? Path.Combine(picturesFolder, MyPluginInfo.PLUGIN_NAME) : folderSetting.Trim();

    /// <summary>The seed as a file name. It is free text, so anything a file name cannot hold is taken out rather than the
    /// save being refused.</summary>
    private static string FileName(string text)
    {
        var kept = new StringBuilder();
        foreach (var c in text ?? "")
        {
            // Control characters and the characters that Windows reserves in file names are
            // dropped.
            if (c >= ' ' && "<>:\"/\\|?*".IndexOf(c) < 0) kept.Append(c);
        }
        // Trailing dots and spaces are trimmed because Windows drops them from file names, and an
        // empty result, including a null seed, becomes World. For example, the seed a/b. becomes
        // ab.
        var name = kept.ToString().Trim().TrimEnd('.', ' ');
        return name.Length == 0 ? "World" : name;
    }
}
