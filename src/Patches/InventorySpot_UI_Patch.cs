using HarmonyLib;
using CharmCore.Ui;

namespace CharmCore.Patches
{
    /// UpdateUI runs for every spot, occupied or not, so the slot view goes on there.
    [HarmonyPatch(typeof(InventorySpot), "UpdateUI")]
    internal static class InventorySpot_UI_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(InventorySpot __instance)
        {
            // Returns the existing view if there is one, so repeated UI updates add at most one.
            CharmSlotView.GetOrAdd(__instance);
        }
    }
}
