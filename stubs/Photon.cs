// Stand-in for Photon PUN 2 and Photon Realtime: one client's view of its room, its message queue,
// its PhotonViews and the events it receives and sends. No server is rebuilt: the host's part sets
// the room and role, hands received events to Receive, and reads what was sent from Sent.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: the indexer gives null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ClientState
    {
        Disconnected,
        Joining,
        Joined,
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();
    }
}

namespace Photon.Pun
{
    public struct InstantiateParameters
    {
        public string prefabName;
        public int[] viewIDs;
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewID;
        internal bool playerOwned;
        internal bool remote;

        public int InstantiationId { get; set; }
        public bool isRuntimeInstantiated { get; set; }

        /// <summary>Setting the ID registers the view under it, replacing any view that held it.</summary>
        public int ViewID
        {
            get => viewID;
            set
            {
                PhotonNetwork.Unregister(this);
                viewID = value;
                PhotonNetwork.Views[value] = this;
            }
        }

        public bool IsRoomView => !playerOwned;

        /// <summary>A room view is the master client's; a player's view is its owner's.</summary>
        public bool IsMine => IsRoomView ? PhotonNetwork.IsMasterClient : !remote;

        private void OnDestroy() => PhotonNetwork.Unregister(this);
    }

    public static class PhotonNetwork
    {
        /// <summary>Photon's event codes for a network spawn and a network destroy.</summary>
        public const byte InstantiateEvent = 202, DestroyEvent = 204;
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static readonly Queue<EventData> Incoming = new Queue<EventData>();
        private static readonly List<EventData> Outgoing = new List<EventData>();
        private static bool queueRunning = true;

        /// <summary>Events that SendAllOutgoingCommands sent to the other clients.</summary>
        public static readonly List<EventData> Sent = new List<EventData>();

        public static Room CurrentRoom { get; set; }
        public static ClientState NetworkClientState { get; set; }
        public static bool IsMasterClient { get; set; }
        public static bool InRoom => CurrentRoom != null && NetworkClientState == ClientState.Joined;
        public static IEnumerable<PhotonView> PhotonViewCollection => Views.Values;

        /// <summary>While false, received events wait; they are delivered in order once it runs again.</summary>
        public static bool IsMessageQueueRunning
        {
            get => queueRunning;
            set
            {
                queueRunning = value;
                while (queueRunning && Incoming.Count > 0)
                    OnEvent(Incoming.Dequeue());
            }
        }

        public static PhotonView GetPhotonView(int viewID) => Views.TryGetValue(viewID, out PhotonView view) ? view : null;

        internal static void Unregister(PhotonView view)
        {
            if (Views.TryGetValue(view.ViewID, out PhotonView held) && ReferenceEquals(held, view))
                Views.Remove(view.ViewID);
        }

        /// <summary>Pauses the message queue, loads the scene on the next frame, then runs the queue again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLevel(string levelName)
        {
            IsMessageQueueRunning = false;
            PlayerLoop.Start(null, LoadLevelNextFrame(levelName));
        }

        private static System.Collections.IEnumerator LoadLevelNextFrame(string levelName)
        {
            yield return null;
            SceneManager.LoadScene(levelName);
            IsMessageQueueRunning = true;
        }

        /// <summary>A spawn of this client's own, with the view IDs it was given.</summary>
        public static GameObject Instantiate(string prefabName, params int[] viewIDs) =>
            NetworkInstantiate(new InstantiateParameters { prefabName = prefabName, viewIDs = viewIDs }, false, false);

        /// <summary>A spawn owned by the room, as the master client makes it.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, params int[] viewIDs) =>
            NetworkInstantiate(new InstantiateParameters { prefabName = prefabName, viewIDs = viewIDs }, true, false);

        /// <summary>Creates the prefab in the active scene with one runtime view per ID; the first is the root.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static GameObject NetworkInstantiate(InstantiateParameters parameters, bool roomObject, bool instantiateEvent)
        {
            var go = new GameObject(parameters.prefabName);
            foreach (int viewID in parameters.viewIDs)
            {
                PhotonView view = go.AddComponent<PhotonView>();
                view.isRuntimeInstantiated = true;
                view.InstantiationId = parameters.viewIDs[0];
                view.playerOwned = !roomObject;
                view.remote = instantiateEvent;
                view.ViewID = viewID;
            }
            return go;
        }

        /// <summary>Destroys the object and queues its destroy event for the other clients.</summary>
        public static void Destroy(GameObject targetGo)
        {
            Outgoing.Add(DestroyEventFor(targetGo.GetComponent<PhotonView>().ViewID));
            Object.Destroy(targetGo);
        }

        public static EventData DestroyEventFor(int viewID) =>
            new EventData { Code = DestroyEvent, CustomData = new Hashtable { [(byte)0] = viewID } };

        public static EventData InstantiateEventFor(string prefabName, params int[] viewIDs) =>
            new EventData { Code = InstantiateEvent, CustomData = new Hashtable { [(byte)0] = prefabName, [(byte)4] = viewIDs } };

        public static void SendAllOutgoingCommands()
        {
            Sent.AddRange(Outgoing);
            Outgoing.Clear();
        }

        /// <summary>Takes an event from the connection, as Photon's client does, and dispatches it when the queue runs.</summary>
        public static void Receive(EventData photonEvent)
        {
            Incoming.Enqueue(photonEvent);
            IsMessageQueueRunning = queueRunning;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnEvent(EventData photonEvent)
        {
            var data = (Hashtable)photonEvent.CustomData;
            if (photonEvent.Code == InstantiateEvent)
                NetworkInstantiate(new InstantiateParameters { prefabName = (string)data[(byte)0], viewIDs = (int[])data[(byte)4] }, false, true);
            else if (photonEvent.Code == DestroyEvent && GetPhotonView((int)data[(byte)0]) is PhotonView view)
                Object.Destroy(view.gameObject);
        }
    }
}
