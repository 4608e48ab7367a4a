/*
 * Owns one TCPBase and passes Start and Stop straight through to it, returning its result.
 */
using System.Net.Sockets;
using System.Windows;

namespace NORBEFEN
{
    public class TCPControl
    {
        TCPBase m_TCP = new TCPBase();

        public bool Start(string ip, int port, bool isServer)
        {
            return m_TCP.Start(ip, port, isServer);
        }

        public void Stop()
        {
            m_TCP.Stop();
        }
    }
}
