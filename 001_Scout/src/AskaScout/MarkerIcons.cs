/*
 * Gives map exports the marker icons and frame colours the game uses. Copy renders the sprite's
 * part of its texture into a temporary render texture, reads the pixels back and tints them with
 * the marker's colour. MapFrame and PrefabColors read frame colours from materials and prefabs, as
 * 8-bit channels. Load and Save keep one PNG per item, named after it, in the cache folder.
 */
using System;
using System.IO;
using AskaScout.Core;
using Bep = BepInEx;
using Il2CppInterop.Runtime;
using SandSailorStudio.Inventory;
using Unity.Collections;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaScout;

// Marker icons as the game draws them, so a map image can show the same
// symbols. Icons are copied out of the game's sprites and cached on disk.
internal static class MarkerIcons
{
    // Kept between runs in BepInEx's cache folder, one file per marker item.
    internal static string CacheFolder => Path.Combine(Bep.Paths.CachePath, "Scout", "icons");

    /// <summary>
    /// Items that share a name share one cache file.
    /// </summary>
    internal static string CachePath(ItemInfo info) =>
        Path.Combine(CacheFolder, info.name + ".png");

    // The pixels behind an icon, copied from its sprite's part of the texture and
    // formatted with the marker's colour.
    internal static unsafe RgbaImage? Copy(ItemInfo info)
    {
        var sprite = info.icon;
        if (sprite == null) return null;
        var texture = sprite.texture;
        var area = sprite.textureRect;
        // Rounded and kept at least 1 pixel, so a 0.4 wide rect still gives a 1 pixel copy.
        int copyWidth = Mathf.Max(1, Mathf.RoundToInt(area.width));
        int copyHeight = Mathf.Max(1, Mathf.RoundToInt(area.height));
        var rect = RenderTexture.GetTemporary(copyWidth, copyHeight, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var sheet = new Texture2D(copyWidth, copyHeight, TextureFormat.RGBA32, false);
        var active = RenderTexture.active;
        try
        {
            // Scale and offset pick the sprite out of its texture. A 32 × 32 sprite at (64,128) in
            // a 256 × 256 texture gives scale 0.125 and offset (0.25, 0.5).
            Graphics.Blit(texture, rect,
                new Vector2(area.width / texture.width, area.height / texture.height),
                new Vector2(area.x / texture.width, area.y / texture.height));
            RenderTexture.active = rect;
            // ReadPixels reads from the active render texture, which is why rect is made active
            // first.
            sheet.ReadPixels(new Rect(0, 0, copyWidth, copyHeight), 0, 0, false);
            var bytes = sheet.GetRawTextureData<byte>();
            // Items that aren't markers are tinted white.
            var tint = info.TryCast<MarkerInfo>()?.markerColor ?? Color.white;
            // Four bytes per RGBA32 pixel give a row stride of copyWidth × 4.
            return IconImage.FromReadback(
                new ReadOnlySpan<byte>(bytes.m_Buffer, bytes.m_Length),
                copyWidth * 4, copyWidth, copyHeight,
                (tint.r, tint.g, tint.b, tint.a));
        }
        finally
        {
            // The previous render target is restored and the temporaries freed even if the copy
            // throws.
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(rect);
            UnityEngine.Object.Destroy(sheet);
        }
    }

    // The fill and border every custom marker on the map is drawn with, read out of
    // the shared map icon prefab's own material.
    internal static FrameStyle? MapFrame(SSSGame.UI.MapMenu map)
    {
        var material = map.MapIconPrefab?.icon?.material;
        // Returns null if the prefab's material lacks the frame's mask property.
        if (material == null || !material.HasProperty("_MaskRadius")) return null;
        return new FrameStyle(Bytes(material.GetColor("_BackgroundColor")),
            Bytes(material.GetColor("_BorderColor")),
            material.GetFloat("_MaskRadius"), material.GetFloat("_BorderRadius"),
            material.GetFloat("_BorderSmoothStep"));
    }

    // The background and border colours of the objective marker on the item's prefab,
    // if it has one.
    internal static ((byte, byte, byte, byte) Background, (byte, byte, byte, byte) Border)? PrefabColors(
        ItemInfo info)
    {
        var objective = info.spawnObject == null ? null
            : info.spawnObject.GetComponentInChildren<WorldObjectiveMarker>(true);
        if (objective == null) return null;
        return (Bytes(objective.backgroundColor), Bytes(objective.borderColor));
    }

    // A colour as 8-bit channels.
    private static (byte, byte, byte, byte) Bytes(Color color)
    {
        Color32 c = (Color32)color;
        return (c.r, c.g, c.b, c.a);
    }

    // What was last saved into the cache for this marker, if there is one. An
    // unreadable file is reported, and the icon is copied from the game instead.
    internal static RgbaImage? Load(ItemInfo info, out bool unreadable)
    {
        unreadable = false;
        string path = CachePath(info);
        if (!System.IO.File.Exists(path)) return null;
        // Only bad PNG data is caught; other file errors reach the caller.
        try { return PngDecoder.Decode(System.IO.File.ReadAllBytes(path)); }
        catch (InvalidDataException error)
        {
            unreadable = true;
            Plugin.Log.LogWarning(
                $"[scout] marker icon cache file {path} is unreadable ({error.Message}); the icon is copied from the game instead.");
            return null;
        }
    }

    internal static void Save(ItemInfo info, RgbaImage icon)
    {
        System.IO.Directory.CreateDirectory(CacheFolder);
        // FileMode.Create overwrites any earlier icon for this item.
        using var stream = new System.IO.FileStream(CachePath(info), System.IO.FileMode.Create,
            System.IO.FileAccess.Write);
        PngEncoder.Write(stream, BandedImage.Single(icon.Pixels, icon.Width, icon.Height), default);
    }
}
