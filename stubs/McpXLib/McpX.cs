// Replacement for McpXLib, which no registry here serves: the Mitsubishi MC protocol's 3E binary
// frame over TCP, with the batch read and batch write of word devices that Comm_MC calls.
using McpXLib.Abstructs;
using McpXLib.Enums;
using System;
using System.Collections.Generic;

namespace McpXLib
{
    /// <summary>
    /// MC protocol client; the constructor connects and throws when the device does not answer.
    /// </summary>
    public class McpX : McpClient
    {
        private const ushort BatchReadCommand = 0x0401;
        private const ushort BatchWriteCommand = 0x1401;

        public McpX(string ip, int port) : base(ip, port)
        {
        }

        /// <summary>
        /// Reads count words from the device address, a decimal device number. T must be short.
        /// </summary>
        public T[] BatchRead<T>(Prefix prefix, string address, ushort count)
        {
            byte[] data = Request(BatchReadCommand, Head(prefix, address, count));
            if (data.Length < count * 2)
            {
                throw new InvalidOperationException("short answer");
            }
            short[] words = new short[count];
            Buffer.BlockCopy(data, 0, words, 0, count * 2);
            return (T[])(object)words;
        }

        /// <summary>
        /// Writes the words from the device address and gives them back once the device accepted
        /// them. T must be short.
        /// </summary>
        public T[] BatchWrite<T>(Prefix prefix, string address, T[] values)
        {
            short[] words = (short[])(object)values;
            List<byte> body = new List<byte>(Head(prefix, address, (ushort)words.Length));
            foreach (short word in words)
            {
                body.Add((byte)word);
                body.Add((byte)(word >> 8));
            }
            Request(BatchWriteCommand, body.ToArray());
            return values;
        }

        /// <summary>
        /// Head device number (3 bytes), device code and number of points, little-endian.
        /// </summary>
        private static byte[] Head(Prefix prefix, string address, ushort count)
        {
            int number = int.Parse(address);
            return new byte[] { (byte)number, (byte)(number >> 8), (byte)(number >> 16), (byte)prefix, (byte)count, (byte)(count >> 8) };
        }
    }
}

namespace McpXLib.Enums
{
    /// <summary>
    /// Device codes of the binary frame.
    /// </summary>
    public enum Prefix
    {
        D = 0xA8,
    }
}
