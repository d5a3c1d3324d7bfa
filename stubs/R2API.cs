// Stand-in for R2API's networking module: message registration and Send, which on this single machine delivers a message
// while this machine is the server (the host is server and client, so both sides run here) by serializing it and calling
// OnReceived on a fresh copy read back from the bytes.
using System;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() { }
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
            // Without the server here (a client alone), either side is another machine.
            if (!NetworkServer.active) return;
            NetworkWriter writer = new NetworkWriter();
            message.Serialize(writer);
            INetMessage copy = (INetMessage)Activator.CreateInstance(message.GetType());
            copy.Deserialize(new NetworkReader(writer.ToArray()));
            copy.OnReceived();
        }
    }
}
