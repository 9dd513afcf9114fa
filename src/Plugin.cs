/*
 * Loads as a BepInEx plugin and installs the host cleanup, the client scene guard and the client
 * bundle loader through one Harmony instance. Each one is installed in its own try block, so a
 * failure disables only that protection and turns the final message into a warning. OnDestroy
 * undoes the setup by cancelling any pending bundle load, removing every patch made under this
 * plugin's id, and clearing the guard's state.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Linq;
using UnityEngine.SceneManagement;

namespace PhotonJoinFix
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Solvatec.PhotonJoinFix";
        public const string Name = "PhotonJoinFix";
        public const string Version = "1.3.1";
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // The plugin's own MonoBehaviour runs the bundle loader's coroutines.
            ClientBundleLoader.Runner = this;
            _harmony = new Harmony(Guid);
            bool healthy = true;
            try
            {
                _harmony.CreateClassProcessor(typeof(HostCleanup)).Patch();
            }
            catch (Exception ex)
            {
                healthy = false;
                Log.LogError($"Host cleanup could not be installed: {ex.GetBaseException().Message}");
            }
            try
            {
                ClientSceneGuard.Install(_harmony);
            }
            catch (Exception ex)
            {
                healthy = false;
                Log.LogError($"Client scene protection could not be installed: {ex.GetBaseException().Message}");
            }
            try
            {
                // The reflected field is checked before patching, so the loader is not installed
                // when it could not verify scenes.
                ClientBundleLoader.ValidateGameBindings();
                _harmony.CreateClassProcessor(typeof(ClientBundleLoader)).Patch();

                var loadLevel = AccessTools.Method(
                    typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), new[] { typeof(string) });
                var expected = AccessTools.Method(
                    typeof(ClientBundleLoader), "BeforeLoad");
                // Confirms that this plugin's BeforeLoad prefix is actually attached to
                // LoadLevel(string), and treats its absence as an installation failure.
                var patchInfo = Harmony.GetPatchInfo(loadLevel);
                if (patchInfo == null || !patchInfo.Prefixes.Any(p =>
                        p.owner == Guid && p.PatchMethod == expected))
                    throw new InvalidOperationException(
                        "The bundle-loading prefix is absent from PhotonNetwork.LoadLevel(string).");
            }
            catch (Exception ex)
            {
                healthy = false;
                Log.LogError(
                    $"Client map bundle loading protection could not be installed: {ex.GetBaseException().Message}");
            }
            // Subscribed whatever the installation results, so preserved views are pruned when
            // scenes unload.
            SceneManager.sceneUnloaded += ClientSceneGuard.ResetScene;
            if (healthy)
                Log.LogMessage($"Plugin {Name} {Version} is loaded!");
            else
                Log.LogWarning(
                    $"Plugin {Name} {Version} loaded with incomplete protections. See the installation errors above.");
        }

        private void OnDestroy()
        {
            SceneManager.sceneUnloaded -= ClientSceneGuard.ResetScene;
            // Cancelling restores the message queue if a load is still paused.
            ClientBundleLoader.Cancel();
            ClientBundleLoader.Runner = null;
            _harmony?.UnpatchSelf();
            ClientSceneGuard.Reset();
        }
    }
}
