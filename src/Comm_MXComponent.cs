/*
 * Exchanges PLC parameter lists with the D registers of one logical station through the MX
 * Component driver. Read sorts the list by register number with SetOrder and fetches the span from
 * the lowest to the highest address in one block read. It then slices out each parameter's words
 * and decodes them with ChangeShortArrayType. Write sorts the same way, encodes each value with
 * ConvertToShort and writes one block per run of adjacent registers. Both take locker around
 * driver calls, reopen the connection after one particular driver result, and pass failure text to
 * LogHandler.
 */
using ActUtlTypeLib;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// Adapter over the MX Component COM driver; a parameter list is read as one contiguous block
    /// of D registers per call, and written as one block per run of adjacent parameters.
    /// </summary>
    public class Comm_MXComponent : IPlcComm, IDisposable
    {
        /// <summary>
        /// Driver COM object behind Connect, DisConnect, Read and Write.
        /// </summary>
        private ActUtlType mx;
        /// <summary>
        /// Serializes the driver calls made in Read and Write; Connect and DisConnect do not take
        /// it.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Station number read back from the driver, used only to tag log text.
        /// </summary>
        private int stationNo = 0;

        private bool disposed = false;
        /// <summary>
        /// Wraps a zero handle; Dispose(true) disposes it before closing the connection.
        /// </summary>
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);

        public Comm_MXComponent(string station)
        {
            // Creates the driver object by class id; if that class is not registered,
            // CreateInstance throws here.
            mx = (ActUtlType)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("63885648-1785-41A4-82D5-C578D29E4DA8")));
            // The station string must be numeric or Convert.ToInt32 throws; a null string gives
            // station 0.
            mx.ActLogicalStationNumber = Convert.ToInt32(station);

            stationNo = mx.ActLogicalStationNumber;
        }
        public LogDelegate LogHandler { get; set; }
        public string ServerUrl { get; set; }
        public int Timeout { get; set; }
        public bool Connect()
        {
            // The driver returns 0 on success, and any other code becomes false.
            int result = mx.Open();
            return result == 0;
        }
        public bool DisConnect()
        {
            int result = mx.Close();
            return result == 0;
        }
        public object Read(object obj)
        {
            // The log text grows through the whole call but is handed to LogHandler only when the
            // read does not succeed.
            StringBuilder sblog = new StringBuilder("[Read Fail]").Append(stationNo);
            try
            {
                List<PlcParam> ls = obj as List<PlcParam>;
                // Sorting by register number puts the highest address last, and the span size
                // below relies on that.
                ls = SetOrder(ls);
                if (ls != null && ls.Count > 0)
                {
                    // Example: D100 with Length 2 and D105 with Length 1 give start 100, end 105
                    // and sum 105 - 100 + 1 = 6 words, covering D100 to D105.
                    int start = int.MaxValue, end = int.MinValue;
                    int sum = 0;
                    //参数个数
                    ls.ForEach(t => {
                        int index;
                        if (int.TryParse(t.Address.Replace("D", ""), out index)) {
                            start = start <= index ? start : index;
                            end = end >= index ? end : index;
                            // sum is rewritten for each parsed item, so the value kept comes from
                            // the last one. After sorting, that item has the highest address, and
                            // its Length extends the span past end.
                            sum = end - start + t.Length;

                        }
                    });

                    string szDevice = "D" + start;
                    int iSize = sum;
                    short[] lpdwBuffer = new short[iSize];
                    DateTime callStart = DateTime.Now;
                    sblog.Append("\r\n[").Append( callStart.ToString("yyyy-MM-dd HH:mm:ss.fff") ).Append("]szDevice=").Append(szDevice).Append(",iSize=").Append(iSize);
                    // The driver fills the array in place from its first element, so the buffer
                    // must already hold iSize words. Calls into the driver take the lock Write
                    // uses, so a read and a write never share the connection at once.
                    int result;
                    lock (locker)
                    {
                        result = mx.ReadDeviceBlock2(szDevice, iSize, out lpdwBuffer[0]);
                    }
                    DateTime callEnd = DateTime.Now;
                    sblog.Append("\r\n[" ).Append( callEnd.ToString("yyyy-MM-dd HH:mm:ss.fff") ).Append("]").Append(result);
                    sblog.Append("\r\n" ).Append((callEnd - callStart).TotalMilliseconds).Append(" ms");
                    // On success each parameter takes Length words at its distance from start; in
                    // the example above, D105 reads buffer element 5.
                    if (result == 0)
                    {
                        byte[] tmp = new byte[iSize * 2];
                        for (int i = 0; i < ls.Count; i++)
                        {
                            int index = int.Parse(ls[i].Address.Replace("D", ""));
                            int offset = index - start;
                            int len = ls[i].Length;
                            short[] words = new short[len];
                            Array.Copy(lpdwBuffer, offset, words, 0, len);

                            // The slice is a short[]; ChangeShortArrayType decodes a tag of two
                            // or more words from all of them.
                            ls[i].DataValue = ChangeShortArrayType(words, ls[i].DataType);
                        }

                        // The caller gets the same parameter objects back with DataValue filled
                        // in; nothing is logged on success.
                        return ls;
                    }
                    else if (result == -268435452) { //连接断开
                        DateTime openStart = DateTime.Now;
                        sblog.Append("\r\n[").Append(openStart.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("]Open");
                        int open;
                        lock (locker)
                        {
                            open = mx.Open();
                        }
                        DateTime openEnd = DateTime.Now;
                        sblog.Append("\r\n[").Append(openEnd.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("]").Append(open);
                        sblog.Append("\r\n").Append((openEnd - openStart).TotalMilliseconds).Append(" ms");
                    }
                    //记录日志
                    LogHandler?.Invoke(sblog.ToString());
                }
                // Null also covers an empty or non-list argument and any other driver result.
                return null;
            }
            catch (Exception ex)
            {
                // Exceptions, such as a failed address parse or an out-of-range slice, are logged
                // and turned into null instead of being thrown.
                sblog.Append("\r\n[").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("]error:").Append(ex.Message);
                //记录日志
                LogHandler?.Invoke(sblog.ToString());
                return null;
            }
        }
        public object Write(object obj)
        {
            StringBuilder sblog = new StringBuilder("[Write Fail]").Append(stationNo);
            try
            {
                List<PlcParam> ls = obj as List<PlcParam>;
                // Sorted first, so the adjacency test below sees addresses in rising order.
                ls = SetOrder(ls);
                if (ls != null && ls.Count > 0)
                {
                    int start = int.MaxValue, end = int.MinValue;
                    // pbuffer holds every parameter's words end to end; it only feeds the log
                    // line, while blocks drives the actual writes.
                    List<short> pbuffer = new List<short>();
                    // Parameters whose words follow each other in D memory share a block; a gap
                    // starts a new block, and each block is written at its own address.
                    List<KeyValuePair<int, List<short>>> blocks = new List<KeyValuePair<int, List<short>>>();
                    //参数个数
                    ls.ForEach(t => {
                        int index;
                        if (int.TryParse(t.Address.Replace("D", ""), out index))
                        {
                            start = start <= index ? start : index;
                            end = end >= index ? end : index;

                            short[] sbuffer = ConvertToShort(t); 
                            pbuffer.AddRange(sbuffer);
                            // With no blocks yet, LastOrDefault gives a pair with a null Value,
                            // which forces the first block. Example: D100 int (2 words), D102
                            // short and D110 float give a block at 100 with 3 words and one at 110
                            // with 2 words.
                            KeyValuePair<int, List<short>> block = blocks.LastOrDefault();
                            if (block.Value == null || block.Key + block.Value.Count != index)
                            {
                                blocks.Add(block = new KeyValuePair<int, List<short>>(index, new List<short>()));
                            }
                            // block was reassigned in the branch above when a new run began, so
                            // the words go into the newest block.
                            block.Value.AddRange(sbuffer);

                        }
                    });

                    string szDevice = "D" + start;
                    int iSize = pbuffer.Count;
                    short[] lpdwBuffer = pbuffer.ToArray();
                    sblog.Append("\r\n[" ).Append( DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") ).Append("]wait");
                    // The whole write, including any reopen, runs under the lock shared with Read;
                    // the "wait" entry logged just before it shows time spent waiting.
                    lock (locker)
                    {

                        DateTime callStart = DateTime.Now;
                        sblog.Append("\r\n[").Append(callStart.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("]szDevice=").Append(szDevice).Append(",iSize=").Append(iSize).Append(",Data=").Append(String.Join("-", lpdwBuffer));
                        // Stays 0 when no block was built, and that counts as success.
                        int result = 0;
                        foreach (KeyValuePair<int, List<short>> block in blocks)
                        {
                            short[] blockBuffer = block.Value.ToArray();
                            result = mx.WriteDeviceBlock2("D" + block.Key, blockBuffer.Length, ref blockBuffer[0]);
                            // The first failing block stops the loop; blocks written before it
                            // stay written on the PLC.
                            if (result != 0)
                            {
                                break;
                            }
                        }

                        DateTime callEnd = DateTime.Now;
                        sblog.Append("\r\n[").Append(callEnd.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("]result=").Append(result);
                        sblog.Append("\r\n").Append((callEnd - callStart).TotalMilliseconds).Append(" ms");
                        // Same reconnect rule as Read; the write is still reported as failed.
                        if (result == -268435452)
                        { //连接断开
                            DateTime openStart = DateTime.Now;
                            sblog.Append("\r\n[").Append(openStart.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("]Open");
                            int open = mx.Open();
                            DateTime openEnd = DateTime.Now;
                            sblog.Append("\r\n[").Append(openEnd.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("]").Append(open);
                            sblog.Append("\r\n").Append((openEnd - openStart).TotalMilliseconds).Append(" ms");
                        }
                        // Only a failed write is logged.
                        bool isWrite = result == 0;
                        if (!isWrite)
                        {
                            //记录日志
                            LogHandler?.Invoke(sblog.ToString());
                        }
                        return isWrite;
                    }
                }
                // False for an empty or non-list argument.
                return false;
            }
            catch (Exception ex)
            {
                sblog.Append("\r\n[").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("]error:").Append(ex.Message);
                //记录日志
                LogHandler?.Invoke(sblog.ToString());
                return false;
            }
        }

        /// <summary>
        /// Splits each word into two bytes, low byte first, so BitConverter can read them as
        /// little-endian; 0x1234 becomes 0x34, 0x12.
        /// </summary>
        public byte[] toByteArray(short[] src)
        {
            int count = src.Length;
            byte[] dest = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                dest[i * 2] = (byte)src[i];
                dest[i * 2 + 1] = (byte)(src[i] >> 8);
            }
            return dest;
        }
        /// <summary>
        /// Converts one value to 16-bit words with BitConverter, which keeps the machine's byte
        /// order. A bool, byte or char fills one word, an int or float two, and a double four; an
        /// unknown type gives null.
        /// </summary>
        private short[] ConvertToShort(PlcParam p)
        {
            byte[] dbuffer = null;
            // Each branch compares against the full CLR type name, such as System.Int32, so
            // DataType must use that form.
            if (p.DataType == typeof(bool).FullName)
            {
                var v = Convert.ToBoolean(p.DataValue);
                dbuffer = BitConverter.GetBytes(Convert.ToInt16(v));
            }
            if (p.DataType == typeof(byte).FullName)
            {
                var v = Convert.ToByte(p.DataValue);
                dbuffer = BitConverter.GetBytes((short)v);
            }
            if (p.DataType == typeof(short).FullName)
            {
                var v = Convert.ToInt16(p.DataValue);
                dbuffer = BitConverter.GetBytes(v);
            }
            if (p.DataType == typeof(ushort).FullName)
            {
                var v = Convert.ToUInt16(p.DataValue);
                dbuffer = BitConverter.GetBytes(v);
            }
            if (p.DataType == typeof(int).FullName)
            {
                var v = Convert.ToInt32(p.DataValue);
                dbuffer = BitConverter.GetBytes(v);
            }
            if (p.DataType == typeof(uint).FullName)
            {
                var v = Convert.ToUInt32(p.DataValue);
                dbuffer = BitConverter.GetBytes(v);
            }
            if (p.DataType == typeof(char).FullName)
            {
                var v = Convert.ToChar(p.DataValue);
                dbuffer = BitConverter.GetBytes(v);
            }
            if (p.DataType == typeof(string).FullName)
            {
                var str = Convert.ToString(p.DataValue);
                // An odd-length string gets a trailing space so every character pairs into a word;
                // "ABC" becomes "ABC ".
                if (str.Length % 2 == 1)
                {
                    str = str + " ";
                }
                dbuffer = Encoding.ASCII.GetBytes(str);
                bool isOdd = false;
                if (dbuffer.Length % 2 != 0)
                {
                    isOdd = true;
                }
                // After the padding, the ASCII byte count is even, so len is half of it.
                int len = isOdd ? dbuffer.Length / 2 + 1 : dbuffer.Length / 2;
                // The result always has p.Length words. With p.Length 3, "ABC " gives 0x4241,
                // 0x2043 and 0; characters beyond 2 * p.Length are dropped.
                short[] arr = new short[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    if (i < len)
                    {
                        if (2 * i + 1 == dbuffer.Length && isOdd)
                        {
                            arr[i] = Convert.ToInt16(str[2 * i] * 256);
                        }
                        else
                        {
                            // The first character goes in the low byte and the second in the high
                            // byte, the order ChangeShortArrayType reads back.
                            arr[i] = Convert.ToInt16(str[2 * i + 1] * 256 + str[2 * i]);
                        }
                    }
                    else
                    {
                        arr[i] = 0;
                    }
                }
                return arr;
            }
            if (p.DataType == typeof(float).FullName)
            {
                var v = Convert.ToSingle(p.DataValue);
                dbuffer = BitConverter.GetBytes(v);
            }
            if (p.DataType == typeof(double).FullName)
            {
                var v = Convert.ToDouble(p.DataValue);
                dbuffer = BitConverter.GetBytes(v);
            }
            if (dbuffer != null)
            {
                // Byte pairs become words in array order, so on a little-endian machine an int's
                // low word comes first; the int 1 gives words 1, 0.
                int count = dbuffer.Length / 2;
                short[] sbuffer = new short[count];
                for (int i = 0; i < count; i++)
                {
                    sbuffer[i] = BitConverter.ToInt16(dbuffer, i * 2);
                }
                return sbuffer;
            }
            return null;
        }

        /// <summary>
        /// A string is decoded from ushort[], two characters per word with the low byte first, and
        /// NUL padding is removed. An int, uint, float or double is built from all of its words, low
        /// word first, and a ushort from the bytes of its word; any other type from the first word
        /// only.
        /// </summary>
        private object ChangeShortArrayType(object value, string type)
        {
            // Type.GetType resolves names such as System.Int32. An unknown name gives null, which
            // falls through to Convert.ChangeType, and that throws.
            var outType = Type.GetType(type);
            if (outType == typeof(string))
            {
                ushort[] tmp = value as ushort[];
                int len = tmp.Length * 2;
                byte[] bytes = new byte[len];
                for (int i = 0; i < tmp.Length; i++)
                {
                    bytes[2 * i] = (byte)tmp[i];
                    // Subtracting the low byte before dividing leaves the high byte; 0x4241 gives
                    // 0x41, then 0x42.
                    bytes[2 * i + 1] = (byte)((tmp[i] - bytes[2 * i]) / 256);
                }
                // NULs from zero words are removed before trimming, so "ABC " followed by a zero
                // word reads back as "ABC".
                return Encoding.ASCII.GetString(bytes).Replace("\0", "").Trim();
            }
            else
            {
                short[] tmp = value as short[];
                byte[] bytes = toByteArray(tmp);
                // Every conversion reads from byte 0, so the slice needs at least 4 bytes for int,
                // uint and float and 8 for double; a shorter Length makes BitConverter throw.
                if (outType == typeof(int)) return BitConverter.ToInt32(bytes, 0);
                if (outType == typeof(uint)) return BitConverter.ToUInt32(bytes, 0);
                if (outType == typeof(float)) return BitConverter.ToSingle(bytes, 0);
                if (outType == typeof(double)) return BitConverter.ToDouble(bytes, 0);
                if (outType == typeof(ushort)) return BitConverter.ToUInt16(bytes, 0);
                // A bool reads true for any nonzero first word.
                return Convert.ChangeType(tmp[0], outType);
            }
        }

        /// <summary>
        /// Sets Order to the number left after removing "D" and returns a new list sorted by it;
        /// addresses that do not parse get -1 and sort first. Null or empty input is returned as
        /// is.
        /// </summary>
        private List<PlcParam> SetOrder(List<PlcParam> list)
        {
            if (list != null && list.Count > 0)
            {
                int index;
                foreach (var t in list)
                {
                    if (int.TryParse(t.Address.Replace("D", ""), out index))
                    {
                        t.Order = index;
                    }
                    else
                    {
                        t.Order = -1;
                    }
                }
                // OrderBy is stable, so parameters with the same address keep their input order.
                list = list.OrderBy(t => t.Order).ToList();
            }
            return list;
        }

        ~Comm_MXComponent()
        {
            // The finalizer path only marks the object disposed; it does not call into the driver.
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
            // Only an explicit Dispose closes the driver connection.
            if (disposing)
            {
                handle.Dispose();
                DisConnect();
            }
            disposed = true;
        }
    }
}
