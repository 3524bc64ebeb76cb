// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one client's view of a room.
// The game's network server can't be had: the host or a test sets the room state, reads what was sent,
// and delivers events as the server would.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    public static class PhotonNetwork
    {
        private static readonly List<IOnEventCallback> Targets = new List<IOnEventCallback>();

        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Room CurrentRoom { get; set; }
        public static Player LocalPlayer { get; set; }

        /// <summary>Everything sent with RaiseEvent, in order.</summary>
        public static List<RaisedEvent> Sent { get; } = new List<RaisedEvent>();

        public static void AddCallbackTarget(object target)
        {
            if (target is IOnEventCallback cb && !Targets.Contains(cb)) Targets.Add(cb);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Sent.Add(new RaisedEvent(eventCode, eventContent, raiseEventOptions, sendOptions));
            return InRoom;
        }

        /// <summary>Stand-in for the server: hands an event to every registered callback target.</summary>
        public static void Deliver(EventData photonEvent)
        {
            foreach (IOnEventCallback target in Targets.ToArray()) target.OnEvent(photonEvent);
        }

        /// <summary>Makes the named item of the game's ItemDatabase at that spot, with a PhotonView; null for an unknown name.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool roomObject)
        {
            ItemDatabase db = SingletonAsset<ItemDatabase>.Instance;
            if (db == null) return null;
            foreach (Item item in db.itemLookup.Values)
            {
                if (item == null || item.gameObject.name != prefabName) continue;
                var go = new GameObject(prefabName);
                go.transform.SetPositionAndRotation(position, rotation);
                go.AddComponent<PhotonView>();
                return go;
            }
            return null;
        }
    }

    public sealed class RaisedEvent
    {
        public RaisedEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            Code = code;
            Content = content;
            Options = options;
            SendOptions = sendOptions;
        }

        public byte Code { get; }
        public object Content { get; }
        public RaiseEventOptions Options { get; }
        public SendOptions SendOptions { get; }
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>Every RPC called on this view.</summary>
        public List<(string method, RpcTarget target, object[] parameters)> Calls { get; } = new List<(string, RpcTarget, object[])>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => Calls.Add((methodName, target, parameters));
    }
}

namespace Photon.Realtime
{
    public sealed class Room
    {
        public string Name { get; set; }
        public int PlayerCount { get; set; }
    }

    public sealed class Player
    {
        public int ActorNumber { get; set; }
        public string NickName { get; set; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public int[] TargetActors { get; set; }
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
