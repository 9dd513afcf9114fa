/*
 * These tests check how a guest's PhotonNetwork.LoadLevel behaves when the requested scene is the
 * room's "curScn". The load is held with the message queue paused until the nearest installed map
 * bundle has finished loading, and then the scene loads. If there is no bundle, the bundle lacks
 * the scene, the room's scene changes, or the plugin is unloaded while waiting, the load is
 * refused. A refusal logs a reason, leaves the client in "Start" and runs the queue again. A
 * master client, or a scene that is not the room's, loads on the next frame as usual.
 */
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PhotonJoinFix.Tests
{
    public class ClientBundleLoaderTests : HostTest
    {
        public ClientBundleLoaderTests()
        {
            // Every request below for "Level_3" matches the room's scene, so it takes the waiting
            // path unless the client is the master.
            Room.CustomProperties["curScn"] = "Level_3";
        }

        private void AssertRefused(string reason)
        {
            // Ten frames is well past the stub bundle's three-frame load and LoadLevel's one-frame
            // delay, so whatever was pending has already finished or been dropped.
            PlayerLoop.Frame(10);
            Assert.Equal(1, Logged(reason));
            Assert.True(PhotonNetwork.IsMessageQueueRunning);
            Assert.Equal("Start", ActiveScene);
        }

        [Fact]
        public void GuestWaitsForTheBundleThenLoadsTheScene()
        {
            Bundles.Installed.Add(new MapBundleService.MapBundleData(3, "Assets/Maps/Level_3.unity"));
            PhotonNetwork.LoadLevel("Level_3");
            PhotonNetwork.LoadLevel("Level_3");
            // Plain LoadLevel would already be in "Level_3" after one frame. The stub bundle needs
            // three frames, so two frames still show "Start" with the queue paused.
            PlayerLoop.Frame(2);
            Assert.Equal("Start", ActiveScene);
            Assert.False(PhotonNetwork.IsMessageQueueRunning);

            PlayerLoop.Frame(10);
            Assert.Equal("Level_3", ActiveScene);
            Assert.True(PhotonNetwork.IsMessageQueueRunning);
            Assert.Equal(1, Logged("Preparing the map bundle for 'Level_3'"));
        }

        [Fact]
        public void NoInstalledBundleRefusesTheLoad()
        {
            PhotonNetwork.LoadLevel("Level_3");
            AssertRefused("No installed map bundle contains this map index.");
        }

        [Fact]
        public void NearestBundleWithoutTheSceneRefusesTheLoad()
        {
            // Index 2 is the only installed bundle and so the nearest one, but its scene paths
            // hold only Level_2.
            Bundles.Installed.Add(new MapBundleService.MapBundleData(2, "Assets/Maps/Level_2.unity"));
            PhotonNetwork.LoadLevel("Level_3");
            AssertRefused("does not contain the requested scene");
        }

        [Fact]
        public void RoomSceneChangeWhileWaitingCancelsTheLoad()
        {
            Bundles.Installed.Add(new MapBundleService.MapBundleData(3, "Assets/Maps/Level_3.unity"));
            PhotonNetwork.LoadLevel("Level_3");
            // The room moves on before the bundle is ready, so the held load must be dropped, not
            // resumed.
            Room.CustomProperties["curScn"] = "Level_4";
            AssertRefused("Preparing the map bundle");
            Assert.Equal(0, Logged("resuming Photon scene loading"));
        }

        [Fact]
        public void UnloadingThePluginWhileWaitingRestoresTheQueue()
        {
            Bundles.Installed.Add(new MapBundleService.MapBundleData(3, "Assets/Maps/Level_3.unity"));
            PhotonNetwork.LoadLevel("Level_3");
            Unload();
            AssertRefused("Preparing the map bundle");
        }

        [Theory]
        [InlineData(true, "Level_3")]
        [InlineData(false, "Level_x")]
        public void MasterOrOtherScenesLoadAtOnce(bool master, string scene)
        {
            PhotonNetwork.IsMasterClient = master;
            PhotonNetwork.LoadLevel(scene);
            PlayerLoop.Frame(1);
            Assert.Equal(scene, ActiveScene);
            Assert.Equal(0, Logged("map bundle"));
        }
    }
}
