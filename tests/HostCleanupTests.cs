/*
 * These tests check that a master client leaving "Airport" for "Level_1" destroys the room-owned
 * items lying on the ground before LoadLevel returns, and sends their destroy events at once. Held
 * items, items under a Player and player-owned spawns stay. Other departures, other destinations
 * and guests remove nothing.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PhotonJoinFix.Tests
{
    public class HostCleanupTests : HostTest
    {
        private static GameObject GroundItem(GameObject go)
        {
            go.AddComponent<Item>();
            return go;
        }

        private static GameObject RoomItem(string source)
        {
            // Becoming master and loading the source scene first puts the rope, view 11, in that
            // scene as a room object.
            PhotonNetwork.IsMasterClient = true;
            SceneManager.LoadScene(source);
            return GroundItem(PhotonNetwork.InstantiateRoomObject("Rope", 11));
        }

        [Fact]
        public void MasterRemovesGroundRoomItemsBeforeTheExpeditionLoads()
        {
            GameObject rope = RoomItem("Airport");
            GameObject lantern = GroundItem(PhotonNetwork.InstantiateRoomObject("Lantern", 12));
            lantern.GetComponent<Item>().itemState = ItemState.Held;
            lantern.GetComponent<Item>().holderCharacter = new GameObject("Scout").AddComponent<Character>();
            GameObject compass = GroundItem(PhotonNetwork.InstantiateRoomObject("Compass", 13));
            compass.parent = new GameObject("Player").AddComponent<Player>().gameObject;
            // Instantiate makes a player-owned view, which is not a room item.
            GameObject own = GroundItem(PhotonNetwork.Instantiate("Flare", 1001));

            PhotonNetwork.LoadLevel("Level_1");
            Assert.True(rope == null);
            Assert.True(lantern != null && compass != null && own != null);
            // Only the rope's destroy, for view 11, goes out, and it is already in Sent while the
            // scene is still "Airport", one frame before the level loads.
            EventData sent = Assert.Single(PhotonNetwork.Sent);
            Assert.Equal(11, ((Hashtable)sent.CustomData)[(byte)0]);
            Assert.Equal("Airport", ActiveScene);
            Assert.Equal(1, Logged("Removed 1 airport room item(s)"));

            PlayerLoop.Frame(1);
            Assert.Equal("Level_1", ActiveScene);
        }

        [Theory]
        [InlineData("Airport", "Lobby")]
        [InlineData("Shore", "Level_1")]
        public void LoadsThatAreNoDepartureRemoveNothing(string source, string destination)
        {
            GameObject rope = RoomItem(source);
            PhotonNetwork.LoadLevel(destination);
            Assert.True(rope != null);
            Assert.Empty(PhotonNetwork.Sent);
        }

        [Fact]
        public void GuestRemovesNothing()
        {
            GameObject rope = RoomItem("Airport");
            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.LoadLevel("Island");
            Assert.True(rope != null);
            Assert.Empty(PhotonNetwork.Sent);
        }
    }
}
