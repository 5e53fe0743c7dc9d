/*
 * On level starts only, rereads the config file, clears tracked charms, publishes host settings
 * built from the fresh values, and then starts the debug spawn, in that order.
 */
using HarmonyLib;
using CharmCore.Net;

namespace CharmCore.Patches
{
    [HarmonyPatch(typeof(EnemyDirector), "Start")]
    internal static class EnemyDirector_Start_Patch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            ConfigurationController.Reload();
            CharmTracker.Clear();
            HostSettings.Publish();
            CharmTracker.StartDebugSpawn();
        }
    }
}
