using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static PRIRATIX.Device.PLC.Tests.TestPlc;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// Comm_ModbusTCP against the Modbus device stand-in on 127.0.0.1:1502.
    /// </summary>
    public class ModbusTests
    {
        private static Comm_ModbusTCP Comm(string url)
        {
            return new Comm_ModbusTCP(url) { LogHandler = Log.Debug };
        }

        [Fact]
        public void WritePLC_ThenReadPLC_OfHoldingRegisters_AndAnInputRegister()
        {
            foreach (DeviceBrand brand in new[] { DeviceBrand.MODBUSPLC, DeviceBrand.AB })
            {
                string name = "Modbus" + brand;
                // Each brand gets its own base address so the two passes do not see each other's
                // values. The input tag sits 10000 lower, in the 3xxxx input-register range, at
                // the same offset as Short.
                int at = brand == DeviceBrand.AB ? 42000 : 42100;
                PlcBase plc = Create(name, brand, CommType.MODBUSTCP, "127.0.0.1:1502:L",
                    Tag(name, "Short", "Int16", (at + 1).ToString()),
                    Tag(name, "Long", "Int32", (at + 2).ToString(), 2),
                    Tag(name, "Text", "String", (at + 4).ToString(), 4),
                    Tag(name, "Input", "Int16", (at - 10000 + 1).ToString()));

                Assert.Equal("-1234", RoundTrip(plc, name + ".Short", "-1234"));
                Assert.Equal("-7654321", RoundTrip(plc, name + ".Long", "-7654321"));
                Assert.Equal("PLC-01", RoundTrip(plc, name + ".Text", "PLC-01"));
                // The input register is expected to read the -1234 that was written at the same
                // offset of the holding range.
                Assert.True(plc.ReadPLC(name + ".Input", out object input));
                Assert.Equal("-1234", input);
            }
        }

        [Fact]
        public void AddressOptions_GiveTheirOwnRegisterLayout_AndReadBackTheirOwnWrites()
        {
            Comm_ModbusTCP raw = Comm("127.0.0.1:1502:L");
            string[] urls = { "127.0.0.1:1502", "127.0.0.1:1502:L", "127.0.0.1:1502:B:R", "127.0.0.1:1502:L:R" };
            // As read through the ":L" connection, 0x01020304 lands as 0x0403 0x0201 with no
            // option and as 0x0102 0x0304 with ":L". With ":B:R" its two words are swapped, and
            // with ":L:R" the bytes inside each word are swapped.
            ushort[][] layouts = { new ushort[] { 0x0403, 0x0201 }, new ushort[] { 0x0102, 0x0304 }, new ushort[] { 0x0304, 0x0102 }, new ushort[] { 0x0201, 0x0403 } };
            for (int i = 0; i < urls.Length; i++)
            {
                string address = (43000 + i * 10).ToString();
                PlcParam[] tags = { Tag("Opt", "Value", "Int32", address, 2), Tag("Opt", "Word", "Int16", (43002 + i * 10).ToString()), Tag("Opt", "Real", "Single", (43003 + i * 10).ToString(), 2) };
                tags[0].DataValue = 0x01020304;
                tags[1].DataValue = (short)-77;
                tags[2].DataValue = 1.5f;
                Comm_ModbusTCP comm = Comm(urls[i]);

                Assert.True((bool)comm.Write(tags.ToList()), urls[i]);
                // Clearing DataValue before the read makes the compared values come from the
                // device, not from the objects just written.
                System.Array.ForEach(tags, t => t.DataValue = null);
                var values = Read(comm, tags);
                Assert.Equal(new object[] { 0x01020304, (short)-77, 1.5f }, new[] { values["Value"], values["Word"], values["Real"] });
                var words = Read(raw, Tag("Opt", "Hi", "UInt16", address), Tag("Opt", "Lo", "UInt16", (43001 + i * 10).ToString()));
                Assert.Equal(layouts[i], new[] { (ushort)words["Hi"], (ushort)words["Lo"] });
            }

            // ":P" puts the capacity and the length in front of a string.
            Comm_ModbusTCP prefixed = Comm("127.0.0.1:1502:B:N:P");
            PlcParam text = Tag("Opt", "Text", "String", "43100", 4);
            text.DataValue = "AB";
            Assert.True((bool)prefixed.Write(new System.Collections.Generic.List<PlcParam> { text }));
            Assert.Equal("AB", Read(prefixed, Tag("Opt", "Text", "String", "43100", 4))["Text"]);
            // The first register is expected to hold 0x0602: the capacity in the high byte and the
            // length 2 of "AB" in the low byte.
            Assert.Equal((ushort)0x0602, Read(raw, Tag("Opt", "Head", "UInt16", "43100"))["Head"]);

            // ":A" sends the address as written: register 43200, which relative addressing names
            // 443201.
            Comm_ModbusTCP absolute = Comm("127.0.0.1:1502:L:N:N:A");
            PlcParam word = Tag("Opt", "Word", "Int16", "43200");
            word.DataValue = (short)321;
            Assert.True((bool)absolute.Write(new System.Collections.Generic.List<PlcParam> { word }));
            Assert.Equal((short)321, Read(raw, Tag("Opt", "Word", "Int16", "443201"))["Word"]);

            // Tags apart from each other, or a bool before another tag, written in one call land
            // at their own addresses and leave the register between them alone.
            PlcParam between = Tag("Opt", "Between", "Int16", "43301");
            between.DataValue = (short)99;
            // Between is written first, on its own, so the later call, whose tags skip 43301, can
            // be shown to leave it at 99.
            Assert.True((bool)raw.Write(new List<PlcParam> { between }));
            PlcParam[] spread = { Tag("Opt", "A", "Int16", "43300"), Tag("Opt", "Flag", "Boolean", "43302"), Tag("Opt", "B", "Int16", "43303") };
            spread[0].DataValue = (short)11;
            spread[1].DataValue = true;
            spread[2].DataValue = (short)-22;
            Assert.True((bool)raw.Write(spread.ToList()));
            var back = Read(raw, Tag("Opt", "A", "Int16", "43300"), Tag("Opt", "Between", "Int16", "43301"), Tag("Opt", "Flag", "Boolean", "43302"), Tag("Opt", "B", "Int16", "43303"));
            Assert.Equal(new object[] { (short)11, (short)99, true, (short)-22 }, new[] { back["A"], back["Between"], back["Flag"], back["B"] });
        }

        [Fact]
        public void AReplyInTwoSegments_IsReadWhole()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task peer = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // A read-holding-registers request is 12 bytes: the 7-byte MBAP header, then
                    // the function code, the start address and the register count.
                    byte[] request = new byte[12];
                    client.GetStream().Read(request, 0, 12);
                    // One holding register, 0x1234, whose second byte comes 200 ms after the rest.
                    byte[] reply = { request[0], request[1], 0, 0, 0, 5, 1, 3, 2, 0x12, 0x34 };
                    client.GetStream().Write(reply, 0, 10);
                    Thread.Sleep(200);
                    client.GetStream().Write(reply, 10, 1);
                }
            });

            // The listener was bound to port 0, so the system chose a free port. 40001 is the
            // first holding register, the one the hand-made reply answers.
            var values = Read(Comm("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + ":L"), Tag("Split", "Word", "Int16", "40001"));
            Assert.Equal((short)0x1234, values["Word"]);
            Assert.True(peer.Wait(5000));
            listener.Stop();
        }

        [Fact]
        public void ABlockOverOneHundredTwentyFiveRegisters_IsReadInChunks()
        {
            // 44001 to 44200 span 200 registers, more than the 125 that one Modbus read request
            // may ask for, so the single Read call below has to use more than one request.
            PlcBase plc = Create("ModbusChunk", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, "127.0.0.1:1502:L", Tag("ModbusChunk", "First", "Int16", "44001"), Tag("ModbusChunk", "Last", "Int16", "44200"));
            Assert.True(plc.WritePLC("ModbusChunk.First", "11"));
            Assert.True(plc.WritePLC("ModbusChunk.Last", "22"));

            var values = Read(Comm("127.0.0.1:1502:L"), Tag("ModbusChunk", "First", "Int16", "44001"), Tag("ModbusChunk", "Last", "Int16", "44200"));
            Assert.Equal((short)11, values["First"]);
            Assert.Equal((short)22, values["Last"]);
        }

        [Fact]
        public void ABadLeadingDigit_OrNoDevice_GivesNullOrFalse_WithoutHanging()
        {
            // The leading digit 5 names no register area, so the read gives null instead of
            // throwing.
            Assert.Null(Read(Comm("127.0.0.1:1502"), Tag("Bad", "Coil", "Int16", "50001")));

            Stopwatch watch = Stopwatch.StartNew();
            PlcParam tag = Tag("Bad", "Word", "Int16", "40001");
            tag.DataValue = (short)1;
            // Port 1599 is expected to have no listener; Read must give null and Write false, both
            // within ten seconds.
            Comm_ModbusTCP nobody = Comm("127.0.0.1:1599");
            Assert.Null(Read(nobody, tag));
            Assert.False((bool)nobody.Write(new System.Collections.Generic.List<PlcParam> { tag }));
            Assert.True(watch.ElapsedMilliseconds < 10000);
        }
    }
}
