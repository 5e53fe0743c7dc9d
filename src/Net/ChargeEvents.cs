using CharmCore.Api;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace CharmCore.Net
{
    /// <summary>
    /// Sent by the host in a multiplayer game to every other player, naming a charm and
    /// the view of its valuable; each receiver spends the charge of that valuable.
    /// </summary>
    internal static class ChargeEvents
    {
        /// <summary>
        /// Sender and receiver must use the same code, and no other custom event in the room may
        /// use it.
        /// </summary>
        internal const byte EventCode = 184;

        internal static void Broadcast(Charm charm, ValuableObject valuable)
        {
            // Only the host sends. In a single-player game there is no one to tell.
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient)
            {
                return;
            }

            PhotonView view = valuable.GetComponent<PhotonView>();
            // A view ID of 0 is unassigned, so receivers could not find the valuable.
            if (view == null || view.ViewID == 0)
            {
                return;
            }

            // The payload is [charm id, view id]. Receivers only read the view id.
            object[] content = { charm.Id, view.ViewID };
            PhotonNetwork.RaiseEvent(EventCode, content,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        internal static void Receive(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode)
            {
                return;
            }

            // Only the host spends charges for the room.
            Player master = PhotonNetwork.MasterClient;
            // Events from anyone but the current host are ignored.
            if (master == null || photonEvent.Sender != master.ActorNumber)
            {
                return;
            }

            object[] values = photonEvent.CustomData as object[];
            // Anything but an array of at least two entries, with an int in the second, is
            // ignored.
            if (values == null || values.Length < 2 || !(values[1] is int))
            {
                return;
            }

            PhotonView view = values.Length > 1
                ? PhotonView.Find((int)values[1])
                : null;

            ValuableObject valuable = view != null ? view.GetComponent<ValuableObject>() : null;
            // A view that is missing on this client, or that is not a valuable, is ignored.
            if (valuable != null)
            {
                CharmTracker.SpendCharge(valuable);
            }
        }
    }
}
