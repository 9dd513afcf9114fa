/*
 * This test checks that loading the plugin logs its banner and puts one of its prefixes on each of
 * LoadLevel, NetworkInstantiate and OnEvent. It also checks that destroying the plugin leaves no
 * patch owned by its Guid.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Xunit;

namespace PhotonJoinFix.Tests
{
    public class PluginTests : HostTest
    {
        [Fact]
        public void AwakeInstallsEachPrefixAndOnDestroyRemovesThem()
        {
            MethodBase[] targets =
            {
                AccessTools.Method(typeof(PhotonNetwork), nameof(PhotonNetwork.LoadLevel), new[] { typeof(string) }),
                AccessTools.Method(typeof(PhotonNetwork), "NetworkInstantiate"),
                AccessTools.Method(typeof(PhotonNetwork), "OnEvent"),
            };
            Assert.Equal(1, Logged("Plugin PhotonJoinFix 1.3.1 is loaded!"));
            foreach (MethodBase target in targets)
                Assert.Contains(Harmony.GetPatchInfo(target).Prefixes, p => p.owner == Plugin.Guid);

            Unload();
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        }
    }
}
