/*
 * Binds three settings and exposes two readings of two of them. The Local values come from this
 * player's config file. CoreEnabled and WearMultiplier prefer the value HostSettings holds under a
 * shared key and fall back to the local one. ShowDescriptions is never shared. Initialize must run
 * once before anything else; until then the getters return the bound defaults. Any later change to
 * a setting is published to the room at once.
 */
using BepInEx.Configuration;
using CharmCore.Net;

namespace CharmCore
{
    internal class ConfigurationController
    {
        private static ConfigFile ConfigFile { get; set; }

        private static ConfigEntry<bool> EnabledEntry { get; set; }
        private static ConfigEntry<float> WearMultiplierEntry { get; set; }
        private static ConfigEntry<bool> ShowDescriptionsEntry { get; set; }

        internal const string EnabledKey        = "core.enabled";
        internal const string WearMultiplierKey = "core.wear";

        internal static bool ShowDescriptions   => ShowDescriptionsEntry?.Value ?? true;

        /// <summary>
        /// Before Initialize the entries are null, so these give true and 1, the same values as the
        /// defaults bound below.
        /// </summary>
        internal static bool LocalCoreEnabled   => EnabledEntry?.Value ?? true;
        internal static float LocalWearMultiplier => WearMultiplierEntry?.Value ?? 1f;

        /// <summary>
        /// The local value is passed in as the fallback, so a player with no host value simply uses
        /// their own file.
        /// </summary>
        internal static bool CoreEnabled        => HostSettings.GetBool(EnabledKey, LocalCoreEnabled);
        internal static float WearMultiplier    => HostSettings.GetFloat(WearMultiplierKey, LocalWearMultiplier);

        internal static void Initialize(ConfigFile config)
        {
            ConfigFile = config;
            
            EnabledEntry = ConfigFile.Bind(
                "General",
                "Enabled",
                true,
                "Turn all charms on or off. The host's choice applies to everyone.");

            // BepInEx clamps values outside the range to its nearest end, so a file value of 20
            // reads as 10 and 0 reads as 0.1.
            WearMultiplierEntry = ConfigFile.Bind(
                "General",
                "WearMultiplier",
                1f,
                new ConfigDescription(
                    "Scales how fast every charm wears its valuable down: 0.5 halves it, 2 doubles it. The host's choice applies to everyone.",
                    new AcceptableValueRange<float>(0.1f, 10f)));

            ShowDescriptionsEntry = ConfigFile.Bind(
                "General",
                "ShowDescriptions",
                true,
                "Show the name of a charm and what it does while you hold its valuable. Local setting: it only changes your own screen.");

            // Settings changing should land in the room at once, not whenever
            // the game next starts a level.
            ConfigFile.SettingChanged += (_, _) => HostSettings.Publish();
            // Saving right after binding writes any missing entries to the file with their
            // defaults.
            ConfigFile.Save();
        }

        internal static void Reload()
        {
            // Reload picks up edits made on disk, and Save writes them back. Both are skipped if
            // Initialize never ran.
            ConfigFile?.Reload();
            ConfigFile?.Save();
        }
    }
}
