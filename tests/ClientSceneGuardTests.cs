/*
 * These tests check a guest's handling of a received spawn that reuses the view ID of an object
 * placed in the scene. Such a spawn is skipped with one log line, and later destroy events for
 * that ID are ignored so the scene object stays. Clashes with runtime views, local spawns, a room
 * change and a scene unload all leave Photon's normal behaviour in place.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PhotonJoinFix.Tests
{
    public class ClientSceneGuardTests : HostTest
    {
        private static PhotonView SceneView(int viewID)
        {
            PhotonView view = new GameObject("Campfire").AddComponent<PhotonView>();
            view.ViewID = viewID;
            return view;
        }

        private static void RemoteSpawn(string prefab, params int[] viewIDs) =>
            PhotonNetwork.Receive(PhotonNetwork.InstantiateEventFor(prefab, viewIDs));

        private static void RemoteDestroy(int viewID) => PhotonNetwork.Receive(PhotonNetwork.DestroyEventFor(viewID));

        [Fact]
        public void ClashingSpawnIsSkippedAndItsDestroyIgnored()
        {
            PhotonView campfire = SceneView(5);
            RemoteSpawn("NetBackpack", 5, 1001);
            // The repeated spawn and, below, the repeated destroy check that each kind of message
            // is logged once per view ID, not once per event.
            RemoteSpawn("NetBackpack", 5, 1001);
            Assert.Same(campfire, PhotonNetwork.GetPhotonView(5));
            Assert.Null(PhotonNetwork.GetPhotonView(1001));
            Assert.Equal(1, Logged("Skipped incoming 'NetBackpack': view ID 5"));

            RemoteDestroy(5);
            RemoteDestroy(5);
            Assert.True(campfire != null);
            Assert.Equal(1, Logged("Ignored ambiguous destroy for colliding view ID 5"));
        }

        [Fact]
        public void SpawnsClashingWithNoSceneObjectGoAhead()
        {
            RemoteSpawn("NetBackpack", 1001);
            // The stub's ViewID setter lets the later view take the ID, so "NetRope" holds 1001
            // and the destroy removes it.
            RemoteSpawn("NetRope", 1001);
            Assert.Equal("NetRope", PhotonNetwork.GetPhotonView(1001).name);
            RemoteDestroy(1001);
            Assert.Null(PhotonNetwork.GetPhotonView(1001));
        }

        [Fact]
        public void LocalSpawnIsLeftAlone()
        {
            SceneView(5);
            PhotonNetwork.Instantiate("Lantern", 5);
            Assert.True(PhotonNetwork.GetPhotonView(5).isRuntimeInstantiated);
            Assert.Equal(0, Logged("Skipped incoming"));
        }

        [Fact]
        public void InAnotherRoomTheDestroyGoesAhead()
        {
            PhotonView campfire = SceneView(5);
            RemoteSpawn("NetBackpack", 5);
            // After the room is replaced, the recorded clash no longer applies, and the destroy
            // removes the campfire.
            PhotonNetwork.CurrentRoom = new Room();
            RemoteDestroy(5);
            Assert.True(campfire == null);
        }

        [Fact]
        public void AfterTheSceneUnloadsTheIdIsFreeAgain()
        {
            SceneView(5);
            RemoteSpawn("NetBackpack", 5);
            // Loading "Next" destroys the campfire. The next spawn with view 5 then has no scene
            // object to clash with and registers as a runtime view.
            SceneManager.LoadScene("Next");
            RemoteSpawn("NetBackpack", 5);
            Assert.True(PhotonNetwork.GetPhotonView(5).isRuntimeInstantiated);
            RemoteDestroy(5);
            Assert.Null(PhotonNetwork.GetPhotonView(5));
        }
    }
}
