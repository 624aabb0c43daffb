// Stand-in for Photon's room server: the one room that every player's game in the process joins.
// Its public surface has only plain types, so each game's copy of the network stand-in can use it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoomServer
{
    public static class Room
    {
        // Actors in the order they joined; the first is the master client.
        private static readonly List<int> actors = new List<int>();
        private static readonly Dictionary<int, Queue<(byte Code, object Content, int Sender)>> queues =
            new Dictionary<int, Queue<(byte Code, object Content, int Sender)>>();
        private static int lastActor;

        public static int MasterClient
        {
            get { return actors.Count > 0 ? actors[0] : 0; }
        }

        // Actor numbers start at 1 and are never reused.
        public static int Join()
        {
            int actor = ++lastActor;
            actors.Add(actor);
            queues[actor] = new Queue<(byte Code, object Content, int Sender)>();
            return actor;
        }

        public static void Leave(int actor)
        {
            actors.Remove(actor);
            queues.Remove(actor);
        }

        public static bool Contains(int actor)
        {
            return actors.Contains(actor);
        }

        // Queues the event for the target actors if given, else for the master or for all others.
        public static bool Send(int sender, byte code, object content, bool toMaster, int[] targetActors)
        {
            if (!actors.Contains(sender))
            {
                return false;
            }

            IEnumerable<int> receivers = targetActors
                ?? (toMaster ? new[] { MasterClient } : actors.Where(actor => actor != sender));
            foreach (int actor in receivers)
            {
                if (queues.TryGetValue(actor, out var queue))
                {
                    queue.Enqueue((code, content, sender));
                }
            }

            return true;
        }

        public static void Receive(int actor, Action<byte, object, int> handler)
        {
            if (!queues.TryGetValue(actor, out var queue))
            {
                return;
            }

            while (queue.Count > 0)
            {
                var received = queue.Dequeue();
                handler(received.Code, received.Content, received.Sender);
            }
        }
    }
}
