/*
 * Receives TCP data either as a server accepting any number of clients or as a client of one
 * server, and passes each received block to AnalysisControl.AddData. Start resets FPS, starts the
 * analysis and then binds and listens, or connects; each connection is read on its own background
 * thread. Stop clears m_Listen, closes the main socket and every accepted client, which makes
 * blocked Accept and Receive calls throw, and tells the main window. Those threads' error paths
 * call Stop again, so one session can run Stop more than once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NORBEFEN.Analysis;

namespace NORBEFEN
{
    public class TCPBase
    {
        /// <summary>
        /// Only its length is used: each receive thread allocates its own buffer of this size when
        /// it starts, 5 MiB by default.
        /// </summary>
        byte[] m_Buffer = new byte[5*1024*1024];
        Socket m_Socket;
        /// <summary>
        /// Locked because the accept thread adds to it while Stop closes and clears it.
        /// </summary>
        List<Socket> m_Clients = new List<Socket>();
        bool m_Listen = false;
        public static string ErrorMessage = "";
        private Thread m_ListenThread;
        private Thread m_WatchConnectingThread;

        /// <summary>
        /// Sizes below 1 become 1; the new size applies only to receive threads started afterwards.
        /// </summary>
        public void SetBufferSize(int size)
        {
            if(size<1)
            {
                size = 1;
            }
            m_Buffer = new byte[size];
        }

        /// <summary>
        /// 启动TCP监听
        /// </summary>
        /// <param name="ip">服务器ip地址</param>
        /// <param name="port">TCP监听端口号</param>
        /// <param name="isServer">是否为作为服务器运行</param>
        public bool Start(string ip, int port, bool isServer)
        {
            if (!m_Listen)
            {
                try
                {
                    FPS.Reset();
                    AnalysisControl.Start();

                    m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // IPAddress.Parse takes only a literal IPv4 or IPv6 address; a host name or
                    // bad text throws, which the catch turns into false with the message in
                    // ErrorMessage.
                    IPEndPoint point = new IPEndPoint(IPAddress.Parse(ip), port);
                    // Set before the threads start, since their loops run only while it is true.
                    m_Listen = true;
                    if (isServer)
                    {
                        m_Socket.Bind(point);
                        m_Socket.Listen(0);
                        m_WatchConnectingThread = new Thread(new ThreadStart(WatchConnecting));//等待客户端的连接
                        m_WatchConnectingThread.IsBackground = true;
                        m_WatchConnectingThread.Start();
                    }
                    else
                    {
                        m_Socket.Connect(point);
                        m_ListenThread = new Thread(new ThreadStart(Recv));
                        m_ListenThread.IsBackground = true;
                        m_ListenThread.Start();
                    }
                    return true;
                }
                catch (Exception e)
                {
                    ErrorMessage = e.Message;
                    Stop();
                }
                return false;
            }
            else
            {
                return true;
            }

        }

        public void Stop()
        {
            try
            {
                m_Listen = false;
                AnalysisControl.Stop();
                if (m_Socket != null)
                {
                    m_Socket.Close();
                }
                // Closing the accepted clients ends their Recv threads and frees the port.
                lock (m_Clients)
                {
                    m_Clients.ForEach(client => client.Close());
                    m_Clients.Clear();
                }
                // Told before the abort, which may end this very thread, and on the UI thread.
                MainWindow._this.Dispatcher.BeginInvoke(new Action(() => MainWindow._this.TCPStop(true)));
                if (m_ListenThread != null)
                {
                    m_ListenThread.Abort();
                }
            }
            catch
            {

            }
        }

        public void WatchConnecting()
        {
            while(m_Listen)
            {
                try
                {
                    // Accept blocks until a client connects; once Stop closes m_Socket it throws,
                    // and with m_Listen cleared the loop ends.
                    Socket accept = m_Socket.Accept();//这里的socket只是另一个实体
                    lock (m_Clients)
                    {
                        m_Clients.Add(accept);
                    }
                    Thread thread = new Thread(new ParameterizedThreadStart(Recv));
                    thread.IsBackground = true;
                    thread.Start(accept);
                }
                catch (Exception e)
                {
                    ErrorMessage = e.Message;
                    Stop();
                }
            }
        }

        /// <summary>
        /// Client mode reads the connected main socket itself.
        /// </summary>
        private void Recv()
        {
            Recv(m_Socket);
        }

        public void Recv(object socketclientpara)//因为上面是 ParameterizedThreadStart ,所以这个里面的参数是objec类型。
        {
            Socket socketClient = socketclientpara as Socket;
            // Each client thread has its own buffer, so concurrent clients do not overwrite each
            // other's data.
            byte[] buffer = new byte[m_Buffer.Length];
            while(m_Listen)
            {
                Array.Clear(buffer, 0, buffer.Length);
                try
                {
                    //socketClient不受m_Socket的影响是因为生成了一个新的socket
                    int cnt = socketClient.Receive(buffer);
                    if (cnt == 0)//客户端断开连接时，我们会受到一个空的数据
                    {
                        socketClient.Close();
                        break;
                    }
                    // The data is copied into a new array, so AddData gets a block that the next
                    // Receive into this thread's buffer cannot overwrite.
                    byte[] data = new byte[cnt];
                    Buffer.BlockCopy(buffer, 0, data, 0, cnt);
                    AnalysisControl.AddData(data);
                }
                catch (Exception e)
                {
                    // Any receive error, including the one caused by Stop closing the socket,
                    // closes this connection and stops the whole session, not just this client.
                    ErrorMessage = e.Message;
                    socketClient.Close();
                    Stop();
                    break;
                }
            }
            // In client mode the server closing the connection ends the session.
            if (m_Listen && socketClient == m_Socket)
            {
                Stop();
            }
        }
    }
}
