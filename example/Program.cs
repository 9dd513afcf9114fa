// The host's part, played on the stand-ins in stubs/: BepInEx loads the plugin, then the game and
// Photon go through each job. Lines starting "game:" say what the game sees.
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using PhotonJoinFix;
using UnityEngine;
using UnityEngine.SceneManagement;

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();

void Say(string what) => Console.WriteLine($"game: {what}");
string State() =>
    $"scene '{SceneManager.GetActiveScene().name}', message queue {(PhotonNetwork.IsMessageQueueRunning ? "running" : "paused")}";

// Job 2: a guest joins a room whose scene is Level_3; Photon syncs the scene.
var room = new Room();
room.CustomProperties["curScn"] = "Level_3";
PhotonNetwork.CurrentRoom = room;
PhotonNetwork.NetworkClientState = ClientState.Joined;
GameHandler.GetService<MapBundleService>().Installed.Add(
    new MapBundleService.MapBundleData(3, "Assets/Maps/Level_3.unity"));
Say($"guest joined the room; Photon calls LoadLevel(\"Level_3\") from {State()}");
PhotonNetwork.LoadLevel("Level_3");
Say($"right after: {State()}");
PlayerLoop.Frame(10);
Say($"after 10 frames: {State()}");

// Job 3: a remote spawn takes the view ID of an object placed in the scene.
var campfire = new GameObject("Campfire");
campfire.AddComponent<PhotonView>().ViewID = 5;
Say("scene object 'Campfire' has view 5; a remote spawn of 'NetBackpack' with views 5 and 1001 arrives");
PhotonNetwork.Receive(PhotonNetwork.InstantiateEventFor("NetBackpack", 5, 1001));
Say($"view 5 belongs to '{PhotonNetwork.GetPhotonView(5).name}', view 1001 is {(PhotonNetwork.GetPhotonView(1001) == null ? "free" : "taken")}");
PhotonNetwork.Receive(PhotonNetwork.DestroyEventFor(5));
Say($"after a destroy event for view 5, 'Campfire' {(campfire == null ? "is gone" : "stands")}");

// Job 4: the master leaves the airport with room items on the floor.
PhotonNetwork.IsMasterClient = true;
SceneManager.LoadScene("Airport");
GameObject RoomItem(string name, int viewID)
{
    GameObject go = PhotonNetwork.InstantiateRoomObject(name, viewID);
    go.AddComponent<Item>();
    return go;
}
GameObject[] items = { RoomItem("Rope", 11), RoomItem("Lantern", 12), RoomItem("Compass", 13) };
items[1].GetComponent<Item>().itemState = ItemState.Held;
items[1].GetComponent<Item>().holderCharacter = new GameObject("Scout").AddComponent<Character>();
items[2].parent = new GameObject("Player").AddComponent<Player>().gameObject;
Say("in 'Airport': 'Rope' on the ground, 'Lantern' held by a Character, 'Compass' on the ground under a Player");
PhotonNetwork.LoadLevel("Level_1");
foreach (GameObject item in items)
    Say($"'{item.name}' {(item == null ? "removed" : "kept")}");
foreach (var sent in PhotonNetwork.Sent)
    Say($"event sent: code {sent.Code}, view {((ExitGames.Client.Photon.Hashtable)sent.CustomData)[(byte)0]}, from {State()}");
PlayerLoop.Frame(2);
Say($"after 2 frames: {State()}");

UnityEngine.Object.Destroy(manager);
int left = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
Say($"plugin destroyed; its patches left: {left}");
