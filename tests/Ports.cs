/*
 * Binds a loopback listener to port 0 so the system picks an unused port, reads it back and stops
 * the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    internal static class Ports
    {
        // 空いているポート / A port where nothing listens.
        public static int Free()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
