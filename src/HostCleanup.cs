/*
 * Before the master client leaves an airport scene for an expedition level, destroys the
 * room-owned items lying loose on the ground there. A lowest-priority Harmony prefix on
 * PhotonNetwork.LoadLevel(string) acts only when no earlier prefix has suppressed the call. Errors
 * during cleanup are logged without stopping the load.
 */
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace PhotonJoinFix
{
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), typeof(string))]
    internal static class HostCleanup
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void BeforeLoad(string levelName, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix, such as the client bundle loader's,
            // has skipped the load.
            if (!__runOriginal || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;

            Scene source = SceneManager.GetActiveScene();
            if (!IsAirportDeparture(source.name, levelName))
                return;

            try
            {
                RemoveAirportItems(source);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Airport item cleanup could not finish: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches by substring: ("Airport", "Level_0") and ("Airport", "Island") are departures,
        /// while a null name or a destination with neither marker is not.
        /// </summary>
        internal static bool IsAirportDeparture(string source, string destination)
        {
            return source != null && source.IndexOf("Airport", StringComparison.Ordinal) >= 0 &&
                   destination != null && (destination.IndexOf("Island", StringComparison.Ordinal) >= 0 ||
                                           destination.IndexOf("Level_", StringComparison.Ordinal) >= 0);
        }

        private static void RemoveAirportItems(Scene airport)
        {
            Room startingRoom = PhotonNetwork.CurrentRoom;
            var roots = new List<PhotonView>();
            var seen = new HashSet<int>();
            // Roots are collected before anything is destroyed so the view collection is not
            // changed while it is being enumerated; the seen set allows one lookup per
            // InstantiationId, which views of one instantiated object share.
            foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
            {
                if (view == null || !view.isRuntimeInstantiated || !view.IsRoomView ||
                    view.InstantiationId <= 0 || !seen.Add(view.InstantiationId))
                    continue;
                // The root is the view whose ViewID equals the InstantiationId, as
                // IsCleanupCandidate requires.
                PhotonView root = PhotonNetwork.GetPhotonView(view.InstantiationId);
                if (IsCleanupCandidate(root, airport))
                    roots.Add(root);
            }

            int removed = 0;
            foreach (PhotonView root in roots)
            {
                // Stops once the client is no longer master of the same room or the airport is no
                // longer the active scene.
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient ||
                    PhotonNetwork.CurrentRoom != startingRoom ||
                    SceneManager.GetActiveScene() != airport)
                    break;
                // Checked again because an earlier destroy may already have removed or changed
                // this object.
                if (!IsCleanupCandidate(root, airport))
                    continue;
                int viewID = root.ViewID;
                string name = root.gameObject.name;
                try
                {
                    PhotonNetwork.Destroy(root.gameObject);
                    // Counted only if the view is really gone afterwards.
                    if (PhotonNetwork.GetPhotonView(viewID) == null)
                        removed++;
                    else
                        Plugin.Log.LogWarning($"Airport item '{name}' (view {viewID}) was not removed.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(
                        $"Could not remove airport item '{name}' (view {viewID}): {ex.Message}");
                }
            }
            if (roots.Count > 0 && PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom == startingRoom)
            {
                // Flushes the queued destroy operations before LoadLevel proceeds.
                PhotonNetwork.SendAllOutgoingCommands();
                Plugin.Log.LogInfo(
                    $"Removed {removed} airport room item(s) and their cached spawn events before expedition load.");
            }
        }

        /// <summary>
        /// A candidate is a registered, runtime-instantiated room root owned by this client in the
        /// airport scene, whose Item is on the ground, is neither held nor worn, and has no
        /// Character or Player above it.
        /// </summary>
        private static bool IsCleanupCandidate(PhotonView root, Scene airport)
        {
            if (root == null || !root.isRuntimeInstantiated || !root.IsRoomView || !root.IsMine ||
                root.InstantiationId <= 0 || root.ViewID != root.InstantiationId ||
                PhotonNetwork.GetPhotonView(root.ViewID) != root ||
                root.gameObject.scene != airport)
                return false;

            Item item = root.GetComponent<Item>();
            return item != null && item.itemState == ItemState.Ground &&
                   item.holderCharacter == null && item.wearerCharacter == null &&
                   root.GetComponentInParent<Character>() == null &&
                   root.GetComponentInParent<Player>() == null;
        }
    }
}
