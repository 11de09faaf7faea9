/*
 * Checks Comm_TCP and Comm_UDP against loopback peers on ports the system chooses. The cases are a
 * TCP request answered with the bytes reversed, a TCP peer streaming 200000 single bytes that
 * successive reads must collect without loss, and a UDP exchange that includes a read before any
 * datagram arrives.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// Comm_TCP and Comm_UDP exchange bytes with a loopback peer that answers each request.
    /// </summary>
    public class RawTransportTests
    {
        [Fact]
        public void Tcp_SendsBytesAndReadsTheAnswer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // LongRunning gives the peer its own thread, so its blocking socket calls do not tie
            // up a pool thread.
            Task peer = Task.Factory.StartNew(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    byte[] request = new byte[3];
                    client.GetStream().Read(request, 0, 3);
                    client.GetStream().Write(new byte[] { request[2], request[1], request[0] }, 0, 3);
                    // This last one-byte read blocks until the client disconnects, which keeps the
                    // connection open until comm is disposed.
                    client.GetStream().Read(request, 0, 1);
                }
            }, TaskCreationOptions.LongRunning);
            using (Comm_TCP comm = new Comm_TCP("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                Assert.True((bool)comm.Write(new byte[] { 1, 2, 3 }));
                Assert.Equal(new byte[] { 3, 2, 1 }, comm.Read(null));
            }
            Assert.True(peer.Wait(5000));
            listener.Stop();
        }

        [Fact]
        public void Tcp_ReadsAStreamingPeer_WithoutLosingBytes()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task peer = Task.Factory.StartNew(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // NoDelay lets each WriteByte leave promptly instead of being held back to
                    // fill larger segments, so the reader sees many small arrivals.
                    client.NoDelay = true;
                    for (int i = 0; i < 200000; i++)
                    {
                        client.GetStream().WriteByte(1);
                    }
                    client.GetStream().Read(new byte[1], 0, 1);
                }
            }, TaskCreationOptions.LongRunning);
            int received = 0;
            using (Comm_TCP comm = new Comm_TCP("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                for (int i = 0; i < 100000 && received < 200000; i++)
                {
                    // Each read adds the number of bytes it returned, with null counting as zero.
                    // Up to 100000 reads are allowed, and the total must come to exactly 200000.
                    received += (comm.Read(null) as byte[])?.Length ?? 0;
                }
            }
            Assert.Equal(200000, received);
            Assert.True(peer.Wait(5000));
            listener.Stop();
        }

        [Fact]
        public void Udp_SendsADatagramAndReadsTheAnswer_OrNullWhenNoneComes()
        {
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (Comm_UDP comm = new Comm_UDP("127.0.0.1:" + ((IPEndPoint)peer.Client.LocalEndPoint).Port))
            {
                // Nothing has been sent yet, so Read must give null rather than wait for data.
                Assert.Null(comm.Read(null));
                Assert.True((bool)comm.Write(new byte[] { 7, 8 }));
                IPEndPoint sender = null;
                byte[] request = peer.Receive(ref sender);
                // The peer replies to the endpoint the datagram came from, swapping the two bytes
                // and appending a 9.
                peer.Send(new byte[] { request[1], request[0], 9 }, 3, sender);
                Assert.Equal(new byte[] { 8, 7, 9 }, comm.Read(null));
            }
        }
    }
}
