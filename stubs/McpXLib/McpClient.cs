// Part of the McpXLib replacement: the 3E binary frame exchange that McpX's commands go through.
using System;
using System.IO;
using System.Net.Sockets;

namespace McpXLib.Abstructs
{
    /// <summary>
    /// One TCP connection to the device and the 3E binary frame around each command.
    /// </summary>
    public abstract class McpClient : IDisposable
    {
        private readonly TcpClient client;
        private readonly NetworkStream stream;

        protected McpClient(string ip, int port)
        {
            client = new TcpClient();
            client.Connect(ip, port);
            client.ReceiveTimeout = 3000;
            client.SendTimeout = 3000;
            stream = client.GetStream();
        }

        /// <summary>
        /// Sends command, subcommand 0 (word units) and body; gives the answer's data after the
        /// end code. A non-zero end code or a short answer throws.
        /// </summary>
        protected byte[] Request(ushort command, byte[] body)
        {
            int length = 6 + body.Length;
            byte[] frame = new byte[15 + body.Length];
            byte[] header = { 0x50, 0x00, 0x00, 0xFF, 0xFF, 0x03, 0x00, (byte)length, (byte)(length >> 8), 0x10, 0x00, (byte)command, (byte)(command >> 8), 0x00, 0x00 };
            header.CopyTo(frame, 0);
            body.CopyTo(frame, 15);
            stream.Write(frame, 0, frame.Length);

            byte[] head = ReadExactly(9);
            if (head[0] != 0xD0 || head[1] != 0x00)
            {
                throw new InvalidDataException("not a 3E binary answer");
            }
            byte[] answer = ReadExactly(head[7] | (head[8] << 8));
            if (answer.Length < 2)
            {
                throw new InvalidDataException("short answer");
            }
            int endCode = answer[0] | (answer[1] << 8);
            if (endCode != 0)
            {
                throw new InvalidOperationException(string.Format("end code 0x{0:X4}", endCode));
            }
            byte[] data = new byte[answer.Length - 2];
            Array.Copy(answer, 2, data, 0, data.Length);
            return data;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException("short answer");
                }
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
