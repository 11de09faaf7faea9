/*
 * Reads and writes PlcParam lists in S7 data blocks through a small pool of S7.Net Plc clients.
 * Read and Write act only when ver is "2.0"; otherwise they return null or false. Read groups
 * entries by data block, sorts each group by byte offset and cuts it into ranges of about 200
 * bytes. Parallel tasks read those ranges, each borrowing clients through GetPlc and returning
 * them through BackPlc, into one shared buffer that MapS7Val then decodes entry by entry. Write
 * builds one DataItem per entry and sends them all in one call on one borrowed client. opLocker
 * runs one read group or one write at a time, while locker guards the pool lists.
 */
using S7.Net;
using S7.Net.Types;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace PRIRATIX.Device.PLC
{

    public class Comm_S7Net_v2 : IPlcComm, IDisposable
    {
        #region Fields
        private CpuType cpuType;
        private string ip;
        private int port;
        private short rack = 0;
        private short slot = 0;

        /// <summary>
        /// Every client created and not yet dropped, whether idle or lent out; maxPoolSize limits
        /// its count.
        /// </summary>
        private List<Plc> plcPool = new List<Plc>();
        /// <summary>
        /// Idle connected clients waiting for GetPlc; BackPlc puts connected clients back here.
        /// </summary>
        private ConcurrentBag<Plc> availablePlcs = new ConcurrentBag<Plc>();
        /// <summary>
        /// Upper bound on plcPool and on the number of read tasks. The constructor defaults it to 5
        /// and turns zero or less into 1.
        /// </summary>
        private int maxPoolSize = 1;

        /// <summary>
        /// locker guards plcPool and availablePlcs, dataLocker serializes copies into a read's
        /// shared buffer, and opLocker lets only one read group or write work at a time.
        /// </summary>
        private object locker = new object();
        private object dataLocker = new object();
        private object opLocker = new object();
        private int type = 0;

        private string ver = "";
        #endregion

        #region Constructors
        public Comm_S7Net_v2(CpuType cpuType, string ip, int port, short rack = 0, short slot = 0, int type = 0, string ver = "", int maxPoolSize = 5)
        {
            this.maxPoolSize = maxPoolSize <= 0 ? 1 : maxPoolSize;
            this.cpuType = cpuType;
            this.ip = ip;
            this.port = port;
            this.rack = rack;
            this.slot = slot;
            this.type = type;
            this.ver = ver;
        }
        #endregion

        #region Public Methods
        public LogDelegate LogHandler { get; set; }
        public string ServerUrl { get; set; }
        public int Timeout { get; set; }

        /// <summary>
        /// Opens nothing and returns false; clients are opened on demand by GetPlc.
        /// </summary>
        public bool Connect()
        {
            return false;
        }

        public object Read(object obj)
        {
            try
            {
                if (obj is List<PlcParam> list)
                {
                    var listRes = new List<PlcParam>();
                    if (list != null && list.Count > 0)
                    {
                        if (ver == "2.0")
                        {
                            // Group 1 is the DB number, group 2 the byte offset and group 3 an
                            // optional bit of up to two digits. "DB1.DBW10" gives 1 and 10, and
                            // "DB1.DBX4.3" gives 1, 4 and 3. The dot after the DB number is
                            // unescaped, so any single character is accepted there.
                            string rule = $"^DB([\\d]+).[a-zA-Z]*([\\d]+)[.]?([\\d]{{0,2}})$";

                            // Grouping on the text before the first dot, such as "DB1", keeps each
                            // data block's reads apart. Groups come out in the order of their
                            // first appearance.
                            var groups = list.GroupBy(t => t.Address.Split('.')[0]);

                            foreach (var groupItem in groups)
                            {
                                // Each data block gets its own batches.
                                List<ReadBatch> batches = new List<ReadBatch>();
                                int.TryParse(groupItem.Key.Replace("DB", ""), out int iDb);

                                // An address the rule does not match leaves group 2 empty;
                                // int.Parse then throws, and the outer catch returns null.
                                var sortList = groupItem.ToList().OrderBy(x => int.Parse(Regex.Match(x.Address, rule).Groups[2].Value)).ToList();

                                var totalStart = int.MaxValue;
                                var lastStart = int.MinValue;
                                var batchStart = int.MaxValue;
                                var batchEnd = 0;
                                var lastBatchStart = int.MaxValue;
                                var lastLen = 0;
                                foreach (var item in sortList)
                                {
                                    var match = Regex.Match(item.Address, rule);
                                    if (!match.Success || match.Groups.Count < 3) continue;
                                    int.TryParse(match.Groups[2].Value, out int startAdr);

                                    // byte and bool entries count Length bytes, and all others
                                    // Length two-byte words, so an int with Length 2 spans 4
                                    // bytes.
                                    int numBytes = item.DataType == typeof(byte).FullName || item.DataType == typeof(bool).FullName ? item.Length : item.Length * 2;

                                    //最小地址
                                    if (startAdr < totalStart)
                                    {
                                        totalStart = startAdr;
                                    }

                                    //最大地址
                                    if (startAdr > lastStart)
                                    {
                                        // lastStart and lastLen track the highest offset and that
                                        // entry's size, which set the buffer length below.
                                        lastStart = startAdr;
                                        lastLen = numBytes;
                                    }

                                    // 将第一次赋值
                                    if (batchStart == int.MaxValue)
                                    {
                                        batchStart = startAdr;
                                    }

                                    // Example: entries at 0, 100 and 198 of 4 bytes each. The
                                    // third ends at 202, more than 200 past 0, so the range from 0
                                    // of 104 bytes is closed and a new one starts at 198. A range
                                    // also covers the gaps between its entries, and those bytes
                                    // are read too.
                                    var end = startAdr + numBytes;
                                    // 当地址的长度 > 200时，生成新的批次读取
                                    // An entry that opens its batch stays in it, however long.
                                    if (end - batchStart > 200 && startAdr != batchStart)
                                    {
                                        //生成批次
                                        batches.Add(new ReadBatch
                                        {
                                            Start = batchStart,
                                            Num = batchEnd - batchStart,
                                        });
                                        lastBatchStart = batchStart;
                                        batchStart = startAdr;
                                    }

                                    batchEnd = end;
                                }

                                // Closes the last open range. The lastBatchStart check stops that
                                // range from being added twice.
                                if (batchStart != lastBatchStart)
                                {
                                    //生成批次
                                    batches.Add(new ReadBatch
                                    {
                                        Start = batchStart,
                                        Num = batchEnd - batchStart,
                                    });
                                }

                                // The buffer runs from the lowest offset to the end of the highest
                                // entry. In the example above, 198 - 0 + 4 gives 202 bytes, and
                                // each range is copied in at its Start minus totalStart.
                                var totalBytes = lastStart == totalStart ? lastLen : lastStart - totalStart + lastLen;

                                var data = new byte[totalBytes];

                                // opLocker keeps a second read group or a write from taking pool
                                // clients while this group's tasks run.
                                lock (opLocker)
                                {
                                    //多线程读取
                                    var threadCount = Math.Min(maxPoolSize, batches.Count);
                                    // Batches are dealt round-robin. Worker k reads batches k,
                                    // k+threadCount, and so on. For example, 5 batches on 2
                                    // workers gives cycle 3, with worker 0 taking batches 0, 2 and
                                    // 4.
                                    var cycle = (int)Math.Ceiling((1.0 * batches.Count) / threadCount);
                                    try
                                    {
                                        // Each task borrows a client for each chunk through
                                        // ReadMultipleBytes, so no more than maxPoolSize tasks
                                        // run, and GetPlc can open a client for each of them.
                                        var tasks = new List<Task>();
                                        for (var i = 0; i < threadCount; i++)
                                        {
                                            var worker = i;
                                            tasks.Add(Task.Run(() =>
                                            {
                                                for (int j = 0; j < cycle; j++)
                                                {
                                                    var index = threadCount * j + worker;
                                                    if (index >= batches.Count) break;

                                                    var batch = batches[index];
                                                    var bytes = ReadMultipleBytes(batch.Num, iDb, batch.Start);
                                                    // A range counts only if all its bytes came back. A
                                                    // null or short result makes the task throw,
                                                    // Task.WaitAll then throws, and the catch returns
                                                    // null for the whole Read, dropping groups that were
                                                    // already decoded.
                                                    if (bytes != null && bytes.Count == batch.Num)
                                                    {
                                                        lock (dataLocker)
                                                        {
                                                            Array.Copy(bytes.ToArray(), 0, data, batch.Start - totalStart, batch.Num);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        throw new Exception("读取失败");
                                                    }
                                                }
                                            }));
                                        }
                                        Task.WaitAll(tasks.ToArray());
                                    }
                                    catch (Exception ex)
                                    {
                                        return null;
                                    }
                                }

                                //将读取值写入字典
                                for (int i = 0; i < sortList.Count; i++)
                                {
                                    var match = Regex.Match(sortList[i].Address, rule);
                                    if (!match.Success || match.Groups.Count < 3) continue;
                                    // index - totalStart is where the entry's bytes sit in data.
                                    int.TryParse(match.Groups[2].Value, out int index);//Index start
                                    byte bitAddr = 0;
                                    if (match.Groups.Count >= 4)
                                    {
                                        // An empty bit part does not parse, so bitAddr stays 0.
                                        byte.TryParse(match.Groups[3].Value, out bitAddr);
                                    }
                                    // The size here comes from the address text, not from DataType
                                    // as in the batching above: Length words by default, or Length
                                    // bytes when the pattern below matches.
                                    var len = sortList[i].Length * 2;

                                    //判断是否长度为byte，如果是，则通过bit.length取值
                                    var pattern = @"^DB([\d]+).DBX|DBB([\d]+)[.]?([\d]{0,2})$";
                                    if (Regex.Match(sortList[i].Address, pattern).Success)
                                    {
                                        len = sortList[i].Length;
                                    }

                                    byte[] b = new byte[len];
                                    Array.Copy(data, index - totalStart, b, 0, len);

                                    sortList[i].DataValue = MapS7Val(sortList[i].DataType, b, bitAddr);
                                }

                                //列表添加
                                listRes.AddRange(sortList);
                            }

                            // Results are ordered by data block group and then by offset, not in
                            // the caller's order. listRes is returned only when it holds as many
                            // entries as the input.
                            return listRes.Count == list.Count ? listRes : null;

                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public object Write(object obj)
        {
            try
            {
                // Anything but a non-empty List<PlcParam>, or a ver other than "2.0", gives false.
                var list = obj as List<PlcParam>;
                if (list != null && list.Count > 0)
                {
                    if (ver == "2.0")
                    {
                        int iDb = 1;
                        var dataItems = new List<DataItem>();
                        list.ForEach(t =>
                        {
                            // Same address rule as Read. Entries it does not match, or whose
                            // offset does not parse, are left out of the write.
                            var reg = new Regex($"^DB([\\d]+).[a-zA-Z]*([\\d]+)[.]?([\\d]{{0,2}})$");
                            var match = reg.Match(t.Address);
                            if (match.Success && match.Groups.Count >= 3)
                            {
                                var strDb = match.Groups[1].Value;
                                var strStart = match.Groups[2].Value;
                                if (int.TryParse(strDb, out int dbNo))
                                {
                                    if (iDb != dbNo)
                                    {
                                        iDb = dbNo;
                                    }
                                }

                                if (!int.TryParse(strStart, out int start)) return;

                                // Each entry becomes its own DataItem in its own DB, with VarType
                                // from MapS7Type and Count set to Length times two.
                                var dataItem = new DataItem { DataType = DataType.DataBlock, DB = dbNo, StartByteAdr = start, Value = t.DataValue, VarType = MapS7Type(t.DataType), Count = t.Length * 2 };
                                // Only Bit items take the bit part of the address: "DB1.DBX4.3"
                                // targets bit 3 of byte 4.
                                if (dataItem.VarType == VarType.Bit)
                                {
                                    if (byte.TryParse(match.Groups[3].Value, out byte bit))
                                    {
                                        dataItem.BitAdr = bit;
                                    }
                                }

                                // char and char[] values are sent as the ASCII bytes of their
                                // text.
                                if (t.DataType == typeof(char).FullName || t.DataType == typeof(char[]).FullName)
                                {
                                    dataItem.Value = Encoding.ASCII.GetBytes(t.DataValue.ToString());
                                }
                                dataItems.Add(dataItem);
                            }
                        });


                        lock (opLocker)
                        {
                            // All items go out in one plc.Write on one borrowed client. With no
                            // connected client available, the write returns false without sending
                            // anything.
                            var plc = GetPlc();
                            try
                            {
                                if (plc == null || !plc.IsConnected) return false;
                                plc.Write(dataItems.ToArray());
                                return true;
                            }
                            catch (PlcException e)
                            {
                                //写入数据异常
                                if (e.ErrorCode == ErrorCode.WriteData)
                                {
                                    // Any PlcException gives false: a WriteData error returns
                                    // here, and other codes leave the catch and reach the final
                                    // return false. The finally block returns the client to the
                                    // pool in both cases.
                                    return false;
                                }
                            }
                            finally
                            {
                                BackPlc(plc);
                            }
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads numBytes from the DB in chunks of at most 200 bytes, appending each in order.
        /// Every chunk borrows a client and gives it back in finally. Example: 450 bytes from
        /// offset 10 are read as 200 at 10, 200 at 210 and 50 at 410. Returns null when no
        /// connected client is available or the controller reports an error. Returns an empty list
        /// when ReadBytes gives null, which the caller's length check also rejects.
        /// </summary>
        private List<byte> ReadMultipleBytes(int numBytes, int db, int startByteAdr = 0)
        {
            List<byte> bs = new List<byte>();
            int startAdr = startByteAdr;
            while (numBytes > 0)
            {
                int readByteLimit = Math.Min(numBytes, 200); //日常的PLC(S200 Smart)单次最大可读取加循环读取444个
                var plc = GetPlc();
                try
                {

                    if (plc == null || !plc.IsConnected) return null;
                    //数据读取
                    var data = plc.ReadBytes(DataType.DataBlock, db, startAdr, readByteLimit);
                    if (data == null) return new List<byte>();

                    bs.AddRange(data);

                    numBytes -= readByteLimit;
                    startAdr += readByteLimit;
                }
                catch (PlcException)
                {
                    //读取数据异常
                    // Any controller error fails the read; retrying the same chunk under the
                    // operation lock would hang the read for as long as the error lasts.
                    return null;
                }
                finally
                {
                    BackPlc(plc);
                }
            }
            return bs;
        }

        /// <summary>
        /// Builds big-endian bytes: on a little-endian machine, BitConverter's output is reversed,
        /// so short 0x1234 gives 12 34. Strings are encoded with the given encoding and returned as
        /// they are, with no header and no reversal. A DataType not listed leaves valueByte null,
        /// and Array.Reverse then throws ArgumentNullException.
        /// </summary>
        public static byte[] ConvertToBytes(PlcParam p, Encoding encoding)
        {
            byte[] valueByte = null;
            if (p.DataType == typeof(bool).FullName)
            {
                bool val = Convert.ToBoolean(p.DataValue);
                valueByte = BitConverter.GetBytes(val);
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

            if (p.DataType == typeof(string).FullName)
            {
                string val = Convert.ToString(p.DataValue);
                valueByte = encoding.GetBytes(val);
                return valueByte;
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

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(valueByte);
            }
            return valueByte;

        }

        public bool DisConnect()
        {
            try
            {
                // Closes only the idle clients in availablePlcs and empties plcPool. A client lent
                // out at that moment is not closed here; if still connected, BackPlc puts it back
                // into availablePlcs. Returns false only when closing throws.
                lock (locker)
                {
                    while (availablePlcs.TryTake(out var plc))
                    {
                        if (plc.IsConnected)
                        {
                            plc.Close();
                        }
                    }
                    plcPool.Clear();
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Maps a full .NET type name to the S7.Net VarType used for writing: short to Int, int to
        /// DInt, ushort to Word, uint to DWord, string to S7String and char[] to String. char, and
        /// any name that is unknown or does not resolve, fall back to Byte.
        /// </summary>
        private VarType MapS7Type(string typeName)
        {
            Type type = System.Type.GetType(typeName);

            if (type == typeof(bool)) return VarType.Bit;
            else if (type == typeof(byte)) return VarType.Byte;
            else if (type == typeof(short)) return VarType.Int;
            else if (type == typeof(int)) return VarType.DInt;
            else if (type == typeof(float)) return VarType.Real;
            else if (type == typeof(double)) return VarType.LReal;
            else if (type == typeof(char)) return VarType.Byte;
            else if (type == typeof(ushort)) return VarType.Word;
            else if (type == typeof(uint)) return VarType.DWord;
            else if (type == typeof(string)) return VarType.S7String;
            else if (type == typeof(char[])) return VarType.String;
            else if (type == typeof(System.DateTime)) return VarType.DateTime;
            else return VarType.Byte;
        }

        /// <summary>
        /// Decodes an entry's bytes with the matching S7.Net type, the read-side partner of
        /// MapS7Type. bool takes bit bitAddr of the first byte, and a type name not listed is read
        /// as a Word.
        /// </summary>
        private object MapS7Val(string dataType, byte[] tmpData, byte bitAddr = 0)
        {
            if (dataType == typeof(string).FullName)
            {
                return S7.Net.Types.S7String.FromByteArray(tmpData);
            }
            else if (dataType == typeof(bool).FullName)
            {
                return S7.Net.Types.Bit.FromByte(tmpData[0], bitAddr);
            }
            else if (dataType == typeof(byte).FullName)
            {
                return S7.Net.Types.Byte.FromByteArray(tmpData);
            }
            else if (dataType == typeof(short).FullName)
            {
                return S7.Net.Types.Int.FromByteArray(tmpData);
            }
            else if (dataType == typeof(int).FullName)
            {
                return S7.Net.Types.DInt.FromByteArray(tmpData);
            }
            else if (dataType == typeof(uint).FullName)
            {
                return S7.Net.Types.DWord.FromByteArray(tmpData);
            }
            else if (dataType == typeof(ushort).FullName)
            {
                return S7.Net.Types.Word.FromByteArray(tmpData);
            }
            else if (dataType == typeof(float).FullName)
            {
                return S7.Net.Types.Real.FromByteArray(tmpData);
            }
            else if (dataType == typeof(double).FullName)
            {
                return S7.Net.Types.LReal.FromByteArray(tmpData);
            }
            else if (dataType == typeof(char).FullName)
            {
                return S7.Net.Types.Byte.FromByteArray(tmpData);
            }
            else if (dataType == typeof(char[]).FullName)
            {
                return S7.Net.Types.String.FromByteArray(tmpData);
            }
            else if (dataType == typeof(System.DateTime).FullName)
            {
                return S7.Net.Types.DateTime.FromByteArray(tmpData);
            }
            else
            {
                return S7.Net.Types.Word.FromByteArray(tmpData);
            }
        }
        #endregion

        #region Connection Pool Methods
        /// <summary>
        /// Lends a client. Idle clients are tried first, each reopened for up to 3 seconds if it
        /// has dropped; one that still is not connected is closed and removed from plcPool. With
        /// none idle, a new client is opened while plcPool is below maxPoolSize. Otherwise null
        /// comes back at once, without waiting for a client to be returned. All opening happens
        /// under locker, so a slow open holds up every other GetPlc and BackPlc call.
        /// </summary>
        public Plc GetPlc()
        {
            try
            {
                lock (locker)
                {
                    while (availablePlcs.TryTake(out var plc))
                    {
                        if (!plc.IsConnected)
                        {
                            plc.OpenAsync().Wait(1000 * 3);
                        }

                        if (plc.IsConnected)
                        {
                            return plc;
                        }
                        else
                        {
                            plc.Close();
                            plcPool.Remove(plc);
                        }
                    }

                    if (plcPool.Count < maxPoolSize)
                    {
                        var plc = new Plc(cpuType, ip, port, rack, slot);
                        // Wait stops waiting after 3 seconds, and IsConnected then decides whether
                        // the client joins the pool.
                        plc.OpenAsync().Wait(1000 * 3);
                        if (plc.IsConnected)
                        {
                            plcPool.Add(plc);
                            return plc;
                        }
                        else
                        {
                            // An open that did not finish in time is closed, so it leaves no
                            // socket behind.
                            plc.Close();
                            return null;
                        }
                            
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Connected clients go back to availablePlcs for reuse. A null or dropped one is removed
        /// from plcPool, which frees a slot under maxPoolSize for GetPlc.
        /// </summary>
        public void BackPlc(Plc plc)
        {
            try
            {
                lock (locker)
                {
                    if (plc == null || !plc.IsConnected)
                    {
                        plcPool.Remove(plc);
                        return;
                    }
                    availablePlcs.Add(plc);
                }
            }
            catch (Exception ex)
            {

            }
        }
        #endregion

        #region Dispose
        ~Comm_S7Net_v2()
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
        /// pool's idle clients; the finalizer path just sets the flag.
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

        /// <summary>
        /// One contiguous read range in a data block. Start is its byte offset and Num its byte
        /// count, including any gaps between the entries it covers.
        /// </summary>
        private class ReadBatch
        {
            public int Start;
            public int Num;
        }

    }
}
