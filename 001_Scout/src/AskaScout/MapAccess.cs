/*
 * Tries three places for the world data map in turn and reports which one supplied it through
 * source, or returns null with "none". The active WorldGenerator comes first, then the horizon
 * controller's field, then every loaded WorldGenerator, including inactive ones. Any exception
 * along the way counts as no map from that place.
 */
using SandSailorStudio.WorldGen;
using SSSGame;
using UnityEngine;

namespace AskaScout;

/// <summary>Resolves the live game WorldDataMap without scanning streamed WorldTiles.</summary>
internal static class MapAccess
{
    public static WorldDataMap? Resolve(out string source)
    {
        WorldDataMap? map = FromGenerator(UnityEngine.Object.FindObjectOfType<WorldGenerator>());
        if (map != null)
        {
            source = "WorldGenerator.GetDataMap";
            return map;
        }

        WorldHorizonController? horizon = UnityEngine.Object.FindObjectOfType<WorldHorizonController>();
        if (horizon != null)
        {
            try
            {
                // Reading the field through the interop layer is guarded, so a failure moves on to
                // the next place.
                map = horizon._worldMap;
            }
            catch
            {
                map = null;
            }

            if (map != null)
            {
                source = "WorldHorizonController._worldMap";
                return map;
            }
        }

        try
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<WorldGenerator> all = Resources.FindObjectsOfTypeAll<WorldGenerator>();
            for (int i = 0; i < all.Length; i++)
            {
                map = FromGenerator(all[i]);
                if (map != null)
                {
                    source = "WorldGenerator(all)";
                    return map;
                }
            }
        }
        catch
        {
        }

        source = "none";
        return null;
    }

    private static WorldDataMap? FromGenerator(WorldGenerator? gen)
    {
        if (gen == null)
        {
            return null;
        }

        WorldDataMap? map = null;
        try
        {
            // GetDataMap is tried first; if it throws or returns null, the _worldDataMap field is
            // used instead.
            map = gen.GetDataMap();
        }
        catch
        {
            map = null;
        }

        if (map == null)
        {
            try
            {
                map = gen._worldDataMap;
            }
            catch
            {
                map = null;
            }
        }

        return map;
    }
}
