using System;
using System.Net.Sockets;

namespace CubeViewer.util
{
    /// <summary>
    /// Network probes for the picture server.
    /// </summary>
    public static class InternetUtil
    {
        /// <summary>
        /// True when a TCP connection to host:port opens within timeoutMs.
        /// </summary>
        public static bool IsHostAlive(string host, int port, int timeoutMs)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    var connect = client.ConnectAsync(host, port);
                    return connect.Wait(timeoutMs) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
