// Stand-in for the Photon network library (PUN, Realtime and the client's event types): a client
// of the room server stand-in, which keeps the room and queues the events.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RoomServer;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup
    {
        Others,
        MasterClient
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // Hands this game the events the room server queued for it.
        public void Service()
        {
            Room.Receive(PhotonNetwork.ActorNumber, (code, content, sender) =>
                EventReceived?.Invoke(new EventData { Code = code, CustomData = content, Sender = sender }));
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        // This game's actor number in the room; 0 before it first joins.
        internal static int ActorNumber;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static bool InRoom
        {
            get { return Room.Contains(ActorNumber); }
        }

        public static bool IsMasterClient
        {
            get { return InRoom && Room.MasterClient == ActorNumber; }
        }

        public static void JoinRoom()
        {
            if (!InRoom)
            {
                ActorNumber = Room.Join();
            }
        }

        public static void LeaveRoom()
        {
            Room.Leave(ActorNumber);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            return Room.Send(ActorNumber, eventCode, eventContent,
                raiseEventOptions.Receivers == ReceiverGroup.MasterClient, raiseEventOptions.TargetActors);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private int viewID;

        // Setting the ID registers the view, so that Find gets it.
        public int ViewID
        {
            get { return viewID; }
            set
            {
                viewID = value;
                views[value] = this;
            }
        }

        public static PhotonView Find(int viewID)
        {
            views.TryGetValue(viewID, out PhotonView view);
            return view;
        }
    }
}
