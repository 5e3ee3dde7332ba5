/*
 * Stand-in for MyceliumNetworking: an RPC is a file in a folder that every running game of the
 * lobby shares. Each game polls the folder once a frame and calls the [CustomRPC] method on the
 * objects registered on the message's channel, with the sender's Steam id.
 */
using System.Reflection;
using System.Text.Json;
using Steamworks;

namespace MyceliumNetworking
{
    public enum ReliableType { Reliable }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomRPCAttribute : Attribute;

    public struct RPCInfo
    {
        public CSteamID SenderSteamID;
    }

    public static class MyceliumNetwork
    {
        private sealed record Message(ulong sender, uint channel, string method, string[] args);

        private sealed class Poller : UnityEngine.MonoBehaviour
        {
            private void Update() => Poll();
        }

        private static readonly List<(object target, uint channel)> objects = [];
        private static readonly HashSet<string> read = [];
        private static string? folder;
        private static CSteamID self;
        private static Poller? poller;

        /// <summary>Found only in this stand-in: joins the lobby whose games share folder; messages already there are not delivered.</summary>
        public static void Join(string lobbyFolder, CSteamID localId)
        {
            folder = Directory.CreateDirectory(lobbyFolder).FullName;
            self = localId;
            read.UnionWith(Directory.GetFiles(folder, "*.json"));
            if (poller == null) poller = new UnityEngine.GameObject("Mycelium").AddComponent<Poller>();
        }

        public static void RegisterNetworkObject(object obj, uint channel, ushort mask) => objects.Add((obj, channel));

        public static void DeregisterNetworkObject(object obj, uint channel, ushort mask) => objects.Remove((obj, channel));

        public static void RPC(uint channel, string methodName, ReliableType reliable, params object[] parameters)
        {
            if (folder is null) return;
            string name = Path.Combine(folder, $"{DateTime.UtcNow.Ticks:D20}-{Guid.NewGuid():N}");
            File.WriteAllText(name + ".tmp", JsonSerializer.Serialize(new Message(self.m_SteamID, channel, methodName, parameters.Select(p => p.ToString()!).ToArray())));
            File.Move(name + ".tmp", name + ".json");
            read.Add(name + ".json");
        }

        private static void Poll()
        {
            if (folder is null) return;
            foreach (string file in Directory.GetFiles(folder, "*.json").Order().Where(read.Add))
            {
                Message message = JsonSerializer.Deserialize<Message>(File.ReadAllText(file))!;
                RPCInfo info = new() { SenderSteamID = new CSteamID(message.sender) };
                foreach (var (target, channel) in objects.ToArray())
                {
                    MethodInfo? method = target.GetType().GetMethod(message.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (channel == message.channel && method?.GetCustomAttribute<CustomRPCAttribute>() != null)
                        method.Invoke(target, [.. message.args, info]);
                }
            }
        }
    }
}
