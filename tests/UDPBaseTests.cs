/*
 * Runs UDPBase on loopback with a UdpClient standing in for the camera. Init has to send the
 * camera a "1" from the host port. After Start, each datagram the camera sends to that port has to
 * reach the handler unchanged.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NORBEFEN;
using Xunit;

namespace NORBEFEN.Tests
{
    /// <summary>
    /// The UDP job through UDPBase as UDPControl uses it: the camera stands on the client port.
    /// </summary>
    public class UDPBaseTests
    {
        [Fact]
        public void InitSignalsTheCameraAndStartHandsEachDatagramToTheHandler()
        {
            int hostPort;
            // Binding to port 0 lets the system pick a free port; the socket is disposed at once
            // so UDPBase can bind that port itself.
            using (UdpClient free = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                hostPort = ((IPEndPoint)free.Client.LocalEndPoint).Port;
            }
            using (UdpClient camera = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Without a timeout, camera.Receive would block forever if Init never sent
                // anything.
                camera.Client.ReceiveTimeout = 5000;
                int clientPort = ((IPEndPoint)camera.Client.LocalEndPoint).Port;
                BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();

                // The arguments are the data handler, then the host address and port, then the
                // camera address and port.
                UDPBase udp = UDPBase.Init((sender, e) => received.Add(e.Data), "127.0.0.1", hostPort, "127.0.0.1", clientPort);
                Assert.NotNull(udp);

                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("1", Encoding.UTF8.GetString(camera.Receive(ref from)));
                // The signal has to come from hostPort, because that is where the camera sends its
                // data back.
                Assert.Equal(hostPort, from.Port);

                udp.Start();
                byte[] line = { 0xF0, 0x5A, 0xA5, 0x0F, 0x01, 0x40 };
                camera.Send(line, line.Length, new IPEndPoint(IPAddress.Loopback, hostPort));
                // TryTake waits up to five seconds for the handler to run on UDPBase's receive
                // path.
                Assert.True(received.TryTake(out byte[] data, 5000));
                Assert.Equal(line, data);
            }
        }
    }
}
