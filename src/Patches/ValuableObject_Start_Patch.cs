using HarmonyLib;
using Photon.Pun;
using CharmCore.Net;
using UnityEngine;

namespace CharmCore.Patches
{
    /// <summary>
    /// Puts a <see cref="CharmWear"/> on anything that is a valuable as it starts.
    /// </summary>
    [HarmonyPatch(typeof(ValuableObject), "Start")]
    internal static class ValuableObject_Start_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ValuableObject __instance)
        {
            // A valuable that already has a CharmWear is left alone, so it never gets a second
            // one.
            if (__instance.GetComponent<CharmWear>() != null)
            {
                return;
            }

            __instance.gameObject.AddComponent<CharmWear>();

            PhotonView view = __instance.GetComponent<PhotonView>();
            if (view != null)
            {
                // The PhotonView caches its RPC targets. The refresh lets it find the CharmWear
                // that was just added.
                view.RefreshRpcMonoBehaviourCache();
            }
        }
    }
}
