using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace CharmCore.Net
{
    /// Receives charm-core's own room events.
    internal sealed class CharmRoomEvents : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        /// <summary>
        /// Settings are published again whenever the host changes.
        /// </summary>
        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            // The new host speaks for the room from here on.
            HostSettings.Publish();
        }

        public void OnEvent(EventData photonEvent)
        {
            // Every event goes to both receivers. Each one ignores codes that are not its own.
            HostRequests.Receive(photonEvent);
            ChargeEvents.Receive(photonEvent);
        }
    }
}
