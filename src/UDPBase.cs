/*
 * Receives UDP datagrams on a bound host endpoint and passes a copy of each to the handler given
 * to Init, on a receive thread. Init binds the socket and sends the text "1" to the client
 * endpoint; the finalizer sends "0" there when the object is collected. Start resets FPS and
 * launches the thread; Stop clears m_Listen, aborts it and tells the main window.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NORBEFEN
{
    public class UDPBase
    {
        const string START_SIG = "1";
        const string STOP_SIG = "0";

        RecvEvent m_RecvEvent;
        Socket m_Server;
        IPEndPoint m_HostPoint;
        IPEndPoint m_ClientPoint;
        byte[] m_Buffer = new byte[1 * 1024 * 1024];
        Thread m_ListenThread;
        bool m_Listen = false;

        public static string ErrorMessage = "";

        /// <summary>
        /// Private, so instances come only from Init, which returns null on failure.
        /// </summary>
        UDPBase() { }

        ~UDPBase()
        {
            try
            {
                // On an instance whose Init failed, m_Server is null or closed, so this throws and
                // only ErrorMessage changes.
                m_Server.SendTo(Encoding.UTF8.GetBytes(STOP_SIG), m_ClientPoint);
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
        }

        public static UDPBase Init(RecvEvent.RecvHandler recvHandler, string HostIP, int HostPort, string ClientIP, int ClientPort)
        {
            UDPBase uDP = new UDPBase();
            try
            {
                uDP.m_RecvEvent = new RecvEvent(recvHandler);
                uDP.m_Server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                uDP.m_HostPoint = new IPEndPoint(IPAddress.Parse(HostIP), HostPort);
                uDP.m_ClientPoint = new IPEndPoint(IPAddress.Parse(ClientIP), ClientPort);
                uDP.m_Server.Bind(uDP.m_HostPoint);
                uDP.m_Server.SendTo(Encoding.UTF8.GetBytes(START_SIG), uDP.m_ClientPoint);
                return uDP;
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                if (uDP.m_Server != null)
                {
                    uDP.m_Server.Close();
                }
                return null;
            }
        }

        /// <summary>
        /// Sizes below 1 become 1; the loop reads m_Buffer on each pass, so a new size applies from
        /// the next datagram.
        /// </summary>
        public void SetBufferSize(int size)
        {
            if (size < 1)
            {
                size = 1;
            }
            m_Buffer = new byte[size];
        }

        public void Start()
        {
            if (!m_Listen)
            {
                FPS.Reset();
                m_Listen = true;
                m_ListenThread = new Thread(Recv);
                m_ListenThread.Start();
            }
        }

        public void Stop()
        {
            if (m_Listen)
            {
                m_Listen = false;
                m_ListenThread.Abort();
                MainWindow._this.UDPStop(true);
            }
        }

        private void Recv()
        {
            while (m_Listen)
            {
                // Reset on each pass because ReceiveFrom fills it with the sender; datagrams are
                // accepted from any sender, not only the client endpoint.
                EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
                int cnt;
                // A reset from an unreachable client port, or a datagram larger than the buffer,
                // throws here; it is recorded and the loop goes on listening.
                try
                {
                    cnt = m_Server.ReceiveFrom(m_Buffer, ref endPoint);
                }
                catch (SocketException e)
                {
                    ErrorMessage = e.Message;
                    continue;
                }
                // Empty datagrams are skipped and never reach the handler.
                if (cnt == 0)
                {
                    continue;
                }

                // A fresh array per datagram, so data a handler keeps is not overwritten by the
                // next receive.
                byte[] data = new byte[cnt];
                Buffer.BlockCopy(m_Buffer, 0, data, 0, cnt);
                m_RecvEvent.Recv(data);

            }
        }
    }
}
