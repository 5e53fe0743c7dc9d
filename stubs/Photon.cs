// Stand-in for Photon PUN, the game's networking, which can't be had here: one process's view of a
// room. Events and RPCs reach this client's handlers when it is among their receivers, and every
// one sent is kept, so that the game's part can hand it to another role as if it came from afar.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }

    public class SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        // Merges the given properties into the room's. A null value removes its key.
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null)
                {
                    CustomProperties.Remove(pair.Key);
                }
                else
                {
                    CustomProperties[pair.Key] = pair.Value;
                }
            }
            return true;
        }
    }

    public enum ReceiverGroup
    {
        Others,
        All,
        MasterClient,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender)
        {
            Sender = sender;
        }

        public Player Sender { get; }
    }

    // An event as it was raised, with whom it was for.
    public sealed class SentEvent
    {
        internal SentEvent(EventData data, ReceiverGroup receivers)
        {
            Data = data;
            Receivers = receivers;
        }

        public EventData Data { get; }
        public ReceiverGroup Receivers { get; }
    }

    // An RPC as it was sent; Deliver runs it on this client as if it came from its sender.
    public sealed class SentRpc
    {
        internal SentRpc(PhotonView view, string methodName, RpcTarget target, object[] parameters, Player sender)
        {
            View = view;
            MethodName = methodName;
            Target = target;
            Parameters = parameters;
            Sender = sender;
        }

        public PhotonView View { get; }
        public string MethodName { get; }
        public RpcTarget Target { get; }
        public object[] Parameters { get; }
        public Player Sender { get; }

        public void Deliver()
        {
            View.Invoke(MethodName, Parameters, Sender);
        }
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> CallbackTargets = new List<object>();
        private static Player masterClient;
        private static int lastViewId = 1000;

        public static bool InRoom { get; set; }
        public static Player LocalPlayer { get; set; } = new Player(1);
        public static Room CurrentRoom { get; set; } = new Room();
        public static List<SentEvent> SentEvents { get; } = new List<SentEvent>();
        public static List<SentRpc> SentRpcs { get; } = new List<SentRpc>();

        // Setting a new master tells every callback target.
        public static Player MasterClient
        {
            get { return masterClient; }
            set
            {
                masterClient = value;
                foreach (var target in CallbackTargets.OfType<MonoBehaviourPunCallbacks>().ToList())
                {
                    target.OnMasterClientSwitched(value);
                }
            }
        }

        public static bool IsMasterClient
        {
            get { return InRoom && masterClient != null && masterClient.ActorNumber == LocalPlayer.ActorNumber; }
        }

        public static void AddCallbackTarget(object target)
        {
            CallbackTargets.Add(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            CallbackTargets.Remove(target);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions)
        {
            var data = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            SentEvents.Add(new SentEvent(data, raiseEventOptions.Receivers));
            if (raiseEventOptions.Receivers == ReceiverGroup.All
                || (raiseEventOptions.Receivers == ReceiverGroup.MasterClient && IsMasterClient))
            {
                Deliver(data);
            }
            return true;
        }

        // Hands an event to this client's handlers; its Sender says who raised it.
        public static void Deliver(EventData photonEvent)
        {
            foreach (var target in CallbackTargets.OfType<IOnEventCallback>().ToList())
            {
                target.OnEvent(photonEvent);
            }
        }

        // Creates a room object from the prefab that Resources holds under that name.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            var prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                return null;
            }
            var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var view = instance.GetComponent<PhotonView>();
            if (view != null)
            {
                view.ViewID = ++lastViewId;
                view.OwnerActorNr = 0;
            }
            return instance;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public int OwnerActorNr;

        private List<MonoBehaviour> rpcTargets;

        public bool IsMine
        {
            get { return !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber; }
        }

        public static PhotonView Find(int viewID)
        {
            return UnityEngine.Object.FindObjectsOfType<PhotonView>().FirstOrDefault(view => view.ViewID == viewID);
        }

        // The behaviours whose RPC methods this view calls are taken once and kept until refreshed.
        public void RefreshRpcMonoBehaviourCache()
        {
            rpcTargets = gameObject.components.OfType<MonoBehaviour>().ToList();
        }

        // Runs at once when this client is among the targets, and is kept in SentRpcs either way.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var sent = new SentRpc(this, methodName, target, parameters, PhotonNetwork.LocalPlayer);
            PhotonNetwork.SentRpcs.Add(sent);
            if (!PhotonNetwork.InRoom || target == RpcTarget.All
                || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient))
            {
                sent.Deliver();
            }
        }

        // Calls the [PunRPC] method of that name, adding the message info when it asks for one.
        internal void Invoke(string methodName, object[] parameters, Player sender)
        {
            if (rpcTargets == null)
            {
                RefreshRpcMonoBehaviourCache();
            }
            foreach (var behaviour in rpcTargets)
            {
                var method = behaviour.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || method.GetCustomAttribute<PunRPC>() == null)
                {
                    continue;
                }
                var arguments = parameters;
                var declared = method.GetParameters();
                if (declared.Length == parameters.Length + 1 && declared[^1].ParameterType == typeof(PhotonMessageInfo))
                {
                    arguments = parameters.Append(new PhotonMessageInfo(sender)).ToArray();
                }
                method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView
        {
            get { return GetComponent<PhotonView>(); }
        }
    }

    // Adds itself as a callback target while enabled.
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }
    }
}
