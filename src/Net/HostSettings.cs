using CharmCore.Api;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CharmCore.Net
{
    // The host overrides everyone else: the room's custom properties carry
    // the master client's values, and a peer reads them only while it is
    // not the master.
    internal static class HostSettings
    {
        private static bool UseHostValues
        {
            // The master, and anyone outside a room, reads its own local values.
            get { return PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient; }
        }

        internal static void Publish()
        {
            // Only the host publishes, and only while in a room.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            // These keys must match the ones the getters are asked for.
            var values = new Hashtable
            {
                { ConfigurationController.EnabledKey, ConfigurationController.LocalCoreEnabled },
                { ConfigurationController.WearMultiplierKey, ConfigurationController.LocalWearMultiplier },
            };
            foreach (var charm in CharmsApi.All)
            {
                values[charm.EnabledKey] = charm.LocalEnabled;
                values[charm.WearKey] = charm.LocalWearPercent;
                // With no local cooldown the key is cleared, and peers fall back to their own
                // value.
                if (charm.LocalCooldownSeconds.HasValue)
                {
                    values[charm.CooldownKey] = charm.LocalCooldownSeconds.Value;
                }
                else
                {
                    // A null value removes the room's earlier key.
                    values[charm.CooldownKey] = null;
                }
                foreach (var setting in charm.Settings)
                {
                    values[setting.Key] = setting.LocalValue;
                }
            }
            PhotonNetwork.CurrentRoom.SetCustomProperties(values);
        }

        internal static bool GetBool(string key, bool local)
        {
            object value;
            if (UseHostValues
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out value)
                && value is bool)
            {
                return (bool)value;
            }
            return local;
        }

        internal static float GetFloat(string key, float local)
        {
            object value;
            if (UseHostValues
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out value)
                && value is float)
            {
                return (float)value;
            }
            return local;
        }
    }
}
