/*
 * Keeps scene-placed PhotonViews alive when incoming network instantiations reuse their view IDs.
 * Harmony prefixes on Photon's NetworkInstantiate and OnEvent share the Preserved map. The
 * instantiation prefix skips any incoming object whose view IDs collide with a scene object and
 * records that object. The event prefix then drops destroy events aimed at a recorded ID. Entries
 * are cleared when the room changes, when their scene unloads, or on Reset.
 */
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PhotonJoinFix
{
    internal static class ClientSceneGuard
    {
        /// <summary>
        /// Event code that BeforeEvent treats as a destroy request; every other code passes
        /// through.
        /// </summary>
        private const byte DestroyEventCode = 204;

        private sealed class PreservedView
        {
            internal readonly PhotonView View;
            internal readonly int SceneHandle;
            /// <summary>
            /// Limits the ignored-destroy warning to once per preserved view.
            /// </summary>
            internal bool DestroyWarningLogged;

            internal PreservedView(PhotonView view)
            {
                View = view;
                // Recorded so ResetScene can drop the entry when that scene unloads.
                SceneHandle = view.gameObject.scene.handle;
            }
        }

        private static readonly Dictionary<int, PreservedView> Preserved =
            new Dictionary<int, PreservedView>();
        /// <summary>
        /// Room that the Preserved entries belong to; CheckRoom clears the entries when the current
        /// room differs.
        /// </summary>
        private static Room _room;

        internal static void Install(Harmony harmony)
        {
            MethodInfo spawn = AccessTools.Method(typeof(PhotonNetwork), "NetworkInstantiate",
                new Type[] { typeof(InstantiateParameters), typeof(bool), typeof(bool) });
            MethodInfo events = AccessTools.Method(typeof(PhotonNetwork), "OnEvent",
                new Type[] { typeof(EventData) });
            // Either both private Photon methods are patched or neither is: if the event patch
            // throws, the instantiation patch is removed before the exception is rethrown.
            if (spawn == null || events == null)
                throw new MissingMethodException(
                    "The required Photon instantiation/event methods were not found.");
            MethodInfo spawnPatch = AccessTools.Method(typeof(ClientSceneGuard), nameof(BeforeInstantiate));
            harmony.Patch(spawn, prefix: new HarmonyMethod(spawnPatch));
            try
            {
                harmony.Patch(events, prefix: new HarmonyMethod(typeof(ClientSceneGuard), nameof(BeforeEvent)));
            }
            catch
            {
                harmony.Unpatch(spawn, spawnPatch);
                throw;
            }
        }

        internal static void Reset()
        {
            Preserved.Clear();
            _room = null;
        }

        internal static void ResetScene(Scene scene)
        {
            if (Preserved.Count == 0)
                return;
            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws.
            var stale = new List<int>();
            foreach (KeyValuePair<int, PreservedView> pair in Preserved)
            {
                // An entry is stale if Unity reports its object as destroyed, or if the object
                // lives in the unloaded scene.
                if (pair.Value.View == null ||
                    pair.Value.SceneHandle == scene.handle)
                    stale.Add(pair.Key);
            }
            foreach (int viewID in stale)
                Preserved.Remove(viewID);
        }

        private static void CheckRoom()
        {
            Room current = PhotonNetwork.CurrentRoom;
            if (current == _room)
                return;
            Preserved.Clear();
            _room = current;
        }

        private static bool BeforeInstantiate(
            InstantiateParameters parameters, bool instantiateEvent, ref GameObject __result)
        {
            // Only instantiate-event calls that carry view IDs are checked; other calls run
            // unchanged.
            if (!instantiateEvent || parameters.viewIDs == null)
                return true;
            CheckRoom();
            bool collision = false;
            foreach (int viewID in parameters.viewIDs)
            {
                if (viewID <= 0) continue;
                PhotonView existing = PhotonNetwork.GetPhotonView(viewID);
                // A collision means the ID already belongs to a view that was not
                // runtime-instantiated, that is, one placed in a scene.
                if (existing == null || existing.isRuntimeInstantiated) continue;
                collision = true;
                // Warns only when the view is new to the map or a different object now holds the
                // same ID, so repeated spawns do not repeat the warning.
                if (!Preserved.TryGetValue(viewID, out PreservedView preserved) ||
                    preserved.View != existing)
                {
                    Preserved[viewID] = new PreservedView(existing);
                    Plugin.Log.LogWarning(
                        $"Skipped incoming '{parameters.prefabName}': view ID {viewID} belongs to " +
                        $"scene object '{existing.name}'. Preserving the scene object.");
                }
            }
            // One colliding ID skips the whole object: for view IDs [1001, 1002] where only 1002
            // belongs to a scene object, nothing is spawned and the caller receives null.
            if (!collision)
                return true;
            __result = null;
            return false;
        }

        private static bool BeforeEvent(EventData photonEvent)
        {
            if (photonEvent.Code != DestroyEventCode)
                return true;
            CheckRoom();
            // The view ID is read from key 0 of the event's Hashtable; events of another shape, or
            // for IDs that are not preserved, pass through.
            if (!(photonEvent.CustomData is Hashtable data) ||
                !(data[(byte)0] is int viewID) ||
                !Preserved.TryGetValue(viewID, out PreservedView preserved))
                return true;
            PhotonView view = PhotonNetwork.GetPhotonView(viewID);
            // If the ID now points to a different object, the entry is stale and the destroy
            // proceeds normally.
            if (view == null || view.isRuntimeInstantiated || view != preserved.View)
            {
                Preserved.Remove(viewID);
                return true;
            }
            if (!preserved.DestroyWarningLogged)
            {
                preserved.DestroyWarningLogged = true;
                Plugin.Log.LogWarning(
                    $"Ignored ambiguous destroy for colliding view ID {viewID}; " +
                    $"preserved scene object '{view.name}'.");
            }
            return false;
        }
    }
}
