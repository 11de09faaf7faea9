/*
 * Moves raw bytes over one TCP connection to an endpoint given as "ip:port". Connect replaces any
 * previous client, applies Timeout to both directions and opens the stream. Read and Write
 * reconnect first whenever there is no connected socket. Read polls in 50 ms steps for up to about
 * Timeout and returns whatever bytes are waiting, or null; Write sends a byte array and flushes.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PRIRATIX.Device.PLC
{
    public class Comm_TCP : IPlcComm, IDisposable
    {
        private NetworkStream stream;
        private TcpClient socket;
        private IPEndPoint remote;
        public string ServerUrl { get; set; }
        public int Timeout { get; set; }
        private bool disposed = false;
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
        public Comm_TCP(string serverUrl)
        {
            //serverUrl=ip:port
            string[] parts = serverUrl.Split(':');
            IPAddress ip = IPAddress.Parse(parts[0]);
            // A URL without a colon, or with a bad address or port, throws here in the
            // constructor.
            int port = int.Parse(parts[1]);
            remote = new IPEndPoint(ip, port);
            // Default of 500 ms; a new value takes effect at the next Connect, where the socket
            // timeouts are set.
            Timeout = 500;
        }
        public LogDelegate LogHandler { get; set; }

        public bool Connect()
        {
            // A client left from a dropped link or a failed connect is closed before it is
            // replaced.
            socket?.Close();
            socket = new TcpClient();
            socket.SendTimeout = Timeout;
            socket.ReceiveTimeout = Timeout;
            // An unreachable endpoint throws here; nothing catches it, so Read and Write pass the
            // exception on.
            socket.Connect(remote);
            stream = socket.GetStream();
            return true;
        }

        public bool DisConnect()
        {
            // Closed even when the peer has already dropped the link, so the handle is released.
            if (socket != null)
            {
                socket.Close();
            }
            return true;
        }
        public object Read(object obj)
        {
            // With Timeout 500 this gives 11 polls, about 550 ms of waiting in all.
            int polls = Timeout / 50 + 1;
            for (int i = 0; i < polls; i++)
            {
                //判断是否读取成功,不成功则延时一段时间再读取
                if (socket == null || !socket.Connected)
                {
                    this.Connect();
                }

                if (socket.Available > 0)
                {
                    byte[] data = new byte[this.socket.Available];
                    // Bytes that arrive after the buffer is sized wait for the next call.
                    stream.Read(data, 0, data.Length);
                    stream.Flush();
                    return data;
                }
                System.Threading.Thread.Sleep(50);
            }

            return null;
        }
        public object Write(object  obj)
        {
            // Any argument that is not a byte array throws InvalidCastException.
            byte[] buffer = (byte[]) obj;
            if (socket == null || !socket.Connected)
            {
                this.Connect();
            }
            stream.Write(buffer, 0, buffer.Length);
            stream.Flush();
            return true;
        }

        ~Comm_TCP()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
            {
                handle.Dispose();
                DisConnect();
            }
            disposed = true;
        }
    }
}
