using HarmonyLib;
using Photon.Pun;
using CharmCore.Net;
using UnityEngine;

namespace CharmCore.Patches
{
    /// Handles break level -77 itself: the value is still lost, and the object is only
    /// destroyed once it drops below 15% of its original value. Every other level goes to
    /// the game's own method.
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "BreakRPC")]
    internal static class PhysGrabObjectImpactDetector_BreakRPC_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(PhysGrabObjectImpactDetector __instance,
            float valueLost, int breakLevel, bool _loseValue, PhotonMessageInfo _info)
        {
            // -77 is charm-core's own break level. Everything else goes to the game unchanged.
            if (breakLevel != CharmWear.QuietBreakLevel)
            {
                // Not charm-core's business: back to the game's own method untouched.
                return true;
            }

            // A call that fails the master check is dropped entirely. The game's method does not
            // run for it either.
            if (!SemiFunc.MasterOnlyRPC(_info))
            {
                return false;
            }

            ValuableObject valuable = __instance.valuableObject;
            if (_loseValue && valuable != null)
            {
                // For example: original 1000, current 160, loss 20. The value drops to 140, which
                // is below 150, so the object is destroyed.
                valuable.dollarValueCurrent -= valueLost;
                if (valuable.dollarValueCurrent < valuable.dollarValueOriginal * 0.15f
                    && !SemiFunc.RunIsTutorial())
                {
                    __instance.DestroyObject(true, false);
                }
            }

            // Level -77 always skips the game's method.
            return false;
        }
    }
}
