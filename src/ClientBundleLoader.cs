/*
 * Holds back a guest client's Photon scene load until the map bundle containing that scene has
 * finished loading. A Harmony prefix on PhotonNetwork.LoadLevel(string) intercepts "Level_N" loads
 * while the local client is joining or in a room without being its master, pauses Photon's message
 * queue, and starts a coroutine on Runner. The coroutine asks MapBundleService for the bundle
 * nearest index N, waits for it to load, and checks that it holds the scene. It then calls
 * LoadLevel again with _resuming set, so the prefix lets that call through. At most one load is
 * pending at a time, and every failure or stale case restores the queue state captured when the
 * load was paused.
 */
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PhotonJoinFix
{
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), typeof(string))]
    internal static class ClientBundleLoader
    {
        /// <summary>
        /// Hosts the loading coroutine; while it is null, intercepted loads are refused instead of
        /// running without their bundle.
        /// </summary>
        internal static MonoBehaviour Runner;
        /// <summary>
        /// The single load being prepared, or null; it is compared by reference so a superseded
        /// coroutine cannot cancel or finish a newer load.
        /// </summary>
        private static PendingLoad _pending;
        /// <summary>
        /// True only during the resumed LoadLevel call, so the prefix passes that call through
        /// instead of intercepting it again.
        /// </summary>
        private static bool _resuming;
        /// <summary>
        /// Private field read by reflection to reach the AssetBundle held by the bundle data.
        /// </summary>
        private static readonly FieldInfo LoadedBundleField =
            AccessTools.Field(typeof(MapBundleService.MapBundleData), "m_assetBundle");

        /// <summary>
        /// Throws if the reflected field is missing or is not an AssetBundle; the plugin calls this
        /// before patching, and ContainsLoadedScene calls it before each check.
        /// </summary>
        internal static void ValidateGameBindings()
        {
            if (LoadedBundleField == null || LoadedBundleField.FieldType != typeof(AssetBundle))
                throw new MissingFieldException(
                    "MapBundleData.m_assetBundle is unavailable; cannot verify map loading safely.");
        }

        /// <summary>
        /// Snapshot of what an intercepted load depends on: its room and scene, the room's "curScn"
        /// value at interception, and whether the message queue was running before it was paused.
        /// </summary>
        private sealed class PendingLoad
        {
            internal readonly Room Room;
            internal readonly string Scene;
            internal readonly object RoomScene;
            internal readonly bool QueueWasRunning;

            internal PendingLoad(Room room, string scene)
            {
                Room = room;
                Scene = scene;
                RoomScene = room.CustomProperties["curScn"];
                QueueWasRunning = PhotonNetwork.IsMessageQueueRunning;
            }
        }

        private static bool IsJoiningOrJoinedGuest(Room room)
        {
            // True for a client that is entering or already in a room without being its master, so
            // the master's own loads are never intercepted.
            return room != null && !PhotonNetwork.IsMasterClient &&
                   (PhotonNetwork.NetworkClientState == ClientState.Joining ||
                    PhotonNetwork.NetworkClientState == ClientState.Joined);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool BeforeLoad(string levelName)
        {
            // The resumed call from the coroutine must reach Photon unchanged.
            if (_resuming)
                return true;

            Room room = PhotonNetwork.CurrentRoom;
            // A repeated request for the scene already being prepared in the same room is
            // swallowed, and the running coroutine stays in charge.
            if (_pending != null && room == _pending.Room && levelName == _pending.Scene)
                return false;

            // Any other request supersedes the pending one, and the queue is restored before the
            // new request is examined.
            Cancel();
            if (!IsJoiningOrJoinedGuest(room) || room == null ||
                !TryGetMapIndex(levelName, out int mapIndex))
                return true;
            if (Runner == null)
            {
                Plugin.Log.LogError(
                    $"Cannot prepare '{levelName}': the bundle loader is unavailable. Rejoin after restarting the game.");
                return false;
            }

            var pending = new PendingLoad(room, levelName);
            _pending = pending;
            // Incoming Photon messages are held until the load resumes or is cancelled.
            PhotonNetwork.IsMessageQueueRunning = false;
            try
            {
                Runner.StartCoroutine(LoadBundleThenResume(pending, mapIndex));
            }
            catch (Exception ex)
            {
                Fail(pending, ex.GetBaseException().Message);
            }
            // The original LoadLevel is skipped here on every path, and the coroutine calls it
            // later.
            return false;
        }

        /// <summary>
        /// Accepts only "Level_" followed by plain digits: "Level_12" gives 12, while "Level_-1",
        /// "Level_ 3" and "Level_" fail because NumberStyles.None allows no sign or whitespace.
        /// </summary>
        private static bool TryGetMapIndex(string scene, out int index)
        {
            index = -1;
            return scene != null && scene.StartsWith("Level_", StringComparison.Ordinal) &&
                   int.TryParse(
                       scene.Substring("Level_".Length),
                       NumberStyles.None,
                       CultureInfo.InvariantCulture,
                       out index) &&
                   index >= 0;
        }

        /// <summary>
        /// A pending load stays valid only while it is still the active one, the client is still a
        /// guest in the same room, and the room's "curScn" still equals the captured value.
        /// </summary>
        private static bool IsCurrent(PendingLoad pending)
        {
            return ReferenceEquals(_pending, pending) && IsJoiningOrJoinedGuest(PhotonNetwork.CurrentRoom) &&
                   PhotonNetwork.CurrentRoom == pending.Room &&
                   Equals(pending.Room.CustomProperties["curScn"], pending.RoomScene);
        }

        private static IEnumerator LoadBundleThenResume(PendingLoad pending, int index)
        {
            MapBundleService.MapBundleData bundle;
            try
            {
                var service = GameHandler.GetService<MapBundleService>();
                // A missing service leaves bundle null, which is reported the same way as a
                // missing bundle.
                bundle = service?.LoadBundlesNearestIndex(index, false);
            }
            catch (Exception ex)
            {
                Fail(pending, ex.GetBaseException().Message);
                yield break;
            }
            if (bundle == null)
            {
                Fail(pending, "No installed map bundle contains this map index.");
                yield break;
            }

            Plugin.Log.LogInfo(
                $"Preparing the map bundle for '{pending.Scene}' before Photon loads the scene.");
            // Real time keeps the 120-second limit independent of Time.timeScale; the loop polls
            // once per frame.
            float deadline = Time.realtimeSinceStartup + 120f;
            while (bundle.Loading)
            {
                // Leaving the room, a newer load or a changed "curScn" ends the wait without an
                // error message.
                if (!IsCurrent(pending))
                {
                    Cancel(pending);
                    yield break;
                }
                if (Time.realtimeSinceStartup >= deadline)
                {
                    Fail(pending, "Timed out waiting for the map bundle.");
                    yield break;
                }
                yield return null;
            }
            // Checked again because the state may have changed during the last frame of loading.
            if (!IsCurrent(pending))
            {
                Cancel(pending);
                yield break;
            }

            try
            {
                if (!ContainsLoadedScene(bundle, pending.Scene))
                {
                    Fail(pending, "The map bundle failed to load or does not contain the requested scene.");
                    yield break;
                }
            }
            catch (Exception ex)
            {
                Fail(pending, $"Could not verify the loaded map bundle: {ex.GetBaseException().Message}");
                yield break;
            }

            // Clearing _pending keeps the duplicate check from matching, and _resuming makes the
            // prefix return true at once.
            _pending = null;
            _resuming = true;
            try
            {
                Plugin.Log.LogInfo(
                    $"Map bundle ready for '{pending.Scene}'; resuming Photon scene loading.");
                PhotonNetwork.LoadLevel(pending.Scene);
            }
            catch (Exception ex)
            {
                // Only a failed resume restores the message queue here.
                PhotonNetwork.IsMessageQueueRunning = pending.QueueWasRunning;
                Plugin.Log.LogError(
                    $"Photon could not load '{pending.Scene}': {ex.GetBaseException().Message}");
            }
            finally
            {
                _resuming = false;
            }
        }

        private static bool ContainsLoadedScene(MapBundleService.MapBundleData bundle, string scene)
        {
            ValidateGameBindings();
            AssetBundle assets = LoadedBundleField.GetValue(bundle) as AssetBundle;
            if (assets == null)
                return false;
            foreach (string path in assets.GetAllScenePaths())
            {
                // Scene paths are compared by file name, so "Assets/Scenes/Level_3.unity" matches
                // "Level_3"; the match is case-sensitive.
                if (string.Equals(
                        Path.GetFileNameWithoutExtension(path), scene, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static void Fail(PendingLoad pending, string reason)
        {
            Plugin.Log.LogError(
                $"Cannot prepare '{pending.Scene}': {reason} Leave and rejoin after correcting the map-file problem.");
            Cancel(pending);
        }

        private static void Cancel(PendingLoad pending)
        {
            // Does nothing unless the given load is still the pending one, so a finished coroutine
            // cannot reset the queue over a newer load.
            if (!ReferenceEquals(_pending, pending))
                return;
            _pending = null;
            PhotonNetwork.IsMessageQueueRunning = pending.QueueWasRunning;
        }

        internal static void Cancel()
        {
            if (_pending != null)
                Cancel(_pending);
        }
    }
}
