// Part of the S7.Net replacement (S7netplus is not served here): an S7 client over ISO-on-TCP
// (TPKT, COTP connect with the TSAPs of the CPU type, rack and slot, S7 setup communication) that
// reads and writes data blocks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace S7.Net
{
    /// <summary>
    /// One connection to a CPU. Every failure of a read or write closes it and throws a
    /// PlcException with ReadData or WriteData.
    /// </summary>
    public class Plc
    {
        private readonly CpuType cpu;
        private readonly string ip;
        private readonly int port;
        private readonly short rack;
        private readonly short slot;
        private TcpClient client;
        private NetworkStream stream;
        private int pduSize;
        private ushort pduRef;

        public Plc(CpuType cpu, string ip, int port, short rack, short slot)
        {
            this.cpu = cpu;
            this.ip = ip;
            this.port = port;
            this.rack = rack;
            this.slot = slot;
        }

        /// <summary>
        /// ISO-on-TCP's own port, 102.
        /// </summary>
        public Plc(CpuType cpu, string ip, short rack, short slot) : this(cpu, ip, 102, rack, slot)
        {
        }

        public bool IsConnected
        {
            get { return stream != null && client.Connected; }
        }

        /// <summary>
        /// Connects, then sends the COTP connection request and the S7 setup communication. A
        /// failure closes the connection and faults the task.
        /// </summary>
        public Task OpenAsync()
        {
            // S7netplus's OpenAsync also accepts a cancellation token; this stub takes none.
            return Task.Run(() =>
            {
                try
                {
                    client = new TcpClient();
                    client.Connect(ip, port);
                    client.ReceiveTimeout = 3000;
                    client.SendTimeout = 3000;
                    NetworkStream s = client.GetStream();
                    int local = cpu == CpuType.S7200 || cpu == CpuType.S7200Smart ? 0x1000 : 0x0100;
                    int remote = cpu == CpuType.S7200 ? 0x1001 : cpu == CpuType.S7200Smart ? 0x0301 : 0x0300 + rack * 0x20 + slot;
                    byte[] request = { 0x11, 0xE0, 0, 0, 0, 1, 0, 0xC0, 1, 0x0A, 0xC1, 2, (byte)(local >> 8), (byte)local, 0xC2, 2, (byte)(remote >> 8), (byte)remote };
                    Send(s, request);
                    if (Receive(s)[1] != 0xD0)
                    {
                        throw new IOException("connection refused by the CPU");
                    }
                    byte[] answer = Exchange(s, new byte[] { 0xF0, 0, 0, 1, 0, 1, 0x03, 0xC0 }, new byte[0]);
                    pduSize = answer[18] << 8 | answer[19];
                    stream = s;
                }
                catch (Exception ex)
                {
                    Close();
                    throw new PlcException(ErrorCode.ConnectionError, ex.Message, ex);
                }
            });
        }

        public void Close()
        {
            stream = null;
            client?.Close();
        }

        public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
        {
            try
            {
                // A read that does not fit one answer PDU throws here, whereas S7netplus splits
                // large reads into several requests.
                if (count + 18 > pduSize)
                {
                    throw new ArgumentException("more bytes than one answer holds");
                }
                List<byte> parameter = new List<byte> { 0x04, 1 };
                parameter.AddRange(Item(0x02, count, db, dataType, startByteAdr * 8));
                byte[] answer = Exchange(stream, parameter.ToArray(), new byte[0]);
                if (answer[14] != 0xFF)
                {
                    throw new IOException(string.Format("return code 0x{0:X2}", answer[14]));
                }
                byte[] data = new byte[count];
                Array.Copy(answer, 18, data, 0, count);
                return data;
            }
            catch (Exception ex)
            {
                Close();
                throw new PlcException(ErrorCode.ReadData, ex.Message, ex);
            }
        }

        public void WriteBytes(DataType dataType, int db, int startByteAdr, byte[] value)
        {
            // This stub sends the whole array as one item without checking its size, whereas
            // S7netplus splits writes larger than the PDU into several requests.
            Write(new DataItem { DataType = dataType, DB = db, StartByteAdr = startByteAdr, VarType = VarType.String, Value = value, Count = value.Length });
        }

        /// <summary>
        /// Writes every item in one request, each value encoded by its VarType.
        /// </summary>
        public void Write(params DataItem[] dataItems)
        {
            try
            {
                List<byte> parameter = new List<byte> { 0x05, (byte)dataItems.Length };
                List<byte> data = new List<byte>();
                foreach (DataItem item in dataItems)
                {
                    bool bit = item.VarType == VarType.Bit;
                    byte[] value = Encode(item);
                    parameter.AddRange(Item(bit ? (byte)0x01 : (byte)0x02, value.Length, item.DB, item.DataType, item.StartByteAdr * 8 + item.BitAdr));
                    if (data.Count % 2 == 1)
                    {
                        data.Add(0);
                    }
                    int length = bit ? 1 : value.Length * 8;
                    data.AddRange(new byte[] { 0, bit ? (byte)0x03 : (byte)0x04, (byte)(length >> 8), (byte)length });
                    data.AddRange(value);
                }
                byte[] answer = Exchange(stream, parameter.ToArray(), data.ToArray());
                for (int i = 0; i < dataItems.Length; i++)
                {
                    if (answer[14 + i] != 0xFF)
                    {
                        throw new IOException(string.Format("return code 0x{0:X2}", answer[14 + i]));
                    }
                }
            }
            catch (Exception ex)
            {
                Close();
                throw new PlcException(ErrorCode.WriteData, ex.Message, ex);
            }
        }

        private static byte[] Encode(DataItem item)
        {
            switch (item.VarType)
            {
                case VarType.Bit: return new byte[] { Convert.ToBoolean(item.Value) ? (byte)1 : (byte)0 };
                case VarType.Byte: return new byte[] { Convert.ToByte(item.Value) };
                case VarType.Word: return Flip(BitConverter.GetBytes(Convert.ToUInt16(item.Value)));
                case VarType.Int: return Flip(BitConverter.GetBytes(Convert.ToInt16(item.Value)));
                case VarType.DWord: return Flip(BitConverter.GetBytes(Convert.ToUInt32(item.Value)));
                case VarType.DInt: return Flip(BitConverter.GetBytes(Convert.ToInt32(item.Value)));
                case VarType.Real: return Flip(BitConverter.GetBytes(Convert.ToSingle(item.Value)));
                case VarType.LReal: return Flip(BitConverter.GetBytes(Convert.ToDouble(item.Value)));
                case VarType.S7String: return Types.S7String.ToByteArray(Convert.ToString(item.Value), item.Count);
                case VarType.DateTime: return Types.DateTime.ToByteArray(Convert.ToDateTime(item.Value));
                default: return item.Value as byte[] ?? Encoding.ASCII.GetBytes(Convert.ToString(item.Value));
            }
        }

        private static byte[] Flip(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// One variable address: transport size, count, DB, area and bit address.
        /// </summary>
        private static byte[] Item(byte transportSize, int count, int db, DataType area, int bitAddress)
        {
            return new byte[] { 0x12, 0x0A, 0x10, transportSize, (byte)(count >> 8), (byte)count, (byte)(db >> 8), (byte)db, (byte)area, (byte)(bitAddress >> 16), (byte)(bitAddress >> 8), (byte)bitAddress };
        }

        /// <summary>
        /// Sends one job and gives the whole answer from its S7 header on (the parameters start at
        /// 12, the data after them); an error class in the header throws.
        /// </summary>
        private byte[] Exchange(NetworkStream s, byte[] parameter, byte[] data)
        {
            pduRef++;
            List<byte> pdu = new List<byte> { 0x02, 0xF0, 0x80, 0x32, 0x01, 0, 0, (byte)(pduRef >> 8), (byte)pduRef, (byte)(parameter.Length >> 8), (byte)parameter.Length, (byte)(data.Length >> 8), (byte)data.Length };
            pdu.AddRange(parameter);
            pdu.AddRange(data);
            Send(s, pdu.ToArray());
            byte[] answer = Receive(s);
            if (answer.Length < 15 || answer[3] != 0x32 || answer[4] != 0x03 || answer[13] != 0 || answer[14] != 0)
            {
                throw new IOException("job refused by the CPU");
            }
            byte[] result = new byte[answer.Length - 3];
            Array.Copy(answer, 3, result, 0, result.Length);
            return result;
        }

        private static void Send(NetworkStream s, byte[] cotp)
        {
            int length = cotp.Length + 4;
            byte[] frame = new byte[length];
            frame[0] = 3;
            frame[2] = (byte)(length >> 8);
            frame[3] = (byte)length;
            cotp.CopyTo(frame, 4);
            s.Write(frame, 0, length);
        }

        /// <summary>
        /// One TPKT frame, without its 4-byte header.
        /// </summary>
        private static byte[] Receive(NetworkStream s)
        {
            byte[] header = ReadExactly(s, 4);
            return ReadExactly(s, (header[2] << 8 | header[3]) - 4);
        }

        private static byte[] ReadExactly(NetworkStream s, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = s.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException("connection closed by the CPU");
                }
                read += n;
            }
            return buffer;
        }
    }
}
