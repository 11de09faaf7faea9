/*
 * Reads and writes lists of PlcParam entries in a PLC's D word memory through an McpX client. Read
 * sorts the entries by D address, fetches the whole span from the lowest to the highest address
 * with one BatchRead, and cuts each entry's words out of it. Write turns each entry into words
 * with ConvertToShort and writes each run of touching addresses as its own block. Both methods
 * hold locker around the client, reconnect first when isConnected is false, and call DisConnect
 * after a failed transfer so that the next call starts again through Connect. Outcomes are
 * reported as text through LogHandler.
 */
using McpXLib;
using McpXLib.Abstructs;
using McpXLib.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// 三菱PLC通讯设计名称，连接字符串类型应为：Comm_MC,IP地址,端口号
    /// </summary>
    public class Comm_MC : IPlcComm, IDisposable
    {
        /// <summary>
        /// The MC client. Connect replaces it and DisConnect disposes it; BatchRead and BatchWrite
        /// use it only while locker is held.
        /// </summary>
        private McpX plc;
        private string ip;
        private int port;

        private object locker = new object();
        /// <summary>
        /// Set by Connect and cleared by DisConnect. It is this class's own record of the link, not
        /// a live check of the socket, and Read and Write use it to decide whether to reconnect.
        /// </summary>
        private bool isConnected = false;

        public Comm_MC(string ip,
              int port)
        {
            this.ip = ip;
            this.port = port;
            isConnected = false;
        }

        #region IPlcComm接口实现

        public LogDelegate LogHandler { get; set; }
        public string ServerUrl { get; set; }
        public int Timeout { get; set; }

        public bool Connect()
        {
            try
            {
                // 先确保旧连接已断开
                plc?.Dispose();

                // 使用指定的IP和端口创建plc客户端
                plc = new McpX(ip, port);
                // isConnected becomes true as soon as the McpX constructor returns without
                // throwing, so a dropped link is noticed only when a later transfer fails.
                this.isConnected = true;
                this.LogHandler?.Invoke($"[连接成功]{ip}:{port}");
                return true;
            }
            catch (Exception ex)
            {
                plc?.Dispose();
                this.isConnected = false;
                this.LogHandler?.Invoke($"[连接失败]{ip}:{port},{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns true once the current client is disposed and isConnected is cleared, so the next
        /// Read or Write reconnects through Connect first.
        /// </summary>
        public bool DisConnect()
        {
            plc?.Dispose();
            this.isConnected = false;
            this.LogHandler?.Invoke($"[连接断开]{ip}:{port}");
            return true;
        }

        /// <summary> 读 </summary>
        public object Read(object obj)
        {
            // This header is passed to LogHandler only on the failure paths, so a successful read
            // sends no log of its own.
            System.Text.StringBuilder logBuilder = new System.Text.StringBuilder($"[Read Fail]{ip}:{port}");
            try
            {
                // Anything other than a List<PlcParam>, or an empty list, gives null.
                if (obj is List<PlcParam> list)
                {
                    // SetOrder returns a new list sorted by D address. That list, not the
                    // caller's, is filled and returned, but it holds the caller's entry objects.
                    list = SetOrder(list);
                    if (list != null && list.Count > 0)
                    {
                        int start = int.MaxValue;
                        int end = int.MinValue;
                        int sum = 0;

                        // The list is sorted, so the last parsed entry has the highest address,
                        // and sum ends as that address minus the lowest plus that entry's Length.
                        // Example: D100 with Length 2 and D105 with Length 1 give start 100, end
                        // 105 and sum 6, read as six words from D100. The words in the gap between
                        // entries are read too.
                        list.ForEach(t =>
                        {
                            if (Int32.TryParse(t.Address.Replace("D", ""), out int index))
                            {
                                start = start <= index ? start : index;
                                end = end >= index ? end : index;
                                sum = end - start + t.Length;
                            }
                        });

                        string szDevice = $"D{start}";

                        short[] value = new short[sum];
                        DateTime dateTime = DateTime.Now;
                        logBuilder.Append("\r\n[" + dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]")
                            .Append($"szDevice={szDevice},iSize={sum},isConnected={isConnected}");

                        // The reconnect and the read run under the locker lock that Write uses,
                        // so a read never disposes or shares the client in use by a write.
                        lock (locker)
                        {
                            // Reconnecting inside the lock means only one thread at a time can run
                            // Connect from here.
                            if (!isConnected)
                            {
                                if (!Connect()) //尝试重连
                                {
                                    DateTime dateTime2 = DateTime.Now;
                                    logBuilder.Append("\r\n[" + dateTime2.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]" + "连接失败");
                                    logBuilder.Append("\r\n" + (dateTime2 - dateTime).TotalMilliseconds + " ms");
                                    this.LogHandler?.Invoke(logBuilder.ToString());
                                    return null;
                                }
                            }

                            try
                            {
                                // sum is cast to ushort to give the word count.
                                value = plc.BatchRead<short>(Prefix.D, start.ToString(), (ushort)sum);
                            }
                            catch (Exception ex)
                            {
                                // A failed transfer drops the link, so the next call builds a
                                // fresh client through Connect.
                                DisConnect();
                                DateTime dateTime2 = DateTime.Now;
                                logBuilder.Append("\r\n[" + dateTime2.ToString("yyyy-MM-dd HH:mm:ss.fff") + $"]读取异常:{ex.Message}");
                                logBuilder.Append("\r\n" + (dateTime2 - dateTime).TotalMilliseconds + " ms");
                                this.LogHandler?.Invoke(logBuilder.ToString());
                                return null;
                            }
                        }

                        var dataArray = new byte[sum * 2];
                        // Each entry takes Length words from its offset in the read block. In the
                        // example above, D100 takes words 0 and 1 and D105 takes word 5. An
                        // address that does not parse makes int.Parse throw here, and the outer
                        // catch turns that into null.
                        for (int i = 0; i < list.Count; i++)
                        {
                            int index = int.Parse(list[i].Address.Replace("D", ""));
                            int offset = index - start;
                            int length = list[i].Length;
                            short[] words = new short[length];
                            Array.Copy(value, offset, words, 0, length);
                            // ChangeShortArrayType decodes the words by the entry's DataType name.
                            list[i].DataValue = ChangeShortArrayType(words, list[i].DataType);
                        }
                        return list;

                    }
                }
                return null;
            }
            catch (System.Exception ex)
            {
                logBuilder.Append("\r\n[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]")
                    .Append("error:" + ex.Message);
                this.LogHandler?.Invoke(logBuilder.ToString());
                return null;
            }
        }

        /// <summary> 写 </summary>
        public object Write(object obj)
        {
            // Unlike Read, Write also logs on success, adding the written data and the elapsed
            // time to this header.
            System.Text.StringBuilder logBuilder = new System.Text.StringBuilder($"[Write Fail]{ip}:{port}");
            try
            {
                if (obj is List<PlcParam> list)
                {
                    list = SetOrder(list);
                    if (list != null && list.Count > 0)
                    {
                        int start = int.MaxValue;
                        int end = int.MinValue;
                        List<short> _list = new List<short>();
                        // Entries that sit next to each other in D memory, each one's words right
                        // after the previous one's, share a block; a gap starts a new block, and
                        // each block is written at its own address.
                        List<KeyValuePair<int, List<short>>> blocks = new List<KeyValuePair<int, List<short>>>();

                        list.ForEach(t =>
                        {
                            if (Int32.TryParse(t.Address.Replace("D", ""), out int index))
                            {
                                start = start <= index ? start : index;
                                end = end >= index ? end : index;

                                // ConvertToShort returns null for a DataType it does not handle.
                                // AddRange then throws, and the outer catch returns false.
                                short[] words = ConvertToShort(t);
                                _list.AddRange(words);
                                // Example: D100 holding an int (two words) and then D102 holding a
                                // short give one block at 100 with three words, because 100 + 2
                                // equals 102. A later D110 starts a second block. For the first
                                // entry, LastOrDefault gives a default pair whose Value is null.
                                // block is a struct copy, but its Value is the same List, so
                                // AddRange fills the stored block.
                                KeyValuePair<int, List<short>> block = blocks.LastOrDefault();
                                if (block.Value == null || block.Key + block.Value.Count != index)
                                {
                                    blocks.Add(block = new KeyValuePair<int, List<short>>(index, new List<short>()));
                                }
                                block.Value.AddRange(words);
                            }
                        });
                        // szDevice, iSize and value only feed the log; the blocks carry the real
                        // addresses and data.
                        string szDevice = $"D{start}";
                        int iSize = _list.Count;
                        short[] value = _list.ToArray();
                        logBuilder.Append("\r\n[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]")
                            .Append("wait");

                        // The time between the wait entry and the next timestamp shows how long
                        // this write waited behind other transfers for locker.
                        lock (locker)
                        {
                            DateTime dateTime1 = DateTime.Now;
                            logBuilder.Append("\r\n[" + dateTime1.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]")
                                .Append($"szDevice={szDevice},iSize={iSize},Data=" + string.Join("-", value));

                            if (!isConnected)
                            {
                                if (!Connect()) //尝试重连
                                {
                                    DateTime dateTime2 = DateTime.Now;
                                    logBuilder.Append("\r\n[" + dateTime2.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]" + "连接失败");
                                    logBuilder.Append("\r\n" + (dateTime2 - dateTime1).TotalMilliseconds + " ms");
                                    this.LogHandler?.Invoke(logBuilder.ToString());
                                    return false;
                                }
                            }

                            try
                            {
                                // Blocks are sent in address order, one BatchWrite each. If one
                                // throws, the earlier blocks have already been sent. value is
                                // overwritten on each pass, so the logged result comes from the
                                // last block's call.
                                foreach (KeyValuePair<int, List<short>> block in blocks)
                                {
                                    value = plc.BatchWrite<short>(Prefix.D, block.Key.ToString(), block.Value.ToArray());
                                }
                            }
                            catch (Exception ex)
                            {
                                DisConnect();
                                DateTime dateTime2 = DateTime.Now;
                                logBuilder.Append("\r\n[" + dateTime2.ToString("yyyy-MM-dd HH:mm:ss.fff") + $"]写入异常:{ex.Message}");
                                logBuilder.Append("\r\n" + (dateTime2 - dateTime1).TotalMilliseconds + " ms");
                                this.LogHandler?.Invoke(logBuilder.ToString());
                                return false;
                            }

                            DateTime dateTime = DateTime.Now;
                            logBuilder.Append("\r\n[" + dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]")
                                .Append("result=" + string.Join("-", value));
                            logBuilder.Append("\r\n" + (dateTime - dateTime1).TotalMilliseconds + " ms");
                            this.LogHandler?.Invoke(logBuilder.ToString());
                            // The bool is returned boxed as object, and so are the false results
                            // below.
                            return true;
                        }

                    }
                }
                // A non-list argument or an empty list gives false.
                return false;
            }
            catch (System.Exception ex)
            {
                logBuilder.Append("\r\n[" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]")
                    .Append("error:" + ex.Message);
                this.LogHandler?.Invoke(logBuilder.ToString());
                return false;
            }
        }

        #endregion

        #region 数据类型与返回值转换
        /// <summary>
        /// Splits each word into two bytes, low byte first: -2 (0xFFFE) becomes FE FF. On a
        /// little-endian machine, the BitConverter reads in ChangeShortArrayType then get back the
        /// values that ConvertToShort split.
        /// </summary>
        public byte[] toByteArray(short[] src)
        {
            int count = src.Length;
            byte[] dest = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                // 低字节在前，高字节在后
                dest[i * 2] = (byte)src[i];
                dest[i * 2 + 1] = (byte)(src[i] >> 8);
            }
            return dest;
        }

        /// <summary>
        /// 数据类型转换
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private short[] ConvertToShort(PlcParam p)
        {
            byte[] valueByte = null;
            if (p.DataType == typeof(bool).FullName)
            {
                bool val = Convert.ToBoolean(p.DataValue);
                // A bool is widened to 16 bits so that it fills a whole word, as a byte is.
                valueByte = BitConverter.GetBytes(Convert.ToInt16(val));
            }
            if (p.DataType == typeof(byte).FullName)
            {
                byte val = Convert.ToByte(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
            }
            if (p.DataType == typeof(short).FullName)
            {
                short val = Convert.ToInt16(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
            }
            if (p.DataType == typeof(ushort).FullName)
            {
                ushort val = Convert.ToUInt16(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
            }
            if (p.DataType == typeof(int).FullName)
            {
                int val = Convert.ToInt32(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
            }
            if (p.DataType == typeof(uint).FullName)
            {
                uint val = Convert.ToUInt32(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
            }

            if (p.DataType == typeof(char).FullName)
            {
                char val = Convert.ToChar(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
            }

            // Strings are packed two ASCII characters per word, first character in the low byte,
            // into exactly p.Length words. Shorter text is followed by zero words and longer text
            // is cut off. Example: "ABC" becomes "ABC ", then 0x4241 and 0x2043, and with Length 3
            // a third word of 0.
            if (p.DataType == typeof(string).FullName)
            {
                string val = Convert.ToString(p.DataValue);
                // Padding to even length gives each word two characters, so isOdd is always false
                // after this step.
                if (val.Length % 2 == 1)
                {
                    val += " ";
                }
                valueByte = Encoding.ASCII.GetBytes(val);

                bool isOdd = false;
                if (valueByte.Length % 2 != 0)
                {
                    isOdd = true;
                }

                int wordCount = isOdd ? valueByte.Length / 2 + 1 : valueByte.Length / 2;
                short[] shorts = new short[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    if (i < wordCount)
                    {

                        if (2 * i + 1 == valueByte.Length && isOdd)
                        {
                            shorts[i] = Convert.ToInt16(val[2 * i] * 256);
                        }
                        else
                        {
                            shorts[i] = Convert.ToInt16(val[2 * i + 1] * 256 + val[2 * i]);

                        }
                    }
                    else
                    {
                        shorts[i] = 0;
                    }

                }
                return shorts;
            }

            if (p.DataType == typeof(float).FullName)
            {
                float val = Convert.ToSingle(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
            }

            if (p.DataType == typeof(double).FullName)
            {
                double val = Convert.ToDouble(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
            }

            if (valueByte != null)
            {
                int iLen = valueByte.Length / 2;
                short[] _short = new short[iLen];
                for (int i = 0; i < iLen; i++)
                {
                    _short[i] = BitConverter.ToInt16(valueByte, i * 2);
                }
                return _short;
            }
            // A type name that matches no branch gives null.
            return null;

        }

        /// <summary>
        /// 数据类型转换
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private object ChangeShortArrayType(object value, string type)
        {
            Type dt = Type.GetType(type);
            // Each word gives its low byte and then its high byte. NUL bytes are removed and the
            // ends trimmed, so the padding space and zero words added by ConvertToShort are
            // dropped.
            if (dt == typeof(string))
            {
                ushort[] values = value as ushort[];
                byte[] bytes = new byte[values.Length * 2];
                for (int i = 0; i < values.Length; i++)
                {
                    bytes[2 * i] = (byte)values[i];
                    bytes[2 * i + 1] = (byte)((values[i] - bytes[2 * i]) / 256);
                }
                return Encoding.ASCII.GetString(bytes).Replace("\0", "").Trim();
            }
            else
            {
                short[] values = value as short[];
                // A tag of two or more words is decoded from all of its words, the inverse of
                // ConvertToShort.
                byte[] bytes = toByteArray(values);
                // int, uint and float read four bytes and double eight, so the entry's Length must
                // cover that many words or BitConverter throws.
                if (dt == typeof(int)) return BitConverter.ToInt32(bytes, 0);
                if (dt == typeof(uint)) return BitConverter.ToUInt32(bytes, 0);
                if (dt == typeof(float)) return BitConverter.ToSingle(bytes, 0);
                if (dt == typeof(double)) return BitConverter.ToDouble(bytes, 0);
                if (dt == typeof(ushort)) return BitConverter.ToUInt16(bytes, 0);
                // Convert.ChangeType range-checks the value, so a ushort is taken from the word's
                // bytes above.
                return Convert.ChangeType(values[0], dt);
            }
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 按地址排序
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private List<PlcParam> SetOrder(List<PlcParam> list)
        {
            if (list != null && list.Count > 0)
            {
                foreach (var item in list)
                {
                    if (int.TryParse(item.Address.Replace("D", ""), out int index))
                    {
                        item.Order = index;
                    }
                    else
                    {
                        item.Order = -1;
                    }
                }
                list = list.OrderBy(t => t.Order).ToList();
            }
            return list;
        }

        #endregion

        #region Dispose
        ~Comm_MC()
        {
            Dispose(false);
        }
        // 实现 IDisposable.
        // 不要把这个方法标记为虚方法或者是抽象方法.
        // 如果派生类继承此类，不要修改此方法!!!
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
        private bool disposed = false;
        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Only an explicit Dispose closes the
        /// client; the finalizer path just sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                handle.Dispose();
                this.DisConnect();
            }
            disposed = true;
        }
        #endregion

    }
}
