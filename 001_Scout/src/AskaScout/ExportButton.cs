/*
 * Keeps one Save button on the map screen in step with whether export is allowed, and starts the
 * world export when it is clicked. Opened records the map, and Refresh either finds the button
 * left from an earlier open or clones the game's own button into the controls row. Refresh also
 * runs whenever the map-reveal setting changes. The button shows only while Allowed holds, and the
 * click checks Allowed again before it calls WorldExport.Start with the open map. Closed clears
 * the map, so a setting change while the screen is shut does nothing.
 */
using System;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SandSailorStudio.Localization;
using SSSGame;
using SSSGame.Localization;
using SSSGame.Network;
using SSSGame.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AskaScout;

/// <summary>
/// Adds a Save button to the map screen, cloned from the game's own button, that starts the world export.
/// </summary>
internal static class ExportButton
{
    private const string CloneName = "Scout_SaveButton";

    // The row controls hang off, and the button whose component and art the clone takes.
    private const string RowPath = "Controls";
    private const string SourcePath = "TooltipGroup/MapIconTabPage/OpenMapButton";

    // A key the game already localizes, so the clone carries its own label without a string of ours.
    private const string SaveKey = "common.save";

    // The one listener, converted once.
    private static UnityAction? _click;
    /// <summary>
    /// Set by Opened and cleared by Closed; Refresh and OnClick do nothing while it is null.
    /// </summary>
    private static MapMenu? _map;
    /// <summary>
    /// Kept once found, so later Allowed calls skip the scene search; while no session exists,
    /// every call searches again.
    /// </summary>
    private static NetworkSession? _session;
    /// <summary>
    /// Keeps the missing-path warning to one per session, because Create is retried on every
    /// Refresh that finds no clone.
    /// </summary>
    private static bool _missingLogged;

    internal static void Init()
    {
        // Subscribed once; each change refreshes the button on the currently open map, if there is
        // one.
        ScoutConfig.MapReveal.SettingChanged += OnMapRevealChanged;
    }

    private static void OnMapRevealChanged(object sender, EventArgs e)
    {
        Refresh();
    }

    /// <summary>Called when the map screen opens — the moment the button becomes findable.</summary>
    internal static void Opened(MapMenu map)
    {
        _map = map;
        Refresh();
    }

    internal static void Closed()
    {
        _map = null;
    }

    /// <summary>Host-only, and only where the player can see the whole Land map.</summary>
    internal static bool Allowed()
    {
        if (!MapReveal.ShowsAllLand)
        {
            return false;
        }

        if (_session == null)
        {
            _session = UnityEngine.Object.FindObjectOfType<NetworkSession>();
        }

        // Only the session's master is allowed, so clients never see the button.
        return _session != null && _session.isMaster;
    }

    private static void Refresh()
    {
        // Refresh runs from the config event and from the map opening, so an error is logged here
        // instead of escaping into those callers.
        try
        {
            RefreshButton();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[scout] the map's Save button could not be set up: {e}");
        }
    }

    private static void RefreshButton()
    {
        MapMenu? map = _map;
        if (map == null)
        {
            return;
        }

        // Find comes first, so reopening the map reuses the existing clone instead of adding a
        // second one.
        GameObject? go = Find(map) ?? Create(map);
        if (go == null)
        {
            return;
        }

        bool on = Allowed();
        if (go.activeSelf != on)
        {
            go.SetActive(on);
        }

        // The label is set on every refresh because Create removes the localizer copied from the
        // source button.
        TMP_Text? label = go.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = LocalizationManager.Instance.Loc(SaveKey, false);
        }
    }

    /// <summary>The clone itself, whether we made it this session or a previous one did.</summary>
    private static GameObject? Find(MapMenu map)
    {
        Transform? row = map.transform.Find($"{RowPath}/{CloneName}");
        return row == null ? null : row.gameObject;
    }

    /// <summary>
    /// Copies the game's own button rather than building one, so its sprite, colours, label position
    /// and size come along.
    /// </summary>
    private static GameObject? Create(MapMenu map)
    {
        Transform? row = map.transform.Find(RowPath);
        Transform? source = map.transform.Find(SourcePath);
        if (row == null || source == null)
        {
            if (!_missingLogged)
            {
                Plugin.Log.LogWarning($"[scout] the map has no {(row == null ? RowPath : SourcePath)}; the Save button is not added.");
            }

            _missingLogged = true;
            return null;
        }

        // Instantiating with the row as parent places the clone among the row's other controls.
        GameObject go = UnityEngine.Object.Instantiate(source.gameObject, row);
        go.name = CloneName;

        // The label's own localizer and the game's highlight handling stay with the original button.
        foreach (LocalizedText text in go.GetComponentsInChildren<LocalizedText>(true))
        {
            UnityEngine.Object.DestroyImmediate(text);
        }

        foreach (SubSelectable subSelectable in go.GetComponentsInChildren<SubSelectable>(true))
        {
            UnityEngine.Object.DestroyImmediate(subSelectable);
        }

        Button button = go.GetComponent<Button>();

        // Switch off the listeners set up in the editor as well as the runtime ones, so the clone only runs ours.
        UnityEventBase persistent = button.onClick;
        // RemoveAllListeners clears only listeners added from code, so the ones serialized on the
        // source are switched off one at a time.
        for (int i = 0; i < persistent.GetPersistentEventCount(); i++)
        {
            persistent.SetPersistentListenerState(i, UnityEventCallState.Off);
        }

        button.onClick.RemoveAllListeners();

        // The IL2CPP delegate is converted once and reused for every clone made in this session.
        _click ??= DelegateSupport.ConvertDelegate<UnityAction>(new Action(OnClick));
        button.onClick.AddListener(_click);

        return go;
    }

    private static void OnClick()
    {
        try
        {
            // Only when the export is allowed right now.
            if (_map != null && Allowed())
            {
                WorldExport.Start(_map);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[scout] world export failed to start: {e}");
        }
    }
}
