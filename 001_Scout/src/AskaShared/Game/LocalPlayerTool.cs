/*
 * Attaches registered tool objects to the local player each time a world's player spawns. Register
 * stores each request and, on its first call, hooks Unity's scene-loaded event. Each scene load
 * then finds the PlayerManager and subscribes to its spawn event once. On spawn, the local
 * character is recorded and each registration gets its own child GameObject with its components; a
 * registration is skipped when a child of that name already exists. Errors are caught at each
 * step, and only the first one in a session is logged.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio;
using SSSGame;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace AskaShared.Game;

/// <summary>
/// Attaches host objects carrying a mod's components to the local player, once per world.
///
/// The player does not exist when a plugin starts, so the tools wait for PlayerManager's spawn event and attach once
/// the player exists. Each registration becomes its own named child of the player, placed at its local offset.
/// </summary>
public static class LocalPlayerTool
{
    /// <summary>
    /// If this scene loads without a PlayerManager, it is reported as an error; other scenes
    /// without one are passed over silently.
    /// </summary>
    private const string WorldScene = "StreamingWorld";

    private static readonly List<Registration> Registrations = new();
    /// <summary>
    /// These are the instance IDs of PlayerManagers that already have a spawn listener, so a
    /// manager found on several scene loads still gets only one listener.
    /// </summary>
    private static readonly HashSet<int> SubscribedManagers = new();
    /// <summary>
    /// One flag is shared by every registration and every failure path, so once one failure is
    /// logged, all later failures in the session stay silent.
    /// </summary>
    private static bool _failureLogged;

    /// <summary>The character the tools were last attached to, or null before any local player has spawned.</summary>
    public static Character LocalCharacter { get; private set; }

    /// <summary>
    /// Registers components to be attached to the local player, on a child object of the given name at the given
    /// local offset.
    /// </summary>
    /// <param name="localPosition">The child's offset from the player root.</param>
    /// <param name="components">Behaviours to attach, in order.</param>
    public static void Register(
        ManualLogSource log,
        string objectName,
        Vector3 localPosition,
        params Type[] components)
    {
        if (log == null)
        {
            throw new ArgumentNullException(nameof(log));
        }

        // A duplicate name is refused: its child would not be missing (Attach's Find returns it) but its components would -
        // AddComponent does not re-run on an existing object - and the bundle would lose a tool with no diagnostic.
        if (string.IsNullOrEmpty(objectName) || Registrations.Exists(r => r.ObjectName == objectName))
        {
            throw new ArgumentException("objectName is required and must be unique to this mod.", nameof(objectName));
        }

        // The scene hook is added only with the first registration, so it is never added twice. A
        // registration made after the world scene has already loaded misses that load.
        if (Registrations.Count == 0)
        {
            // The managed handler is converted to an IL2CPP UnityAction so the game's event can
            // call it.
            SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(
                (Action<Scene, LoadSceneMode>)OnSceneLoaded);
        }

        // A null components array becomes empty, so the host object is still created, with no
        // components.
        Registrations.Add(new Registration
        {
            Log = log,
            ObjectName = objectName,
            LocalPosition = localPosition,
            Components = components ?? Array.Empty<Type>(),
        });
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        try
        {
            if (!GameManagers.TryGet<PlayerManager>(out var manager) || manager == null)
            {
                if (scene.name == WorldScene)
                {
                    // Registrations[0] always exists here because this handler is hooked only
                    // after the first registration, and its logger speaks for all of them.
                    Registrations[0].Log.LogError(
                        $"No PlayerManager when the world scene '{WorldScene}' loaded; "
                        + $"the player tools {ObjectNames()} will not attach in this world.");
                }

                return;
            }

            // The same PlayerManager can be found on a later scene load; it is subscribed to only once.
            if (!SubscribedManagers.Add(manager.GetInstanceID()))
            {
                return;
            }

            // The lambda captures this manager, so OnPlayerSpawned reads the player from the
            // manager that fired.
            manager.OnPlayerSpawned.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => OnPlayerSpawned(manager))));
        }
        catch (Exception ex)
        {
            LogFailureOnce(Registrations[0].Log, $"subscribing to the player spawn event threw - the player tools {ObjectNames()} may not attach", ex);
        }
    }

    private static void OnPlayerSpawned(PlayerManager manager)
    {
        Character character;
        try
        {
            // A missing player or character is turned into an exception so that it goes through
            // the same one-time failure log.
            character = manager.LocalPlayer?.playerCharacter;
            if (character == null)
            {
                throw new InvalidOperationException(
                    "PlayerManager.OnPlayerSpawned fired with no local player character.");
            }

            // The character is recorded before attaching, so LocalCharacter is set even if every
            // attach then fails.
            LocalCharacter = character;
        }
        catch (Exception ex)
        {
            LogFailureOnce(Registrations[0].Log, $"reading the local character threw - the player tools {ObjectNames()} did not attach", ex);
            return;
        }

        // Each registration is attached inside its own try block, so one failure does not stop the
        // others.
        foreach (var registration in Registrations)
        {
            try
            {
                Attach(character, registration);
            }
            catch (Exception ex)
            {
                LogFailureOnce(registration.Log, $"{registration.ObjectName}: attaching to the local player threw - it will do nothing in this world", ex);
            }
        }
    }

    private static void Attach(Character character, Registration registration)
    {
        var root = character.gameObject.transform;
        // Find checks only direct children by name, which is why object names must be unique
        // across all registrations.
        if (root.Find(registration.ObjectName) != null)
        {
            // A host that is already attached is left alone, so re-entry cannot add a second one.
            return;
        }

        var host = new GameObject(registration.ObjectName);
        // Passing false keeps the world position from being preserved, so the offset set next is
        // relative to the player root.
        host.transform.SetParent(root, false);
        host.transform.localPosition = registration.LocalPosition;
        foreach (var component in registration.Components)
        {
            // Each managed type is mapped to its IL2CPP type for AddComponent, and components are
            // added in registration order.
            host.AddComponent(Il2CppType.From(component));
        }

        registration.Log.LogInfo($"{registration.ObjectName} attached to local player '{character.gameObject.name}'.");
    }

    private static void LogFailureOnce(ManualLogSource log, string message, Exception ex)
    {
        if (_failureLogged)
        {
            return;
        }

        _failureLogged = true;
        log.LogError($"{message}; reported once per session: {ex}");
    }

    /// <summary>
    /// Builds a quoted, comma-separated list of names for error messages, for example 'A', 'B'.
    /// </summary>
    private static string ObjectNames()
    {
        var names = new string[Registrations.Count];
        for (var i = 0; i < names.Length; i++)
        {
            names[i] = $"'{Registrations[i].ObjectName}'";
        }

        return string.Join(", ", names);
    }

    private sealed class Registration
    {
        public ManualLogSource Log;
        public string ObjectName;
        public Vector3 LocalPosition;
        public Type[] Components;
    }
}
