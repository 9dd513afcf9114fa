/*
 * Each test class derives from HostTest, which resets the static stub state, captures console
 * output and adds a fresh Plugin. Disposing the test unloads the plugin and runs leftover
 * coroutines.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using PhotonJoinFix;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Photon's, Unity's and Harmony's state is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotonJoinFix.Tests
{
    /// <summary>Each test starts on a fresh scene as a guest joined to a room, with the plugin loaded as BepInEx loads it.</summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// ManualLogSource writes to the console, so Logged reads the plugin's messages from this
        /// writer.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly GameObject manager;
        protected readonly Room Room = new Room();

        protected HostTest()
        {
            // Console output is redirected before the plugin is added, so its load message lands
            // in the log.
            Console.SetOut(log);
            SceneManager.LoadScene("Start");
            // A previous test may have left the queue paused during a held load.
            PhotonNetwork.IsMessageQueueRunning = true;
            PhotonNetwork.CurrentRoom = Room;
            PhotonNetwork.NetworkClientState = ClientState.Joined;
            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.Sent.Clear();
            Bundles.Installed.Clear();
            manager = new GameObject("BepInEx_Manager");
            // Without this, the "Start" or level loads in the tests would destroy the manager and
            // with it the plugin.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
        }

        protected static MapBundleService Bundles => GameHandler.GetService<MapBundleService>();

        protected static string ActiveScene => SceneManager.GetActiveScene().name;

        /// <summary>
        /// Counts the log lines that contain the text, so a message written twice counts 2.
        /// </summary>
        protected int Logged(string text) => log.ToString().Split('\n').Count(line => line.Contains(text));

        protected void Unload() => UnityEngine.Object.Destroy(manager);

        public void Dispose()
        {
            Unload();
            // Coroutines started with no owner, such as bundle loads and LoadLevel's next-frame
            // step, outlive the plugin. Running ten frames finishes them here instead of inside
            // the next test.
            PlayerLoop.Frame(10);
            Console.SetOut(console);
        }
    }
}
