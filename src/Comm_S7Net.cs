/*
 * Moves values between lists of PlcParam and the data blocks of a Siemens S7 controller through
 * one shared S7.Net Plc connection. A regex splits each address into a DB number, a byte offset
 * and an optional bit number. Reads group parameters by the text before the first dot and fetch
 * the byte span that covers the whole group, in requests of at most 200 bytes. Each parameter's
 * bytes are then cut out of that span and decoded by DataType and by the string mode in type.
 * Writes either hand S7.Net one DataItem per parameter (when ver is "1.0" or type is 4), or encode
 * all values big-endian into one run written from the lowest offset, falling back to one write per
 * parameter when the values are not back to back in one block; every controller access runs under
 * locker after Connect, and Read and Write catch every exception and report failure as null or
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using S7.Net;
using S7.Net.Types;
using PRIRATIX.Modular.Log;
using VarType = S7.Net.VarType;
namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// Implements IPlcComm over S7.Net. One instance holds one connection and the string-encoding
    /// settings that all of its reads and writes use.
    /// </summary>
    public class Comm_S7Net : IPlcComm, IDisposable
    {
        /// <summary>
        /// ÖÐÎÄ×Ö·û´®µÄ±àÂë¸ñÊ½
        /// 1:UTF-16    2:GB2312    3:GB2312+BCD²¹³ä
        /// </summary>
        private int type = 0;
        /// <summary>
        /// Selects the code path. "1.0" makes Read fetch in batches and decode through S7.Net
        /// types, and makes Write use DataItems; any other value uses the single-span read and the
        /// packed byte write.
        /// </summary>
        private string ver = "";

        /// <summary>
        /// The one connection shared by every call. Read and Write use it only inside lock (locker)
        /// blocks, after Connect.
        /// </summary>
        S7.Net.Plc plc;
        /// <summary>
        /// Only builds the Plc object and opens nothing; the first Read or Write connects. type
        /// picks how string values are laid out in the block, and ver picks the read and write
        /// path.
        /// </summary>
        public Comm_S7Net(CpuType cpuType, string ip, int port, short rack = 0, short slot = 0, int type = 0, string ver = "")
        {
            plc = new Plc(cpuType, ip, port, rack, slot);
            this.type = type;
            this.ver = ver;
        }
        /// <summary>
        /// Serialises Connect and the requests of one read or write group, so concurrent callers do
        /// not interleave requests on the shared connection.
        /// </summary>
        private object locker = new object();

        #region IDisposable implementation

        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Wraps IntPtr.Zero, so it refers to no open file. It is disposed together with the
        /// object.
        /// </summary>
        private SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            // Dispose(true) also closes the controller connection through DisConnect.
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the
        // runtime from inside the finalizer and you should not reference
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (this.disposed) return;

            // If disposing equals true, dispose all managed
            // and unmanaged resources.
            if (disposing)
            {
                // Dispose managed resources.
                handle.Dispose();

                // Runs only on the disposing path. The finalizer path skips it because plc is a
                // managed object that may already have been finalized.
                DisConnect();
            }

            // Note disposing has been done.
            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~Comm_S7Net()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion
        /// <summary>
        /// Ê§°Ü·µ»Ønull
        /// </summary>
        /// <param name="obj">paramList</param>
        /// <returns></returns>
        public object Read(object obj)
        {
            // Any exception ends here and the method returns null. This includes regex parsing,
            // array copies outside the buffer and connection errors.
            try
            {
                // An argument that is not a List<PlcParam>, or an empty list, skips everything and
                // returns null.
                var paramList = obj as List<PlcParam>;
                var results = new List<PlcParam>();
                if (paramList != null && paramList.Count > 0)
                {
                    if (ver == "1.0")
                    {
                        // Group 1 is the DB number and group 2 the byte offset after the area
                        // letters. Group 3 holds up to two digits after the optional dot and is
                        // used as the bit number.
                        string rule = @"^DB([\d]+).[a-zA-Z]*([\d]+)[.]?([\d]{0,2})$";
                        // The key is the text before the first dot, e.g. "DB5.DBW10" gives "DB5".
                        // Each group therefore covers one data block and is read separately.
                        var list = paramList.GroupBy(t => t.Address.Split('.')[0]).ToList();
                        foreach (var item in list)
                        {
                            // The DB number comes from the group key, not from the regex. A key
                            // that does not parse leaves iDb at 0.
                            int.TryParse(item.Key.Replace("DB", ""), out int iDb);

                            // Items are sorted by byte offset so batches grow from low to high
                            // addresses. An address the rule does not match yields an empty group,
                            // so int.Parse throws and the whole Read returns null.
                            var sortList = item.ToList().OrderBy(x => int.Parse(Regex.Match(x.Address, rule).Groups[2].Value)).ToList();
                            List<ReadBatch> batches = new List<ReadBatch>();
                            // start and end are the lowest and highest offsets in the group.
                            // batchStart and batchEnd bound the batch being built, and
                            // lastBatchStart remembers the start of the batch stored most
                            // recently.
                            int start = int.MaxValue;
                            int end = int.MinValue;
                            int batchStart = int.MaxValue;
                            int batchEnd = 0;
                            int lastBatchStart = int.MaxValue;
                            int lastLen = 0;
                            foreach (var it in sortList)
                            {
                                var m = Regex.Match(it.Address, rule);
                                if (!m.Success || m.Groups.Count < 3) continue;
                                int.TryParse(m.Groups[2].Value, out int iStart);
                                int tmpLen;
                                // Byte and bool parameters take Length bytes. Every other type
                                // takes Length 16-bit words, i.e. Length * 2 bytes.
                                if (it.DataType == typeof(byte).FullName || it.DataType == typeof(bool).FullName)
                                    tmpLen = it.Length;
                                else tmpLen = it.Length * 2;
                                if (iStart < start)
                                    start = iStart;
                                // lastLen is the byte length of the item at the highest offset. It
                                // is needed below to know where the covered span ends.
                                if (iStart > end)
                                {
                                    end = iStart;
                                    lastLen = tmpLen;
                                }
                                // The first item opens the first batch.
                                if (batchStart == int.MaxValue)
                                    batchStart = iStart;
                                int currEnd = iStart + tmpLen;
                                // One read request may cover at most 200 bytes. Example:
                                // batchStart 0, an item at 150 with 60 bytes gives currEnd 210.
                                // That is over 200, so the batch closed so far (0 up to the
                                // previous item's end) is stored and a new batch starts at 150.
                                // An item that opens its batch stays in it, however long.
                                if (currEnd - batchStart > 200 && iStart != batchStart)//200Îª²éÑ¯Ö¸ÁîµÄÏÞÖÆ
                                {
                                    batches.Add(new ReadBatch { Start = batchStart, Num = batchEnd - batchStart });
                                    lastBatchStart = batchStart;
                                    batchStart = iStart;
                                }
                                // The open batch now reaches to the end of the current item. This
                                // end is what gets stored when a later item goes over the limit.
                                batchEnd = currEnd;
                            }
                            // Stores the last open batch. If no item matched, batchStart and
                            // lastBatchStart are both still int.MaxValue, so nothing is stored and
                            // no request is sent for the group.
                            if (batchStart != lastBatchStart)
                                batches.Add(new ReadBatch { Start = batchStart, Num = batchEnd - batchStart });
                            // Size of the buffer, from start to the end of the highest item.
                            // Example: an int at offset 0 (4 bytes) and a real at offset 10 with
                            // Length 2 give 10 - 0 + 4 = 14 bytes.
                            int len = end == start ? lastLen : end - start + lastLen;
                            byte[] buffer = new byte[len];
                            lock (locker)
                            {
                                // Connect opens only when needed. The result is checked through
                                // IsConnected, not through Connect's return value.
                                Connect();
                                if (plc.IsConnected)
                                {
                                    foreach (var b in batches)
                                    {
                                        // A batch is split further only if it exceeds 200 bytes.
                                        // That happens only when an item starting where the batch
                                        // starts is longer than 200 bytes by itself.
                                        var tmpData = ReadMultipleBytes(b.Num, iDb, b.Start);
                                        // A missing or short batch fails the whole Read and
                                        // discards the groups already read.
                                        if (tmpData != null && tmpData.Count == b.Num)
                                        {
                                            // Each batch is placed at its offset relative to
                                            // start, so gaps between batches stay zero in the
                                            // buffer.
                                            Array.Copy(tmpData.ToArray(), 0, buffer, b.Start - start, b.Num);
                                        }
                                        else
                                        {
                                            // Returning from inside the lock releases it.
                                            return null;
                                        }

                                    }
                                }
                                else
                                {
                                    return null;
                                }
                            }
                            for (int i = 0; i < sortList.Count; i++)
                            {
                                var m = Regex.Match(sortList[i].Address, rule);
                                if (!m.Success || m.Groups.Count < 3) continue;
                                int.TryParse(m.Groups[2].Value, out int iStart);
                                // With no bit digits, TryParse fails and sets iBit to 0, so a bool
                                // address without a bit number reads bit 0.
                                byte iBit = 0;
                                if (m.Groups.Count >= 4)
                                    byte.TryParse(m.Groups[3].Value, out iBit);

                                // The default slice is Length words. The pattern below switches it
                                // to Length bytes.
                                var tmpLen = sortList[i].Length * 2;
                                // The bar splits the whole pattern into two alternatives. An
                                // address matches if it begins with DB, digits, any character and
                                // DBX, or if it ends with DBB, digits and an optional bit suffix.
                                string pattern = @"^DB([\d]+).DBX|DBB([\d]+)[.]?([\d]{0,2})$";
                                if (Regex.Match(sortList[i].Address, pattern).Success)
                                    tmpLen = sortList[i].Length;
                                byte[] tmpData = new byte[tmpLen];//int*2 nächstpair°ö¹ü
                                var dis = iStart - start;
                                // A slice that runs past the buffer throws, and the whole Read
                                // returns null.
                                Array.Copy(buffer, dis, tmpData, 0, tmpLen);//ÒòÎªpair°ö¹üÎªÅ¼Êý £¬int32/float32ÀàÐÍ¶ÁÈ¡Ê±³¤¶È¶àÒ»¸ö×Ö½Ú
                                // MapS7Val decodes the big-endian slice with the S7.Net type that
                                // matches DataType.
                                sortList[i].DataValue = MapS7Val(sortList[i].DataType, tmpData, iBit);
                            }
                            // The same PlcParam objects are returned with DataValue filled in.
                            // They are ordered by group and then by offset, not in input order.
                            results.AddRange(sortList);
                        }
                        return results.Count == paramList.Count ? results : null;
                    }
                    else
                    {
                        // Single-span path: one read per group, from the lowest offset to the end
                        // of the highest item, then decoding by hand.
                        var list = paramList.GroupBy(t => t.Address.Split('.')[0]).ToList();
                        foreach (var item in list)
                        {
                            var sortList = item.ToList();
                            // iDb starts at 1 and ends as the DB number of the last matching item
                            // in the group.
                            int iDb = 1;
                            int start = int.MaxValue;
                            int end = int.MinValue;
                            int lastLen = 0;
                            // First pass: finds the lowest offset, the highest offset and the
                            // Length of the item at the highest offset. Items that do not match
                            // are ignored here but are still returned below.
                            sortList.ForEach(delegate (PlcParam t)
                            {
                                string rule = @"^DB([\d]+).[a-zA-Z]*([\d]+)[.]?([\d]{0,2})$";
                                Match m = Regex.Match(t.Address, rule);
                                if (m.Success && m.Groups.Count >= 3)
                                {
                                    string strDb = m.Groups[1].Value;
                                    string strStart = m.Groups[2].Value;
                                    if (int.TryParse(strDb, out int db) && iDb != db)
                                    {
                                        iDb = db;
                                    }
                                    if (int.TryParse(strStart, out int iStart))
                                    {
                                        start = start <= iStart ? start : iStart;
                                        if (end < iStart)
                                        {
                                            end = iStart;
                                            lastLen = t.Length;
                                        }
                                    }
                                }
                            });
                            // Here every type counts Length * 2 bytes. Example: items at offsets 0
                            // and 8, the one at 8 with Length 2, give 8 - 0 + 4 = 12 bytes.
                            int len = end == start ? lastLen * 2 : end - start + lastLen * 2;//int64/float64¶Ô×¼2×Ö½ÚµÄÇé¿ö
                            List<byte> bytesList = null;
                            lock (locker)
                            {
                                Connect();
                                if (plc.IsConnected)
                                {
                                    bytesList = ReadMultipleBytes(len, iDb, start);//´Ó0¿ªÊ¼¶Á Êý¾ÝÒÆÎ»
                                }
                            }
                            // A failed or short read skips this group's parameters. The other
                            // groups are still read, but the count check at the end then returns
                            // null.
                            if (bytesList != null && bytesList.Count == len)
                            {
                                byte[] buffer = bytesList.ToArray();
                                sortList.ForEach(delegate (PlcParam t)
                                {
                                    string rule = @"^DB([\d]+).[a-zA-Z]*([\d]+)[.]?([\d]{0,2})$";
                                    Match m = Regex.Match(t.Address, rule);
                                    if (m.Success && m.Groups.Count >= 3)
                                    {
                                        string strStart = m.Groups[2].Value;
                                        if (int.TryParse(strStart, out int iStart))
                                        {
                                            int dis = iStart - start;
                                            // Every slice takes Length * 2 bytes, so a byte or
                                            // bool parameter with Length 1 reads two bytes.
                                            int num = t.Length * 2;
                                            byte[] tmp = new byte[num];
                                            Array.Copy(buffer, dis, tmp, 0, num);
                                            if (t.DataType == typeof(string).FullName)
                                            {
                                                // Layout: a 2-byte header word, then a 2-byte
                                                // character count, then that many big-endian UTF-16
                                                // characters starting 4 bytes in.
                                                if (type == 1)//utf16;Âäºó»»ÐÐ×ª»»ºóÊýÖµÎª2×Ö½Ú±í´ïµÄ×Ö·û´®+'0x0a'+'0x00'×ö½áÊø
                                                {
                                                    byte[] strIndex = new byte[2];
                                                    byte[] strLen = new byte[2];
                                                    Array.Copy(buffer, dis, strIndex, 0, 2);
                                                    Array.Copy(buffer, dis + 2, strLen, 0, 2);
                                                    string sIndex = PlcHelper.Bin2Hex(strIndex);
                                                    int iIndex = Convert.ToInt32(sIndex, 16);
                                                    string sLen = PlcHelper.Bin2Hex(strLen);
                                                    int iLen = Convert.ToInt32(sLen, 16);
                                                    // iLen * 2 bytes are taken from the full buffer
                                                    // rather than from tmp, so the text may run past
                                                    // this item's own slice.
                                                    byte[] strIndexTmp = new byte[iLen * 2];
                                                    Array.Copy(buffer, dis + 4, strIndexTmp, 0, iLen * 2);
                                                    t.DataValue = Encoding.BigEndianUnicode.GetString(strIndexTmp).Replace("\0", "");
                                                }
                                                else if (type == 2)//gb2312
                                                {
                                                    // Layout: one header byte, one length byte, then
                                                    // that many bytes decoded as ASCII.
                                                    byte strIndex = buffer[dis];
                                                    byte strLen = buffer[dis + 1];
                                                    byte[] strIndexTmp = new byte[strLen];
                                                    Array.Copy(buffer, dis + 2, strIndexTmp, 0, strLen);
                                                    t.DataValue = Encoding.ASCII.GetString(strIndexTmp).Replace("\0", "");
                                                }
                                                else if (type == 3)
                                                {
                                                    // Reads the same byte layout as mode 2.
                                                    byte strIndex = buffer[dis];
                                                    byte strLen = buffer[dis + 1];
                                                    byte[] strIndexTmp = new byte[strLen];
                                                    Array.Copy(buffer, dis + 2, strIndexTmp, 0, strLen);
                                                    t.DataValue = Encoding.ASCII.GetString(strIndexTmp).Replace("\0", "");
                                                }
                                                else if (type == 4)
                                                {
                                                    // S7String reads the S7 string layout: a maximum
                                                    // length byte, an actual length byte, then the
                                                    // characters.
                                                    t.DataValue = S7String.FromByteArray(tmp);
                                                }
                                                else
                                                {
                                                    // Any other mode decodes the whole slice as ASCII,
                                                    // with NUL padding removed.
                                                    t.DataValue = Encoding.ASCII.GetString(tmp).Replace("\0", "");
                                                }
                                            }
                                            else if (t.DataType == typeof(bool).FullName)
                                            {
                                                // The bit number comes from the address; without
                                                // one, TryParse fails and DataValue is left
                                                // unchanged. Bits 8 and above select a later byte of
                                                // the slice, e.g. bit 10 reads byte 1.
                                                if (int.TryParse(m.Groups[3].Value, out int bit))
                                                {
                                                    int index = bit / 8;//×Ö½ÚºÅ
                                                    if (tmp.Length >= index + 1)
                                                    {
                                                        int val = tmp[index];
                                                        val = PlcHelper.GetBit(val, bit);
                                                        t.DataValue = PlcHelper.ChangeType(val, t.DataType);
                                                    }
                                                }
                                            }
                                            else if (t.DataType == typeof(float).FullName)
                                            {
                                                // The controller stores values big-endian, and the
                                                // reversed slice suits BitConverter on a
                                                // little-endian host. ToSingle takes the first 4
                                                // reversed bytes, so only Length 2 reads the value
                                                // at the address itself.
                                                t.DataValue = BitConverter.ToSingle(tmp.Reverse().ToArray(), 0);
                                            }
                                            else if (t.DataType == typeof(double).FullName)
                                            {
                                                // A double needs Length 4 for its 8 bytes. A shorter
                                                // slice throws, and the Read returns null.
                                                t.DataValue = BitConverter.ToDouble(tmp.Reverse().ToArray(), 0);
                                            }
                                            else if (t.DataType == typeof(uint).FullName)
                                            {
                                                // Parsed as unsigned, so a value above
                                                // int.MaxValue does not overflow.
                                                t.DataValue = Convert.ToUInt32(PlcHelper.Bin2Hex(tmp), 16);
                                            }
                                            else
                                            {
                                                // Convert.ToInt32 with base 16 accepts at most eight
                                                // hex digits and reads eight of them as two's
                                                // complement. The int is then converted to DataType
                                                // by PlcHelper.ChangeType.
                                                string sval = PlcHelper.Bin2Hex(tmp);
                                                int val = Convert.ToInt32(sval, 16);
                                                t.DataValue = PlcHelper.ChangeType(val, t.DataType);
                                            }
                                        }
                                    }
                                });
                                results.AddRange(sortList);
                            }
                        }
                        // Non-null only when the read of every group succeeded. Parameters whose
                        // address did not match are then returned with DataValue unchanged.
                        return results.Count == paramList.Count ? results : null;
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Swaps each pair of adjacent bytes in place, turning little-endian 16-bit units into
        /// big-endian ones; e.g. 41 00 becomes 00 41. The length must be even; an odd length throws
        /// at the last pair.
        /// </summary>
        private void SwapBytePairs(byte[] b)
        {
            byte tmp;
            for (int i = 0; i < b.Length; i = i + 2)
            {
                tmp = b[i];
                b[i] = b[i + 1];
                b[i + 1] = tmp;
            }
        }
        /// <summary>
        /// Ð´plc,Ê§°Ü·µ»Øfalse
        /// </summary>
        /// <param name="obj">List<PlcParam></param>
        /// <returns></returns>
        public object WriteOld(object obj)
        {
            // Encodes like the packed path of Write, with mode 4 strings added. Any exception
            // returns false.
            try
            {
                var paramList = obj as List<PlcParam>;
                if (paramList != null && paramList.Count > 0)
                {
                    // iDb ends as the DB number of the last parameter. start is the lowest offset
                    // and becomes the write address, and sum is the byte budget the run is cut to.
                    int iDb = 1;
                    int start = int.MaxValue;
                    int end = int.MinValue;
                    int sum = 0;
                    List<byte> bytesList = new List<byte>();
                    // next is the byte right after those packed so far. packed stays true while
                    // each parameter starts there, in the data block of the first.
                    int next = -1;
                    bool packed = true;
                    paramList.ForEach(delegate (PlcParam t)
                    {
                        // This rule has no bit suffix. An address such as DB1.DBX0.3 does not
                        // match, so its parameter is skipped and nothing is written for it.
                        string rule = @"^DB([\d]+).[a-zA-Z]*([\d]+)$";
                        Match m = Regex.Match(t.Address, rule);
                        if (m.Success && m.Groups.Count >= 3)
                        {
                            string strDb = m.Groups[1].Value;
                            string strStart = m.Groups[2].Value;
                            if (int.TryParse(strDb, out int db) && iDb != db)
                            {
                                // A change of data block after the first parameter ends packing.
                                packed &= next < 0;
                                iDb = db;
                            }
                            if (int.TryParse(strStart, out int iStart))
                            {
                                // Example: DB1.DBW0 with Length 1 sets next to 2. DB1.DBD2 then
                                // starts at next and keeps packed true, whereas DB1.DBD4 would
                                // clear it.
                                packed &= next < 0 || iStart == next;
                                start = start <= iStart ? start : iStart;
                                end = end >= iStart ? end : iStart;
                                // sum counts Length * 2 bytes for each parameter. Bytes beyond it
                                // are cut off before writing.
                                sum += t.Length * 2;
                                Encoding encoding = new ASCIIEncoding();
                                if (t.DataType == typeof(string).FullName && type == 1)
                                {
                                    encoding = new UTF8Encoding();
                                    string data = Convert.ToString(t.DataValue);
                                    // Encoding.Unicode gives little-endian UTF-16, and the swap
                                    // makes it big-endian.
                                    var val = Encoding.Unicode.GetBytes(data);
                                    SwapBytePairs(val);
                                    // The character count as a big-endian 16-bit value, used for
                                    // both header words. Example: "AB" gives 00 02 00 02 00 41 00
                                    // 42; with Length 6 the budget is 12 bytes, so all 8 bytes are
                                    // written.
                                    var len = BitConverter.GetBytes((Int16)(val.Length / 2));
                                    SwapBytePairs(len);
                                    bytesList.AddRange(len);//×ÖÖ¸ÕëÏà¶ÔÆ«ÒÆ
                                    bytesList.AddRange(len);//×Ö·ûÊý
                                    bytesList.AddRange(val);//×Ö·û
                                }
                                else if (t.DataType == typeof(string).FullName && type == 2)
                                {
                                    // Both header bytes hold the encoded byte count cast to byte,
                                    // so a count over 255 wraps.
                                    var tmpVal = ConvertToBytes(t, encoding);
                                    bytesList.Add((byte)tmpVal.Length);
                                    bytesList.Add((byte)tmpVal.Length);
                                    bytesList.AddRange(tmpVal);
                                }
                                else if (t.DataType == typeof(string).FullName && type == 3)
                                {
                                    // Adds two bytes to the budget for the header. With Length 5,
                                    // the header plus 10 padded bytes make 12 in all and fit
                                    // exactly.
                                    sum += 2;
                                    var val = ConvertToBytes(t, encoding);
                                    // Both header bytes hold the capacity, Length * 2, not the
                                    // text length. The text is then padded with zeros up to that
                                    // capacity.
                                    bytesList.Add((byte)(t.Length * 2));
                                    bytesList.Add((byte)(t.Length * 2));
                                    bytesList.AddRange(val);

                                    for (int i = val.Length; i < t.Length * 2; i++)
                                        bytesList.Add(0x00);
                                }
                                else if (t.DataType == typeof(string).FullName && type == 4)
                                {

                                    sum += 2;
                                    // ToByteArray gives the maximum length byte, the actual length
                                    // byte and the characters, with Length * 2 bytes reserved for
                                    // the characters. That is why the budget grows by 2.
                                    byte[] sval = S7String.ToByteArray(Convert.ToString(t.DataValue), t.Length * 2);
                                    bytesList.AddRange(sval);
                                }
                                else
                                {
                                    // The big-endian value is copied into a zeroed buffer of
                                    // Length * 2 bytes and cut or padded at its end. Example: int
                                    // 1 with Length 1 gives 00 00 00 01 and keeps only 00 00, so
                                    // Length must match the type's width.
                                    var val = ConvertToBytes(t, encoding);
                                    byte[] pval = new byte[t.Length * 2];
                                    Array.Copy(val, pval, Math.Min(val.Length, pval.Length));
                                    bytesList.AddRange(pval);
                                }
                                // next is start plus the bytes packed so far: the offset where the
                                // following parameter must start.
                                next = start + bytesList.Count;
                            }
                        }
                    });

                    // Parameters apart from each other, out of address order or in more than one
                    // data block are written one by one, each at its own address.
                    if (!packed && paramList.Count > 1)
                    {
                        // Each single-item call is packed by itself. All stops at the first failed
                        // write, so later parameters stay unwritten and false is returned.
                        return paramList.All(t => (bool)WriteOld(new List<PlcParam> { t }));
                    }
                    // Cuts the run to the budget. An empty run, e.g. when no address matched,
                    // writes nothing and returns true once connected.
                    int dataLen = Math.Min(sum, bytesList.Count);
                    byte[] buffer = new byte[dataLen];
                    Array.Copy(bytesList.ToArray(), 0, buffer, 0, dataLen);
                    lock (locker)
                    {
                        Connect();
                        if (plc.IsConnected)
                        {
                            // All values are written as one contiguous run starting at the lowest
                            // offset, in list order; parameters that are not so are written one by
                            // one above.
                            return WriteMultipleBytes(buffer.ToList(), iDb, start);
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Returns true only after the controller accepted the writes. It returns false when not
        /// connected or on any exception.
        /// </summary>
        public object Write(object obj)
        {
            try
            {
                var paramList = obj as List<PlcParam>;
                if (paramList != null && paramList.Count > 0)
                {
                    // ver "1.0" and mode 4 go through S7.Net DataItems, which encode each value by
                    // its VarType.
                    if (ver == "1.0" || type == 4)//4==鼶GB2312
                    {
                        int iDb = 1;
                        List<DataItem> dataItems = new List<DataItem>();
                        paramList.ForEach(delegate (PlcParam t)
                        {
                            string rule = @"^DB([\d]+).[a-zA-Z]*([\d]+)[.]?([\d]{0,2})$";
                            Match m = Regex.Match(t.Address, rule);
                            if (m.Success && m.Groups.Count >= 3)
                            {
                                string strDb = m.Groups[1].Value;
                                string strStart = m.Groups[2].Value;
                                // iDb is not used in this branch. Each item takes its own parsed
                                // DB number, db.
                                if (int.TryParse(strDb, out int db) && iDb != db)
                                    iDb = db;
                                
                                // The return leaves only the delegate. An item with an unparsable
                                // offset is skipped, and the remaining items are still written.
                                if (!int.TryParse(strStart, out int iStart))
                                    return;

                                // Each matching parameter becomes one item at its own DB and
                                // offset, with a Count of Length * 2.
                                var item = new DataItem
                                {
                                    DataType = S7.Net.DataType.DataBlock,
                                    DB = db,
                                    StartByteAdr = iStart,
                                    Value = t.DataValue,
                                    VarType = MapS7Type(t.DataType),
                                    Count = t.Length * 2
                                };
                                // Bool items take their bit number from the optional suffix.
                                // Without a suffix, BitAdr keeps its default.
                                if (item.VarType == S7.Net.VarType.Bit && byte.TryParse(m.Groups[3].Value, out byte result))
                                    item.BitAdr = result;
                                // char and char[] values are sent as their ASCII bytes.
                                if (t.DataType == typeof(char).FullName || t.DataType == typeof(char[]).FullName)
                                    item.Value = Encoding.ASCII.GetBytes(t.DataValue.ToString());
                                dataItems.Add(item);
                            }
                        });
                        lock (locker)
                        {
                            Connect();
                            if (plc.IsConnected)
                            {
                                // Sends all items at once. A controller error throws and ends in
                                // the catch, which returns false.
                                plc.Write(dataItems.ToArray());
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // Packed path, as in WriteOld but without the mode 4 branch, since mode 4
                        // never reaches here.
                        int iDb = 1;
                        int start = int.MaxValue;
                        int end = int.MinValue;
                        int sum = 0;
                        List<byte> bytesList = new List<byte>();
                        // next is the byte right after those packed so far. packed stays true while
                        // each parameter starts there, in the data block of the first.
                        int next = -1;
                        bool packed = true;

                        paramList.ForEach(delegate (PlcParam t)
                        {
                            string rule = @"^DB([\d]+).[a-zA-Z]*([\d]+)$";
                            Match m = Regex.Match(t.Address, rule);
                            if (m.Success && m.Groups.Count >= 3)
                            {
                                string strDb = m.Groups[1].Value;
                                string strStart = m.Groups[2].Value;
                                if (int.TryParse(strDb, out int db) && iDb != db)
                                {
                                    packed &= next < 0;
                                    iDb = db;
                                }
                                if (int.TryParse(strStart, out int iStart))
                                {
                                    packed &= next < 0 || iStart == next;
                                    start = start <= iStart ? start : iStart;
                                    end = end >= iStart ? end : iStart;
                                    sum += t.Length * 2;
                                    Encoding encoding = new ASCIIEncoding();
                                    if (t.DataType == typeof(string).FullName && type == 1)
                                    {
                                        encoding = new UTF8Encoding();
                                        string data = Convert.ToString(t.DataValue);
                                        var val = Encoding.Unicode.GetBytes(data);
                                        SwapBytePairs(val);
                                        var len = BitConverter.GetBytes((Int16)(val.Length / 2));
                                        SwapBytePairs(len);
                                        bytesList.AddRange(len);//×ÖÖ¸ÕëÏà¶ÔÆ«ÒÆ
                                        bytesList.AddRange(len);//×Ö·ûÊý
                                        bytesList.AddRange(val);//×Ö·û
                                    }
                                    else if (t.DataType == typeof(string).FullName && type == 2)
                                    {
                                        var tmpVal = ConvertToBytes(t, encoding);
                                        bytesList.Add((byte)tmpVal.Length);
                                        bytesList.Add((byte)tmpVal.Length);
                                        bytesList.AddRange(tmpVal);
                                    }
                                    else if (t.DataType == typeof(string).FullName && type == 3)
                                    {
                                        sum += 2;
                                        var val = ConvertToBytes(t, encoding);
                                        bytesList.Add((byte)(t.Length * 2));
                                        bytesList.Add((byte)(t.Length * 2));
                                        bytesList.AddRange(val);

                                        for (int i = val.Length; i < t.Length * 2; i++)
                                            bytesList.Add(0x00);
                                    }
                                    else
                                    {
                                        var val = ConvertToBytes(t, encoding);
                                        byte[] pval = new byte[t.Length * 2];
                                        Array.Copy(val, pval, Math.Min(val.Length, pval.Length));
                                        bytesList.AddRange(pval);
                                    }
                                    next = start + bytesList.Count;
                                }
                            }
                        });

                        // Parameters apart from each other, out of address order or in more than
                        // one data block are written one by one, each at its own address.
                        if (!packed && paramList.Count > 1)
                        {
                            // Each parameter goes through Write again as a one-item list. All
                            // stops at the first failure.
                            return paramList.All(t => (bool)Write(new List<PlcParam> { t }));
                        }
                        // Cuts the run to the byte budget, which includes the 2 header bytes of
                        // mode 3 strings.
                        int dataLen = Math.Min(sum, bytesList.Count);
                        byte[] buffer = new byte[dataLen];
                        Array.Copy(bytesList.ToArray(), 0, buffer, 0, dataLen);
                        lock (locker)
                        {
                            Connect();
                            if (plc.IsConnected)
                            {
                                // One contiguous write from the lowest offset; parameters out of
                                // address order were written one by one above.
                                return WriteMultipleBytes(buffer.ToList(), iDb, start);
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// ¶ÁÈ¡Êý¾Ý
        /// </summary>
        /// <param name="numBytes">×Ö½ÚÊý</param>
        /// <param name="db">DBºÅ</param>
        /// <param name="startByteAdr">ÆðʼλÖÃ</param>
        /// <returns></returns>
        private List<byte> ReadMultipleBytes(int numBytes, int db, int startByteAdr = 0)
        {
            // Fetches numBytes bytes in requests of at most 200. Example: 450 bytes from offset 10
            // reads 200 at 10, 200 at 210 and 50 at 410.
            List<byte> ret = new List<byte>();
            int start = startByteAdr;
            // A numBytes of zero or less returns an empty list without any request. Exceptions
            // other than PlcException reach the caller's catch.
            while (numBytes > 0)
            {
                int size = Math.Min(numBytes, 200);//200Îª²éÑ¯Ö¸ÁîµÄÏÞÖÆ
                try
                {
                    byte[] bytes = plc.ReadBytes(DataType.DataBlock, db, start, size);
                    // A null reply returns an empty list, which the callers' length checks treat
                    // as a failure.
                    if (bytes == null)
                        return new List<byte>();
                    ret.AddRange(bytes);
                    numBytes -= size;
                    start += size;
                }
                catch (PlcException)
                {
                    // Any controller error fails the read; retrying the same chunk under the lock
                    // would block every other caller for as long as the error lasts.
                    return null;
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes in chunks of at most 200 bytes, consuming the list as it goes. Returns false on any
        /// PlcException. The caller's list is emptied.
        /// </summary>
        private bool WriteMultipleBytes(List<byte> bytes, int db, int startByteAdr = 0)
        {
            // A failure partway leaves the earlier chunks written on the controller and the list
            // holding only the unsent bytes.
            int numBytes = bytes.Count;
            int start = startByteAdr;//×ÖÖ¸Õë
            while (numBytes > 0)
            {
                int size = Math.Min(numBytes, 200);//ÓÉÓÚ²¹³ä0.200´¦ºÍÊäÈëÒ»ÖÂ
                byte[] buffer = new byte[size];
                // Each chunk copies the head of the list. RemoveRange below advances the head
                // after a successful write.
                Array.Copy(bytes.ToArray(), 0, buffer, 0, size);
                try
                {
                    plc.WriteBytes(DataType.DataBlock, db, start, buffer);
                    bytes.RemoveRange(0, size);
                    numBytes -= size;
                    start += size;
                }
                catch (PlcException)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a value's bytes in controller order. Strings return early in the given encoding
        /// without reversal; other types come from BitConverter and are reversed to big-endian on a
        /// little-endian host, e.g. short 258 gives 02 01, reversed to 01 02.
        /// </summary>
        public static byte[] ConvertToBytes(PlcParam p, Encoding encoding)
        {
            byte[] val = null;
            if (p.DataType == typeof(bool).FullName)
            {
                bool bdata = Convert.ToBoolean(p.DataValue);
                // GetBytes(bool) yields one byte, 1 or 0.
                val = BitConverter.GetBytes(bdata);
            }
            if (p.DataType == typeof(byte).FullName)
            {
                byte bdata = Convert.ToByte(p.DataValue);
                val = BitConverter.GetBytes(bdata);
            }
            if (p.DataType == typeof(short).FullName)
            {
                short sdata = Convert.ToInt16(p.DataValue);
                val = BitConverter.GetBytes(sdata);
            }
            if (p.DataType == typeof(ushort).FullName)
            {
                ushort sdata = Convert.ToUInt16(p.DataValue);
                val = BitConverter.GetBytes(sdata);
            }
            if (p.DataType == typeof(int).FullName)
            {
                int idata = Convert.ToInt32(p.DataValue);
                val = BitConverter.GetBytes(idata);
            }
            if (p.DataType == typeof(uint).FullName)
            {
                uint idata = Convert.ToUInt32(p.DataValue);
                val = BitConverter.GetBytes(idata);
            }
            if (p.DataType == typeof(char).FullName)
            {
                char cdata = Convert.ToChar(p.DataValue);
                // A char yields its two UTF-16 bytes.
                val = BitConverter.GetBytes(cdata);
            }
            if (p.DataType == typeof(string).FullName)
            {
                string sdata = Convert.ToString(p.DataValue);
                val = encoding.GetBytes(sdata);
                return val;
            }
            if (p.DataType == typeof(float).FullName)
            {
                float fdata = Convert.ToSingle(p.DataValue);
                val = BitConverter.GetBytes(fdata);
            }
            if (p.DataType == typeof(double).FullName)
            {
                double ddata = Convert.ToDouble(p.DataValue);
                val = BitConverter.GetBytes(ddata);
            }
            // If no branch covers the DataType, val stays null. Array.Reverse then throws, and the
            // calling Write returns false.
            if (BitConverter.IsLittleEndian)//Ð¡¶ËÄ£Ê½×ªPLC´ó¶Ë
            {
                Array.Reverse(val);
            }
            return val;
        }
        /// <summary>
        /// Closes only an open connection and always returns true.
        /// </summary>
        public bool DisConnect()
        {
            if (plc.IsConnected)
            {
                plc.Close();
            }
            return true;
        }
        public bool Connect()
        {
            try
            {
                if (!plc.IsConnected)
                {
                    // Waits at most 3000 ms for the open. A connection still not open afterwards
                    // is closed, so the next call starts from a closed connection.
                    plc.OpenAsync().Wait(3000);
                }
                if (!plc.IsConnected)
                {
                    plc.Close();
                }
                return plc.IsConnected;
            }
            catch (Exception)
            {
                // Open failures surface through Wait as exceptions; they close the connection and
                // return false. Callers check IsConnected rather than this value.
                plc.Close();
                return false;
            }
        }
        public LogDelegate LogHandler { get; set; }
        public string ServerUrl { get; set; }
        public int Timeout { get; set; }
        /// <summary>
        /// Maps a type's full name to the S7.Net VarType used for DataItem writes. Any name not
        /// listed, or one Type.GetType cannot resolve, gives Byte. Example: "System.Int16" gives
        /// Int and "System.Int32" gives DInt.
        /// </summary>
        private VarType MapS7Type(string typeName)
        {
            Type type = Type.GetType(typeName);
            if (type == typeof(bool)) return VarType.Bit;
            if (type == typeof(byte)) return VarType.Byte;
            if (type == typeof(Int16)) return VarType.Int;
            if (type == typeof(int)) return VarType.DInt;
            if (type == typeof(float)) return VarType.Real;
            if (type == typeof(double)) return VarType.LReal;
            if (type == typeof(char)) return VarType.Byte;
            if (type == typeof(ushort)) return VarType.Word;
            if (type == typeof(uint)) return VarType.DWord;
            // string maps to S7String, and char[] to the plain S7 String type.
            if (type == typeof(string)) return VarType.S7String;
            if (type == typeof(char[])) return VarType.String;
            if (type == typeof(System.DateTime)) return VarType.DateTime;
            return VarType.Byte;
        }
        /// <summary>
        /// Decodes a big-endian slice on the batched read path, using the S7.Net type that matches
        /// the name. bool reads bit bitAddr of the first byte, and an unknown name is read as a
        /// Word.
        /// </summary>
        private object MapS7Val(string dataType, byte[] tmpData, byte bitAddr = 0)
        {
            if (dataType == typeof(string).FullName)
                return S7String.FromByteArray(tmpData);
            else if (dataType == typeof(bool).FullName)
                return Bit.FromByte(tmpData[0], bitAddr);
            else if (dataType == typeof(byte).FullName)
                return S7.Net.Types.Byte.FromByteArray(tmpData);
            else if (dataType == typeof(short).FullName)
                return Int.FromByteArray(tmpData);
            else if (dataType == typeof(int).FullName)
                return DInt.FromByteArray(tmpData);
            else if (dataType == typeof(uint).FullName)
                return DWord.FromByteArray(tmpData);
            else if (dataType == typeof(ushort).FullName)
                return Word.FromByteArray(tmpData);
            else if (dataType == typeof(float).FullName)
                return Real.FromByteArray(tmpData);
            else if (dataType == typeof(double).FullName)
                return LReal.FromByteArray(tmpData);
            else if (dataType == typeof(char).FullName)
                return S7.Net.Types.Byte.FromByteArray(tmpData);
            else if (dataType == typeof(char[]).FullName)
                return S7.Net.Types.String.FromByteArray(tmpData);
            else if (dataType == typeof(System.DateTime).FullName)
                return S7.Net.Types.DateTime.FromByteArray(tmpData);
            else
                return Word.FromByteArray(tmpData);
        }

        /// <summary>
        /// One read request of the batched path. Start is the absolute offset in the data block and
        /// Num the byte count; the bytes are stored at Start minus the group's lowest offset.
        /// </summary>
        class ReadBatch
        {
            public int Start;
            public int Num;
        }
    }
}
