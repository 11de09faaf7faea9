/*
 * Reads and writes PLC tags over Modbus TCP, turning a list of PlcParam into request frames sent
 * over one TcpClient and decoding the replies back into each tag's DataValue. The constructor
 * parses the endpoint and the byte-order options from the server string. Read groups tags by
 * AddrType and fetches each group's register span in chunks. Write packs contiguous tags into one
 * function 0x10 request or sends one request per tag. Both pass frames through SendAndReceive,
 * which holds a lock, reconnects when the socket looks offline and collects the reply, then
 * validate it with a Check method; LogHandler is called without a null check, so it has to be set
 * before Connect or DisConnect runs.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// Modbus TCP 通讯实现类
    /// </summary>
    public class Comm_ModbusTCP : IPlcComm, IDisposable
    {
        /// <summary>
        /// Guards _transferId; both fields are static, so every instance of the class draws
        /// transaction ids from one shared sequence.
        /// </summary>
        private static object _idLocker = new object();
        private static int _transferId = 0;

        /// <summary>
        /// Connect opens the socket to _endPoint; _server keeps the raw constructor string and is
        /// only used in log text.
        /// </summary>
        private IPEndPoint _endPoint;
        /// <summary>
        /// _tcpClient and _stream are replaced by Connect and released by DisConnect;
        /// SendAndReceive writes to and reads from _stream while holding _sendLocker.
        /// </summary>
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private string _server;
        /// <summary>
        /// _sendLocker is per instance, so one connection carries at most one request and reply
        /// exchange at a time.
        /// </summary>
        private object _sendLocker = new object();

        /// <summary>
        /// When mode is not 0, Read and Write reverse a tag's whole byte array. When swap is not 0,
        /// they exchange the two bytes inside every pair. With both set, the reversal comes first.
        /// </summary>
        private int mode = 0;//模式，默认为大端模式（高位在前各高字节在前）
        private int swap = 0;//排列方式，默认为ABCD
        /// <summary>
        /// prefix only affects string tags: Write puts two bytes in front of the text, (Length-1)*2
        /// and the text's byte count, and Read takes the second of them as the number of text bytes
        /// that follow.
        /// </summary>
        private bool prefix = false;//数据前缀
        /// <summary>
        /// With absolute, the address is sent unchanged as the register offset, though its leading
        /// decimal digit still picks the read function code.
        /// </summary>
        private bool absolute = false;//地址模式，true：地址10~24，false：地址10，size为15
        /// <summary>
        /// _station is the unit id put into every request and expected back in every reply; nothing
        /// here changes it from 1.
        /// </summary>
        private byte _station = 1;//站号

        public LogDelegate LogHandler { get; set; }

        public string ServerUrl { get; set; }

        /// <summary>
        /// 通讯超时时间，单位ms
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// The string has the form ip:port:L:R:P:A, and every part after the port is optional.
        /// Options are only read when a third part exists, and any value other than L, R, P or A
        /// leaves that option off. Malformed ip or port text makes Parse throw, and fewer than two
        /// parts throws on the index. No connection is made here; the first SendAndReceive opens it
        /// through Connect.
        /// </summary>
        public Comm_ModbusTCP(string serverUrl)
        {
            _server = serverUrl;
            string[] address = serverUrl.Split(':');
            IPAddress ip = IPAddress.Parse(address[0]);
            int port = int.Parse(address[1]);
            if (address.Length >= 3)
            {
                mode = address[2] == "L" ? 1 : 0;
                if (address.Length >= 4)
                {
                    swap = address[3] == "R" ? 1 : 0;
                }
                if (address.Length >= 5)
                {
                    prefix = address[4] == "P";
                }
                if (address.Length >= 6)
                {
                    absolute = address[5] == "A";
                }
            }
            _endPoint = new IPEndPoint(ip, port);
            // Timeout is the total time in ms that SendAndReceive spends sleeping while it waits
            // for a reply, counted in 100 ms steps.
            Timeout = 500;
        }

        /// <summary>
        /// Returns true both after closing a client and when none exists, and false only if closing
        /// throws. _stream is disposed but the reference is kept, so it is not usable until Connect
        /// replaces it.
        /// </summary>
        public bool DisConnect()
        {
            StringBuilder cStr = new StringBuilder();
            try
            {
                cStr.AppendFormat("\r\n[{0}]\r\n[{1}]断开连接", _server, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                if (_tcpClient != null)
                {
                    // A connected socket is shut down before it is closed so both directions end
                    // before the client is disposed; one whose connect failed is only closed. The
                    // client is then set to null so IsOnline reports offline afterwards.
                    if (_tcpClient.Connected)
                    {
                        _tcpClient.Client.Shutdown(SocketShutdown.Both);
                    }
                    _tcpClient.Client.Close();
                    _tcpClient.Close();
                    _tcpClient.Dispose();
                    _tcpClient = null;
                    cStr.AppendFormat("--成功");
                }
                else
                {
                    cStr.AppendFormat("--跳过,未实例化");
                }
                _stream?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                cStr.AppendFormat("--失败:{0}", ex.Message);
                return false;
            }
            finally
            {
                // Runs on success and on failure alike, so every call leaves exactly one log
                // entry.
                LogHandler(cStr.ToString());
            }
        }

        /// <summary>
        /// Always tears down the previous client first, so calling this on a live connection drops
        /// it and opens a new one, and DisConnect writes its own entry before this one.
        /// TcpClient.Connect blocks until it succeeds or fails; Timeout does not limit it.
        /// </summary>
        public bool Connect()
        {
            StringBuilder cStr = new StringBuilder();
            try
            {
                cStr.AppendFormat("\r\n[{0}]\r\n[{1}]连接", _server, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                DisConnect();
                _tcpClient = new TcpClient();
                _tcpClient.Connect(_endPoint);
                // _stream is only taken after the connect succeeds. On failure, _tcpClient keeps
                // the unconnected client, whose Connected is false, so IsOnline reports it
                // offline.
                _stream = _tcpClient.GetStream();
                cStr.AppendFormat("--成功");
                return true;
            }
            catch (Exception ex)
            {
                cStr.AppendFormat("--失败:{0}", ex.Message);
                return false;
            }
            finally
            {
                LogHandler(cStr.ToString());
            }
        }

        /// <summary>
        /// Poll waits up to 1000 microseconds for readability. A socket that is readable with zero
        /// bytes Available has been closed by the peer, so it counts as offline. A socket with
        /// pending bytes, or with nothing to read, counts as online only if Connected is true. Any
        /// exception yields false.
        /// </summary>
        private bool IsOnline()
        {
            try
            {
                if (_tcpClient != null && _tcpClient.Client != null)
                {
                    return (!_tcpClient.Client.Poll(1000, SelectMode.SelectRead) || _tcpClient.Client.Available != 0) && _tcpClient.Client.Connected;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Fills the DataValue of each PlcParam in place and returns the same list. Returns null
        /// for a null, empty or non-List argument, for a group whose leading digit is not 1, 3 or
        /// 4, for a rejected reply, or on any exception. Groups read before such a failure keep
        /// their new values.
        /// </summary>
        public object Read(object obj)
        {
            StringBuilder cStr = new StringBuilder();
            try
            {
                List<PlcParam> plcList = obj as List<PlcParam>;
                if (plcList != null && plcList.Count > 0)
                {
                    // Each AddrType group is read as one contiguous span, from its lowest address
                    // to the end of its highest-addressed tag; the function code comes from the
                    // lowest address alone.
                    IEnumerable<IGrouping<string, PlcParam>> enumerable = from t in plcList group t by t.AddrType;
                    foreach (IGrouping<string, PlcParam> addrType in enumerable)
                    {
                        List<PlcParam> addrList = addrType.ToList();
                        int start = int.MaxValue;
                        int end = int.MinValue;
                        // endNum is the Length of the tag with the highest address. When two tags
                        // share that address, the Length of the first one in the list counts.
                        int endNum = 1;
                        addrList.ForEach(t =>
                        {
                            int addr = int.Parse(t.Address);
                            start = start <= addr ? start : addr;
                            if (end < addr)
                            {
                                end = addr;
                                endNum = t.Length;
                            }
                        });
                        // Example: tags at 40011 (Length 2) and 40020 (Length 1) give start 40011,
                        // end 40020, endNum 1 and size 10 registers, including the unused ones in
                        // between.
                        int size = end - start + endNum;
                        int id = GenerateId();

                        // Counts the decimal digits of start; a start of 0 still counts as one
                        // digit.
                        int s = start;
                        int digits = 0;//记录位数
                        do
                        {
                            s = s / 10;
                            digits += 1;
                        }
                        while (s > 0);
                        // Example: start 40011 has 5 digits, so max is 10000, leadingDigit is 4
                        // and offset is 40011 - 40000 - 1 = 10. 30001 gives leadingDigit 3 and
                        // offset 0. A shorter address such as 4011 also gives leadingDigit 4 and
                        // offset 10.
                        int max = (int)Math.Pow(10, digits - 1);
                        //计算临时起始地址
                        int leadingDigit = start / max;
                        int offset = start - leadingDigit * max - 1;
                        if (absolute)
                        {
                            offset = start;
                        }
                        //确定读取方式
                        byte func = 0;
                        // Leading digit 3 maps to function 0x04, 4 to 0x03 and 1 to 0x02. For
                        // 0x02, each register slot of size stands for 16 inputs, see
                        // CreateReadMessage.
                        if (leadingDigit == 3)
                        {
                            func = 0x04;
                        }
                        else if (leadingDigit == 4)
                        {
                            func = 0x03;
                        }
                        else if (leadingDigit == 1)
                        {
                            func = 0x02;
                        }
                        else
                        {
                            // Returning here abandons the remaining groups and logs nothing,
                            // because cStr is still empty.
                            return null;
                        }
                        // b holds the whole span, two bytes per register, in reply order.
                        byte[] b = new byte[size * 2];
                        // A request asks for at most 125 registers, and offset advances by the
                        // count already read. Example: a size of 300 is sent as requests of 125,
                        // 125 and 50 registers.
                        int count = 125;//一次读取个数
                        int processCount = size;
                        int completeCount = 0;
                        while (processCount > 0)
                        {
                            int singlereadCount = Math.Min(count, processCount);//本次读取个数
                            byte[] buf = CreateReadMessage(id, offset, singlereadCount, func);
                            // The 6-byte header, unit id, function code and byte count make 9
                            // bytes before the data.
                            int frameSize = singlereadCount * 2 + 9;
                            byte[] recv = SendAndReceive(_endPoint, buf, frameSize);
                            // On a bad reply, the request and the reply are logged as hex and the
                            // whole Read returns null.
                            if (!CheckReadResponse(recv, id, singlereadCount, func, out string msg))
                            {
                                cStr.AppendLine("Read");
                                cStr.Append("Request :").AppendLine(BitConverter.ToString(buf));
                                cStr.Append("Response:").AppendLine(BitConverter.ToString(recv));
                                cStr.Append("Error   :").AppendLine(msg);
                                return null;
                            }
                            // Data bytes begin at reply index 9 and are appended at completeCount
                            // in b.
                            Array.Copy(recv, 9, b, completeCount, singlereadCount * 2);
                            //修改数据
                            processCount -= singlereadCount;
                            completeCount += singlereadCount * 2;
                            offset += singlereadCount;
                        }

                        for (int i = 0; i < addrList.Count; i++)
                        {
                            int tempAddr = int.Parse(addrList[i].Address);
                            // addr is the tag's register index within the span; its bytes start at
                            // addr*2 and cover Length*2 bytes.
                            int addr = tempAddr - start;
                            byte[] value = new byte[addrList[i].Length * 2];
                            Array.Copy(b, addr * 2, value, 0, value.Length);
                            if (addrList[i].DataType == typeof(string).FullName)
                            {
                                if (prefix)
                                {
                                    // value[1] is the byte count written by Write's prefix. A
                                    // count larger than the bytes left after it makes Array.Copy
                                    // throw, which ends the Read with null.
                                    byte length = value[1];
                                    byte[] temp = new byte[length];
                                    Array.Copy(value, 2, temp, 0, length);
                                    value = temp;
                                }
                                // Strings are decoded as ASCII with NUL bytes removed, so the zero
                                // padding from a shorter write disappears.
                                if (mode == 0)
                                {
                                    if (swap == 0)
                                    {
                                        //采用以下方式把对象化为字符串
                                        addrList[i].DataValue = Encoding.ASCII.GetString(value).Replace("\0", "");
                                    }
                                    else//21--12
                                    {
                                        // Exchanges the bytes of each pair. An odd count gets a 0
                                        // before its last byte, so 'a','b','c' becomes
                                        // 'b','a',0,'c'.
                                        List<byte> recBytes = new List<byte>();
                                        for (int j = 0; j < value.Length; j += 2)
                                        {
                                            if (j + 1 < value.Length)
                                            {
                                                recBytes.Add(value[j + 1]);
                                            }
                                            else
                                            {
                                                recBytes.Add(0);
                                            }
                                            recBytes.Add(value[j]);
                                        }
                                        addrList[i].DataValue = Encoding.ASCII.GetString(recBytes.ToArray()).Replace("\0", "");
                                    }
                                }
                                else//456-654
                                {
                                    if (swap == 0)
                                    {
                                        // Reversing the whole array undoes the reversal that Write
                                        // applies in mode 1.
                                        addrList[i].DataValue = Encoding.ASCII.GetString(value.Reverse().ToArray()).Replace("\0", "");
                                    }
                                    else
                                    {
                                        // Takes the same steps as Write's mode 1 swap 1 branch.
                                        // Applied twice to an even-length array, these steps give
                                        // back the original.
                                        value = value.Reverse().ToArray();
                                        List<byte> values = new List<byte>();
                                        for (int j = 0; j < value.Length; j += 2)
                                        {
                                            if (j + 1 < value.Length)
                                            {
                                                values.Add(value[j + 1]);
                                            }
                                            else
                                            {
                                                values.Add(0);
                                            }
                                            values.Add(value[j]);
                                        }
                                        addrList[i].DataValue = Encoding.ASCII.GetString(values.ToArray()).Replace("\0", "");
                                    }
                                }
                            }
                            else
                            {
                                // Same order of steps as Write's numeric path: reverse for mode,
                                // then pair swap.
                                if (mode != 0)//小端模式下
                                {
                                    value = value.Reverse().ToArray();
                                }
                                if (swap != 0)
                                {
                                    List<byte> bytes = new List<byte>();
                                    for (int j = 0; j < value.Length; j += 2)
                                    {
                                        if (j + 1 < value.Length)
                                        {
                                            bytes.Add(value[j + 1]);
                                        }
                                        else
                                        {
                                            bytes.Add(0);
                                        }
                                        bytes.Add(value[j]);
                                    }
                                    value = bytes.ToArray();
                                }
                                // BitConverter reads the bytes in host order, so the mode and swap
                                // transforms above undo those of Write, and each type is decoded
                                // from the bytes ConvertToBytes gave it. A bool or byte fills one
                                // register, so it is read as that register's Int16.
                                string type = addrList[i].DataType;
                                object data = BitConverter.ToInt16(value, 0);
                                if (type == typeof(UInt16).FullName) data = BitConverter.ToUInt16(value, 0);
                                if (type == typeof(char).FullName) data = BitConverter.ToChar(value, 0);
                                if (type == typeof(int).FullName) data = BitConverter.ToInt32(value, 0);
                                if (type == typeof(UInt32).FullName) data = BitConverter.ToUInt32(value, 0);
                                if (type == typeof(float).FullName) data = BitConverter.ToSingle(value, 0);
                                if (type == typeof(double).FullName) data = BitConverter.ToDouble(value, 0);
                                addrList[i].DataValue = PlcHelper.ChangeType(data, type);
                            }
                        }
                    }
                    // The returned object is the same list that was passed in, now with its values
                    // set.
                    return plcList;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                cStr.AppendLine(ex.Message);
                return null;
            }
            finally
            {
                // Only failures put text in cStr, so a successful Read writes nothing to the log.
                if (cStr.Length > 0)
                {
                    LogHandler(cStr.ToString());
                }
            }
        }

        /// <summary>
        /// Tags that follow each other in address order, each filling its own Length, are packed
        /// into a single write of function 0x10; any other list is written one tag at a time. The
        /// returned bool reflects whether the echo matched the start address and the register
        /// count.
        /// </summary>
        public object Write(object obj)
        {
            StringBuilder cStr = new StringBuilder();
            try
            {
                // Returns false for a null, empty or non-List argument and on any exception. That
                // includes a DataType ConvertToBytes has no case for: its null bytes make the
                // append below throw.
                List<PlcParam> plcList = obj as List<PlcParam>;
                if (plcList != null && plcList.Count > 0)
                {
                    int start = int.MaxValue;
                    int end = int.MinValue;
                    int endNum = 1;
                    // next is the address right after the previous tag's Length. packed stays true
                    // while each tag starts there and its bytes fill exactly its Length.
                    int next = int.MinValue;
                    bool packed = true;
                    List<byte> list = new List<byte>();
                    // Bytes are appended in list order, not in address order; the packed check is
                    // what confirms that the two orders agree.
                    plcList.ForEach(t =>
                    {
                        int addr = int.Parse(t.Address);
                        packed &= next == int.MinValue || addr == next;
                        start = start <= addr ? start : addr;
                        if (end < addr)
                        {
                            end = addr;
                            endNum = t.Length;
                        }
                        byte[] b = ConvertToBytes(t);
                        if (t.DataType == typeof(string).FullName)
                        {
                            if (prefix)
                            {
                                // The prefix bytes are added before mode and swap are applied to
                                // the text, so they keep this order on the wire. They also count
                                // toward list.Count in the packed check.
                                list.Add((byte)((t.Length - 1) * 2));//留出了四位长度
                                list.Add((byte)b.Length);
                            }
                        }
                        // These are the same byte transforms that Read undoes when decoding.
                        if (mode == 0)
                        {
                            if (swap == 0)
                            {
                                list.AddRange(b);
                            }
                            else
                            {
                                for (int i = 0; i < b.Length; i += 2)
                                {
                                    if (i + 1 < b.Length)
                                    {
                                        list.Add(b[i + 1]);
                                    }
                                    else
                                    {
                                        list.Add(0);
                                    }
                                    list.Add(b[i]);
                                }
                            }
                        }
                        else
                        {
                            if (swap == 0)
                            {
                                list.AddRange(b.Reverse());
                            }
                            else
                            {
                                b = b.Reverse().ToArray();
                                for (int i = 0; i < b.Length; i += 2)
                                {
                                    if (i + 1 < b.Length)
                                    {
                                        list.Add(b[i + 1]);
                                    }
                                    else
                                    {
                                        list.Add(0);
                                    }
                                    list.Add(b[i]);
                                }
                            }
                        }
                        next = addr + t.Length;
                        // Example: an int at 40011 (Length 2) followed by a short at 40013 (Length
                        // 1). After the first tag, next is 40013 and list holds 4 =
                        // (40013-40011)*2 bytes; after the second, next is 40014 with 6 bytes.
                        // packed stays true and one 3-register write is sent.
                        packed &= list.Count == (next - start) * 2;
                    });

                    int size = end - start + endNum;
                    // Tags with gaps between them, out of address order, or not filling their
                    // Length are written one by one, so each lands at its own address and the
                    // registers between them keep their values.
                    if (!packed && plcList.Count > 1)
                    {
                        // Each single-tag call does its own packing and logging. All stops at the
                        // first tag that fails, so later tags are not written.
                        return plcList.All(t => (bool)Write(new List<PlcParam> { t }));
                    }
                    // A single tag with fewer bytes than Length*2 is padded with zeros, and extra
                    // bytes beyond the span are cut off. Example: string "abc" with Length 3
                    // becomes 'a','b','c',0,0,0.
                    byte[] write = new byte[size * 2];//必须以16位写入
                    Array.Copy(list.ToArray(), 0, write, 0, Math.Min(size * 2, list.Count));
                    int id = GenerateId();

                    // Uses the same offset rule as Read, but the leading digit is not checked
                    // here: any address is sent with function 0x10.
                    int s = start;
                    int digits = 0;//记录位数

                    do
                    {
                        s = s / 10;
                        digits += 1;
                    }
                    while (s > 0);
                    int max = (int)Math.Pow(10, digits - 1);
                    //计算临时起始地址
                    int leadingDigit = start / max;
                    int offset = start - leadingDigit * max - 1;
                    if (absolute)
                    {
                        offset = start;
                    }

                    byte[] buf = CreateWriteMessage(id, offset, write);
                    // A function 0x10 reply echoes the start and the register count in 12 bytes.
                    byte[] recv = SendAndReceive(_endPoint,buf, 6 + 6);
                    // The echoed count is compared with size, the register count derived from the
                    // addresses.
                    bool result = CheckWriteResponse(recv, id, offset, size, out string msg);
                    if (!result)
                    {
                        cStr.AppendLine("Write");
                        cStr.Append("Request :").AppendLine(BitConverter.ToString(buf));
                        cStr.Append("Response:").AppendLine(BitConverter.ToString(recv));
                        cStr.Append("Error   :").AppendLine(msg);
                    }
                    return result;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                cStr.AppendLine(ex.Message);
                return false;
            }
            finally
            {

                if (cStr.Length > 0)
                {
                    LogHandler(cStr.ToString());
                }
            }
        }

        /// <summary>
        /// 发送并接收的过程为同步
        /// </summary>
        /// <param name="remoter"></param>
        /// <param name="sndbyt"></param>
        /// <param name="recvLen"></param>
        /// <returns></returns>
        private byte[] SendAndReceive(IPEndPoint remoter, byte[] sndbyt, int recvLen)
        {
            // Holding the lock across reconnect, send and receive keeps concurrent callers from
            // interleaving frames or reading each other's replies.
            lock (_sendLocker)//串行化
            {
                // Nothing is logged unless a reconnect was attempted in this call; the request and
                // reply text built below then goes into that same entry.
                bool isLog = false;
                StringBuilder cStr = new StringBuilder("\r\n");
                try
                {
                    byte[] recvByt = null;
                    // Placeholder {1} does not appear in this format, so the line shows the time
                    // and the request bytes as decimal numbers joined by spaces.
                    cStr.AppendFormat("[{0}]发送请求:{2}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), _server, string.Join(" ", sndbyt));
                    if (!IsOnline())
                    {
                        isLog = true;
                        cStr.AppendFormat("[{0}]离线\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        // Connect also writes its own log entries, including the one from
                        // DisConnect.
                        if (Connect())
                        {
                            cStr.AppendFormat("[{0}]重连成功\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        }
                        else
                        {
                            cStr.AppendFormat("[{0}]重连失败\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                            return null;
                        }
                    }
                    // The whole request is written before any reply is awaited; the reply's
                    // content is checked by the caller, not here.
                    _stream.Write(sndbyt, 0, sndbyt.Length);
                    //数据返回
                    int time = Timeout;
                    int got = 0;
                    // The stream is checked every 100 ms until Timeout runs out. If nothing
                    // arrives, recvByt stays null and the check methods report a length error.
                    // A reply may come in several segments: bytes are gathered until the frame
                    // is whole, its size taken from the length field once the 6-byte header is in.
                    while (time > 0)
                    {
                        if (_stream.DataAvailable)
                        {
                            // The buffer starts at the expected frame size, and at least 6 bytes,
                            // so the length field fits.
                            recvByt = recvByt ?? new byte[Math.Max(recvLen, 6)];
                            // Asks only for the bytes still missing, so a read never goes past the
                            // buffer.
                            got += _stream.Read(recvByt, got, recvByt.Length - got);
                            if (got >= 6)
                            {
                                // The length field counts the bytes after the first 6, so the
                                // buffer is resized to the frame's real size. A reply whose length
                                // field is 3, the size of a Modbus exception response, becomes 9
                                // bytes and fails the caller's length check.
                                Array.Resize(ref recvByt, 6 + (recvByt[4] << 8) + recvByt[5]);
                            }
                            if (got >= recvByt.Length)
                            {
                                break;
                            }
                            // While data keeps arriving, the loop reads again without sleeping and
                            // without using up Timeout.
                            continue;
                        }
                        Thread.Sleep(100);
                        time -= 100;
                    }
                    // A frame still incomplete at the timeout keeps only the bytes that came, so
                    // the checks reject it instead of reading zeros as data.
                    if (recvByt != null && got < recvByt.Length)
                    {
                        Array.Resize(ref recvByt, got);
                    }
                    cStr.AppendFormat("[{0}]接收响应:{1}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), recvByt == null ? "" : string.Join(" ", recvByt));
                    return recvByt;
                }
                catch (Exception ex)
                {
                    // Any exception, such as a write on a dead stream, returns null; it is only
                    // logged if a reconnect was attempted in this call.
                    cStr.AppendFormat("[{0}]异常:{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), ex.Message);
                    return null;
                }
                finally
                {
                    if (isLog)
                    {
                        LogHandler(cStr.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 获取1~65534之间的数
        /// </summary>
        /// <returns></returns>
        private int GenerateId()
        {
            // The counter wraps from 65534 back to 1, so 0 and 65535 are never used and every id
            // fits the two-byte transaction field.
            lock (_idLocker)
            {
                _transferId++;
                if (_transferId >= 65535)
                {
                    _transferId = 1;
                }
                return _transferId;
            }
        }

        /// <summary>
        /// Builds a 12-byte request: transaction id, protocol id 0, length 6, unit id, function,
        /// start offset and quantity, with each two-byte field high byte first. For function 0x02
        /// the quantity counts bits, so regNum 2 asks for 32 inputs (00 20). Their 4 reply bytes
        /// match the regNum*2 that CheckReadResponse expects.
        /// </summary>
        private byte[] CreateReadMessage(int id, int start, int regNum, byte function)
        {
            byte[] b = new byte[12];
            b[0] = (byte)(id >> 8);
            b[1] = (byte)id;
            b[2] = 0;
            b[3] = 0;
            b[4] = 0;
            b[5] = 6;//第6，7字节表示数据长度
            b[6] = _station;//站号
            b[7] = function;
            b[8] = (byte)(start >> 8);
            b[9] = (byte)(start);
            if (function == 0x02)
            {
                b[10] = (byte)((regNum * 16) >> 8);
                b[11] = (byte)(regNum * 16);
            }
            else
            {
                b[10] = (byte)(regNum >> 8);
                b[11] = (byte)(regNum);
            }

            return b;
        }

        /// <summary>
        /// len counts the unit id, function, start, quantity and byte count (7 bytes) plus the
        /// data. The quantity is write.Length/2: shifting by 9 gives its high byte and shifting by
        /// 1 its low byte. Example: 6 data bytes give length 00 0D, quantity 00 03 and byte count
        /// 06, for 19 bytes in all.
        /// </summary>
        private byte[] CreateWriteMessage(int id, int start, byte[] write)
        {
            int len = 7 + write.Length;
            byte[] message = new byte[6 + len];
            message[0] = (byte)(id >> 8);
            message[1] = (byte)(id);
            message[2] = 0;
            message[3] = 0;
            message[4] = (byte)(len >> 8);
            message[5] = (byte)len;
            message[6] = _station;
            message[7] = 0x10;
            message[8] = (byte)(start >> 8);
            message[9] = (byte)start;
            message[10] = (byte)(write.Length >> 9);
            message[11] = (byte)(write.Length >> 1);
            message[12] = (byte)(write.Length);
            Array.Copy(write, 0, message, 13, write.Length);

            return message;
        }

        /// <summary>
        /// 验证接收报文
        /// </summary>
        /// <param name="rcvbyt"></param>
        /// <param name="id"></param>
        /// <param name="regNum"></param>
        /// <param name="function"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        private bool CheckReadResponse(byte[] rcvbyt, int id, int regNum, byte function, out string errorMsg)
        {
            errorMsg = "";
            // frameSize is 9 header bytes plus the data. Only a shorter reply fails the size test;
            // the length field check below rejects one of any other size, since SendAndReceive
            // trims the reply to that field.
            int frameSize = regNum * 2 + 9;
            if (rcvbyt == null || rcvbyt.Length < frameSize)
            {
                errorMsg = "报文长度错误";
                return false;
            }
            if ((rcvbyt[0] << 8) + rcvbyt[1] != id)
            {
                errorMsg = "事务处理标识符错误";
                return false;
            }
            if ((rcvbyt[2] << 8) + rcvbyt[3] != 0)
            {
                errorMsg = "协议标识符错误";
                return false;
            }
            // The length field covers the unit id, function and byte count plus the data, hence
            // regNum*2 + 3.
            if ((rcvbyt[4] << 8) + rcvbyt[5] != (regNum * 2 + 3))
            {
                errorMsg = "数据长度错误";
                return false;
            }
            if (rcvbyt[6] != _station)
            {
                errorMsg = "设备地址错误";
                return false;
            }
            if (rcvbyt[7] != function)
            {
                errorMsg = "功能码错误";
                return false;
            }
            // With at most 125 registers per request, the byte count is at most 250 and fits in
            // its single byte.
            if (rcvbyt[8] != regNum * 2)
            {
                errorMsg = "寄存器字节长度错误";
                return false;
            }
            return true;
        }

        private bool CheckWriteResponse(byte[] rcvbyt, int id, int start, int regNum, out string errorMsg)
        {
            errorMsg = "";
            // The reply must be exactly 12 bytes long. It must echo the transaction id, unit id,
            // function 16, the start offset and the register count that were sent.
            if (rcvbyt == null || rcvbyt.Length != 12)
            {
                errorMsg = "报文长度错误";
                return false;
            }
            if ((rcvbyt[0] << 8) + rcvbyt[1] != id)
            {
                errorMsg = "事务处理标识符错误";
                return false;
            }
            if ((rcvbyt[2] << 8) + rcvbyt[3] != 0)
            {
                errorMsg = "协议标识符错误";
                return false;
            }
            if ((rcvbyt[4] << 8) + rcvbyt[5] != 6)
            {
                errorMsg = "数据长度错误";
                return false;
            }
            if (rcvbyt[6] != _station)
            {
                errorMsg = "设备地址错误";
                return false;
            }
            if (rcvbyt[7] != 16)
            {
                errorMsg = "功能码错误";
                return false;
            }
            if ((rcvbyt[8] << 8) + rcvbyt[9] != start)
            {
                errorMsg = "起始地址错误";
                return false;
            }
            if ((rcvbyt[10] << 8) + rcvbyt[11] != regNum)
            {
                errorMsg = "寄存器数量错误";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 把原始参数转换为值类型的Byte[]
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private byte[] ConvertToBytes(PlcParam p)
        {
            // Each DataType is tested on its own, matched by full type name; a type with no case
            // leaves b null. Bytes come in BitConverter's host order, and every numeric type
            // yields at least two bytes, so it fills whole registers.
            byte[] b = null;
            if (p.DataType == typeof(bool).FullName)
            {
                bool temp = Convert.ToBoolean(p.DataValue);
                // A bool is widened to 16 bits so that it fills a whole register, like a byte.
                b = BitConverter.GetBytes(Convert.ToInt16(temp));
            }
            if (p.DataType == typeof(byte).FullName)
            {
                byte temp = Convert.ToByte(p.DataValue);

                // Widened to Int16 like bool, so a byte takes a full register.
                b = BitConverter.GetBytes((Int16)temp);
            }
            if (p.DataType == typeof(short).FullName)
            {
                Int16 temp = Convert.ToInt16(p.DataValue);
                b = BitConverter.GetBytes(temp);
            }
            if (p.DataType == typeof(UInt16).FullName)
            {
                UInt16 temp = Convert.ToUInt16(p.DataValue);
                b = BitConverter.GetBytes(temp);
            }
            if (p.DataType == typeof(int).FullName)
            {
                int temp = Convert.ToInt32(p.DataValue);
                b = BitConverter.GetBytes(temp);
            }
            if (p.DataType == typeof(UInt32).FullName)
            {
                UInt32 temp = Convert.ToUInt32(p.DataValue);
                b = BitConverter.GetBytes(temp);
            }


            if (p.DataType == typeof(char).FullName)
            {
                Char temp = Convert.ToChar(p.DataValue);
                // A char gives its two UTF-16 bytes.
                b = BitConverter.GetBytes(temp);
            }
            if (p.DataType == typeof(string).FullName)
            {
                string temp = Convert.ToString(p.DataValue);
                // Text is encoded as UTF-8, so a non-ASCII character takes more than one byte, and
                // the count can be odd, which the pair swap pads with 0.
                b = Encoding.UTF8.GetBytes(temp);
            }

            if (p.DataType == typeof(float).FullName)
            {
                float temp = Convert.ToSingle(p.DataValue);
                b = BitConverter.GetBytes(temp);
            }
            if (p.DataType == typeof(double).FullName)
            {
                double temp = Convert.ToDouble(p.DataValue);
                b = BitConverter.GetBytes(temp);
            }
            return b;
        }


        /*-----------------IDisposable成员-----------------*/

        private bool disposed = false;
        //添加一个private变量继承SafeHandle类，当然还可以自己实现
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
        /// <summary>
        /// The finalizer passes false, so only the flag is set: no managed object is touched and
        /// DisConnect is not called.
        /// </summary>
        ~Comm_ModbusTCP()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization after a full Dispose keeps the finalizer from running
            // later.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls do nothing.
            if (disposed)
                return;

            if (disposing)
            {
                // After handle is disposed, DisConnect closes the socket and logs, so LogHandler
                // must still be set when Dispose runs.
                handle.Dispose();
                // Free any other managed objects here.
                DisConnect();
            }

            disposed = true;
        }
    }
}
