// Stand-in for R2API's networking module: message registration and Send, which on this single machine delivers a message
// to the side it is addressed to when that side runs here (the host is server and client) by serializing it and calling
// OnReceived on a fresh copy read back from the bytes.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();
        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => Registered.Add(typeof(TMessage));
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            if (!NetworkingAPI.Registered.Contains(message.GetType()))
                throw new InvalidOperationException("Message type " + message.GetType().FullName + " is not registered with NetworkingAPI.RegisterMessageType.");
            // Messages for the server arrive here when this machine is the server; messages for the clients when it is also a client.
            bool toServer = (destination & NetworkDestination.Server) != 0 && NetworkServer.active;
            bool toClients = (destination & NetworkDestination.Clients) != 0 && NetworkServer.active && NetworkClient.active;
            if (!toServer && !toClients) return;
            NetworkWriter writer = new NetworkWriter();
            message.Serialize(writer);
            INetMessage copy = (INetMessage)Activator.CreateInstance(message.GetType());
            copy.Deserialize(new NetworkReader(writer.ToArray()));
            copy.OnReceived();
        }
    }
}
