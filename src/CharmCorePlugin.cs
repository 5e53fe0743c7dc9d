/*
 * Starts the mod when its plugin object wakes. Awake keeps the logger for static use, detaches and
 * hides its own game object, binds the config, requires a Pockets slot value under this plugin's
 * GUID, adds the tracker, room-event and info-view components, and finally applies every Harmony
 * patch in the assembly. Unpatch removes those patches again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using CharmCore.Api;
using CharmCore.Net;
using CharmCore.Ui;
using Pockets.Api;
using UnityEngine;

namespace CharmCore
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.miderix.Pockets")]
    public class CharmCorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.miderix.CharmCore";
        public const string PluginName = "CharmCore";
        public const string PluginVersion = "1.0.0";

        internal Harmony Harmony { get; set;}

        internal static ManualLogSource Logger { get; private set; }

        private void Awake()
        {
            Logger = base.Logger;

            // The object is unparented and flagged HideAndDontSave so the components added below
            // stay alive across scene loads.
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // This runs before the components and patches are added, because they read
            // ConfigurationController.
            ConfigurationController.Initialize(Config);

            PocketsApi.RequireSlotValue(PluginGuid);

            gameObject.AddComponent<CharmTracker>();
            gameObject.AddComponent<CharmRoomEvents>();
            gameObject.AddComponent<CharmInfoView>();

            Harmony = new Harmony(Info.Metadata.GUID);
            // Patching comes last, so a patched game method never runs before the config and
            // components exist.
            Harmony.PatchAll();
            Logger.LogInfo($"CharmCore {PluginVersion} loaded!");
        }

        internal void Unpatch()
        {
            // The null-conditional makes this a no-op if it is called before Awake.
            Harmony?.UnpatchAll(Harmony.Id);
        }
    }
}
