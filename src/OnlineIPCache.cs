/*
 * Holds one shared, thread-safe map from an ip:port key to that connection's open Socket, so
 * callers can add, look up and remove a connection by its key.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace ASP
{
    public static class OnlineIPCache
    {
        //在线连接，键为 ip:port
        private static readonly ConcurrentDictionary<string, Socket> sockets = new ConcurrentDictionary<string, Socket>();

        public static bool IsExistSocket(string ipAndport, ref Socket socket)
        {
            return sockets.TryGetValue(ipAndport, out socket);
        }

        public static void AddSocket(string ipAndport, Socket socket)
        {
            // Assigning through the indexer replaces any socket already stored under the same key.
            sockets[ipAndport] = socket;
        }

        public static void removeSocket(string ipAndport)
        {
            Socket socket;
            sockets.TryRemove(ipAndport, out socket);
        }
    }
}
