/*
 * Binds the add-on's map and discovery settings to a BepInEx config file and serves the current
 * distance multipliers to the scanner. Init must run first: it reads the file's unbound (orphaned)
 * entries, works out migrated values for moved or renamed keys, binds every setting, writes the
 * migrated values over the loaded ones, and then drops retired keys. Each distance multiplier is
 * cached by name in a dictionary that change events keep current. The marker and cave lookups
 * build their settings from that cache on every call.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace AskaScout;

internal static class ScoutConfig
{
    public const string SectionDiscovery = "Discovery";
    public const string SectionMap = "Map";

    public enum MapRevealMode
    {
        Off,
        AroundDiscoveries,
        WholeMap,
    }

    public static ConfigEntry<MapRevealMode> MapReveal;
    public static ConfigEntry<float> RevealRadius;
    public static ConfigEntry<string> ExportFolder;
    public static ConfigEntry<bool> ExportWorldMap;
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<float> GlobalMultiplier;
    public static ConfigEntry<bool> ShowDiscoveryNotifications;
    public static ConfigEntry<float> UnmappedFallback;

    const float ReleaseScanIntervalSeconds = 2f;

    static readonly Dictionary<string, float> _distances = new Dictionary<string, float>();
    static readonly HashSet<string> _loggedUnmapped = new HashSet<string>();

    /// <summary>
    /// Fixed at two seconds; it is exposed as a property, but no setting changes it.
    /// </summary>
    public static float ScanIntervalSeconds => ReleaseScanIntervalSeconds;

    public static void Init(ConfigFile cfg)
    {
        // The orphans are read before any Bind call, because BepInEx takes a key's saved text out
        // of the orphan set once that key is bound; after binding, Kept and Orphan would no longer
        // find it.
        var orphans = OrphanedEntries(cfg);
        var globalKey = Core.ConfigMigration.GlobalMultiplier;
        float oldGlobal = Core.ConfigMigration.OldGlobal(
            Orphan(orphans, globalKey.Section, globalKey.Key));

        var migrated = new Dictionary<string, float>();
        // For each known distance entry, the helper is told whether the entry's own key is still
        // present, and it is given a lookup for old keys and the old global value. Only entries
        // that yield a float are stored, by name, for BindDistance to apply.
        foreach (var entry in Core.DistanceRule.Entries)
            if (Core.ConfigMigration.EntryValue(
                    entry,
                    Kept(orphans, entry.Section.ToString(), entry.Name),
                    (section, key) => Orphan(orphans, section, key),
                    oldGlobal) is float v)
                migrated[entry.Name] = v;
        var unmappedKey = Core.ConfigMigration.OldUnmappedFallback;
        float? oldUnmapped = Core.ConfigMigration.MovedValue(
            Orphan(orphans, unmappedKey.Section, unmappedKey.Key),
            Kept(orphans, SectionDiscovery, "UnmappedFallback"),
            oldGlobal);

        MapReveal = cfg.Bind(SectionMap, "MapReveal", MapRevealMode.Off,
            "What the map shows of places you have not explored. Off = the map as you explored it. "
            + "WholeMap = all land. AroundDiscoveries = the land within RevealRadius of every area and cave you have discovered. "
            + "The reveal only changes what the map draws: it discovers nothing and is not saved.");

        RevealRadius = cfg.Bind(SectionMap, "RevealRadius", 150f,
            new ConfigDescription(
                "Meters of land the map shows around each discovered area and cave when MapReveal = AroundDiscoveries.",
                null, "config:min=25;max=1000;step=25"));

        ExportFolder = cfg.Bind(SectionMap, "ExportFolder", "",
            "Folder the map's Save button writes its images to. Empty = your Pictures folder, in a Scout folder. "
            + "The Save button shows on the map when MapReveal = WholeMap, for the host or in solo play.");

        ExportWorldMap = cfg.Bind(SectionMap, "ExportWorldMap", false,
            "When true, the map's Save button also saves an image of the whole world, 4096 pixels wide, beside the image of your start island.");

        Enabled = cfg.Bind(SectionDiscovery, "Enabled", true,
            "Master on/off for the discovery-distance scanner.");
        GlobalMultiplier = cfg.Bind(SectionDiscovery, "GlobalMultiplier", 2.0f,
            "Distance multiplier on the vanilla discovery radius for every distance setting left at Default. 1.0 = vanilla; 2.0 = twice as far.");
        ShowDiscoveryNotifications = cfg.Bind(SectionDiscovery, "ShowDiscoveryNotifications", true,
            "Let the game show its normal 'area discovered' feedback when this mod reveals an AOI.");
        UnmappedFallback = cfg.Bind(SectionDiscovery, "UnmappedFallback", 1.0f,
            new ConfigDescription(
                "Distance multiplier for any AOI marker Scout does not know. 1.0 = vanilla; "
                + "Default uses GlobalMultiplier. Unknown markers are logged once so they can be added.",
                null, "config:min=0;max=10;step=0.25;zero=Default"));
        // A migrated value overwrites whatever Bind loaded, so the old setting's value carries
        // over into the new key.
        if (oldUnmapped is float old) UnmappedFallback.Value = old;

        var categories = new[] {
            Core.DistanceSection.Landmarks, Core.DistanceSection.Animals, Core.DistanceSection.Threats };
        // Only entries in these three sections get a config key and a cache slot.
        foreach (var category in categories)
            foreach (var entry in Core.DistanceRule.EntriesIn(category))
                BindDistance(cfg, entry, migrated);
        bool removed = false;
        // Orphans is null when reflection failed; in that case no retired key can be removed.
        if (orphans != null)
        {
            foreach (var key in Core.ConfigMigration.RetiredKeys())
                removed |= orphans.Remove(new ConfigDefinition(key.Section, key.Key));
        }
        if (removed) cfg.Save();
    }

    static Dictionary<ConfigDefinition, string> OrphanedEntries(ConfigFile cfg)
    {
        // The property is looked up by reflection, public or not. If it is missing, the cast
        // yields null, Orphan returns null and Kept returns false, so nothing is migrated.
        var orphans = typeof(ConfigFile)
            .GetProperty("OrphanedEntries", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
        if (orphans == null)
            Plugin.Log.LogWarning("[scout] ConfigFile.OrphanedEntries not found; old config keys are not migrated.");
        return orphans;
    }

    static string Orphan(Dictionary<ConfigDefinition, string> orphans, string section, string key) =>
        orphans is not null && orphans.TryGetValue(new ConfigDefinition(section, key), out var value)
            ? value : null;

    static bool Kept(Dictionary<ConfigDefinition, string> orphans, string section, string key) =>
        orphans is not null && orphans.ContainsKey(new ConfigDefinition(section, key));

    /// <summary>
    /// Binds one distance key, applies any migrated value for it and seeds the cache that Settings
    /// reads.
    /// </summary>
    static void BindDistance(ConfigFile cfg, Core.DistanceEntry entry, Dictionary<string, float> migrated)
    {
        var description = entry.Name == "Caves"
            ? "Caves: distance multiplier. Caves have no vanilla discovery radius, so this scales a fixed ~60m base "
              + "(2.5 = ~150m). Default uses GlobalMultiplier."
            : entry.EnglishName + ": distance multiplier on the vanilla discovery radius. 1.0 = vanilla; Default uses GlobalMultiplier.";
        var bound = cfg.Bind(entry.Section.ToString(), entry.Name, entry.DefaultValue, new ConfigDescription(
            description, null, Core.DistanceRule.ConfigTag(entry)));
        // This runs after Bind, so a value from an old key replaces the default or the stored
        // value.
        if (migrated.TryGetValue(entry.Name, out var old)) bound.Value = old;
        var name = entry.Name;
        _distances[name] = bound.Value;
        // The handler keeps the cache in step with edits made while the game runs. The name is
        // copied into a local before the lambda so the handler keeps it.
        bound.SettingChanged += (_, _) => _distances[name] = bound.Value;
    }

    /// <summary>
    /// A new settings object is built on every lookup, so a lookup always sees the latest global,
    /// fallback and per-entry values.
    /// </summary>
    static Core.DistanceSettings Settings() =>
        new Core.DistanceSettings(_distances, UnmappedFallback.Value, GlobalMultiplier.Value);

    public static float GetMultiplierForMarker(string markerKey)
    {
        var mapped = Core.DistanceRule.MarkerMultiplier(markerKey, Settings(), out var unmapped);
        // HashSet.Add returns false for a repeat, so each unknown marker is logged once per
        // session. A null key is stored and logged as "<null>".
        if (unmapped && _loggedUnmapped.Add(markerKey ?? "<null>"))
            Plugin.Log.LogInfo($"[scout] unmapped marker '{markerKey ?? "<null>"}' -> UnmappedFallback ({UnmappedFallback.Value}).");
        return mapped;
    }

    public static float GetCaveMultiplier() => Core.DistanceRule.CaveMultiplier(Settings());
}
