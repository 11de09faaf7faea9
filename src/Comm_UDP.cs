/*
 * Implements IPlcComm over UDP to one fixed remote endpoint parsed from an "address:port" string.
 * Read and Write call Connect themselves whenever no connected socket exists, so callers need not
 * connect first. Read polls for queued data in 50 ms steps instead of blocking, and returns the
 * pending bytes or null. Dispose closes the socket only on the explicit path; the finalizer just
 * marks the object disposed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace PRIRATIX.Device.PLC
{
    public class Comm_UDP : IPlcComm, IDisposable
    {
        private Socket socket;
        private IPEndPoint remote;

        public string ServerUrl { get; set; }
        public int Timeout { get; set; }

        /// <summary>
        /// Expects "address:port" with a literal IP address; any other shape makes IPAddress.Parse,
        /// the index or int.Parse throw.
        /// </summary>
        public Comm_UDP(string serverUrl)
        {
            var parts = serverUrl.Split(':');
            IPAddress ip = IPAddress.Parse(parts[0]);
            int port = int.Parse(parts[1]);
            remote = new IPEndPoint(ip, port);
            // ReceiveTimeout is copied from Timeout in Connect, so a changed Timeout reaches the
            // socket only at the next Connect, while Read's polling uses the current value.
            Timeout = 500;
        }

        public LogDelegate LogHandler { get; set; }

        public bool Connect()
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveTimeout = Timeout;
            // For a datagram socket Connect sends nothing; it only fixes the default peer and
            // filters incoming datagrams to that peer.
            socket.Connect(remote);
            return true;
        }

        public object Read(object obj)
        {
            // Number of 50 ms polls: Timeout 500 gives 11, so Read waits about 550 ms at most
            // before returning null.
            int polls = Timeout / 50 + 1;
            for (int i = 0; i < polls; i++)
            {
                if (socket == null || !socket.Connected)
                {
                    Connect();
                }
                if (socket.Available > 0)
                {
                    byte[] data = new byte[socket.Available];
                    var ep = (EndPoint)remote;
                    try
                    {
                        socket.ReceiveFrom(data, ref ep);
                    }
                    catch
                    {
                        // A receive error gives null, the same result as a timeout.
                        return null;
                    }
                    return data;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        public object Write(object obj)
        {
            byte[] data = (byte[])obj;
            if (socket == null || !socket.Connected)
            {
                Connect();
            }
            socket.SendTo(data, remote);
            return true;
        }

        public bool DisConnect()
        {
            // A datagram socket has no connection to end: Disconnect is not supported for it and
            // would throw before Close, so it is only shut down and closed.
            if (socket != null)
            {
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
            return true;
        }

        ~Comm_UDP()
        {
            Dispose(false);
        }

        private bool disposed = false;
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);

        /// <summary>
        /// 手动释放资源
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                //释放非托管资源
                handle.Dispose();

                //释放通讯通道
                this.DisConnect();
            }
            disposed = true;
        }
    }
}
