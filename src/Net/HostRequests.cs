/*
 * Carries a charm's named action and its arguments to the master, which passes them to
 * HandleHostRequest. In singleplayer or on the master, Send calls the handler at once with the
 * local avatar. Any other client raises a reliable Photon event, addressed to the master, that
 * holds the charm id, the action and the arguments. Receive checks the payload's shape, finds the
 * charm by id and the sender's avatar, and acts only when the charm and the core are both enabled
 * and that avatar carries the charm.
 */
using CharmCore.Api;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CharmCore.Net
{
    // Requests from charms to the master, which checks the sender's charm
    // and pocket before acting.
    internal static class HostRequests
    {
        internal const byte EventCode = 183;

        internal static void Send(Charm charm, string action, object[] args)
        {
            // With no local avatar, nothing is handled and nothing is sent.
            if (!SemiFunc.IsMultiplayer() || PhotonNetwork.IsMasterClient)
            {
                var own = PlayerAvatar.instance;
                if (own != null)
                {
                    charm.HandleHostRequest(own, action, args);
                }
                return;
            }
            var content = new object[] { charm.Id, action, args };
            PhotonNetwork.RaiseEvent(
                EventCode, content, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }

        internal static void Receive(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode || !PhotonNetwork.IsMasterClient)
            {
                return;
            }
            var content = photonEvent.CustomData as object[];
            // A payload must be an array of at least three items whose first two are strings;
            // anything else is dropped.
            if (content == null || content.Length < 3
                || !(content[0] is string) || !(content[1] is string))
            {
                return;
            }
            var id = (string)content[0];
            var action = (string)content[1];
            // A missing or non-array argument slot becomes an empty array, so the handler always
            // gets a non-null array.
            var args = content[2] as object[] ?? new object[0];

            Charm charm = null;
            foreach (var candidate in CharmsApi.All)
            {
                if (candidate.Id == id)
                {
                    charm = candidate;
                    break;
                }
            }
            // The sender is matched by Photon actor number against each avatar's view owner.
            var avatar = AvatarOf(photonEvent.Sender);
            if (charm == null || avatar == null
                || !charm.IsEnabled || !ConfigurationController.CoreEnabled
                || CharmsApi.FirstCarried(avatar, charm) == null)
            {
                return;
            }
            charm.HandleHostRequest(avatar, action, args);
        }

        // Finds the avatar through the game's director list, keyed by owner.
        private static PlayerAvatar AvatarOf(int actorNumber)
        {
            foreach (var avatar in GameDirector.instance.PlayerList)
            {
                if (avatar != null && avatar.photonView != null
                    && avatar.photonView.OwnerActorNr == actorNumber)
                {
                    return avatar;
                }
            }
            return null;
        }
    }
}
