using S7.Net;
using System.Diagnostics;
using Xunit;
using static PRIRATIX.Device.PLC.Tests.TestPlc;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// The three S7 paths against the S7 device stand-in on 127.0.0.1:1102 (DB1 and DB2).
    /// </summary>
    public class S7Tests
    {
        /// <summary>
        /// Lays out five tags in one data block without overlap: a word at byte 0, double words at
        /// bytes 2 and 6, bit 3 of byte 10, and a string from byte 20. The Theory passes DB1 for
        /// one transport and DB2 for the other, so the two runs touch separate data.
        /// </summary>
        private static PlcBase Create(string name, string ip, int db)
        {
            string d = "DB" + db + ".";
            return TestPlc.Create(name, DeviceBrand.Siemens, CommType.S7Net, ip,
                Tag(name, "Short", "Int16", d + "DBW0"),
                Tag(name, "Long", "Int32", d + "DBD2", 2),
                Tag(name, "Float", "Single", d + "DBD6", 2),
                Tag(name, "Flag", "Boolean", d + "DBX10.3"),
                Tag(name, "Text", "String", d + "DBB20", 10));
        }

        [Theory]
        [InlineData("127.0.0.1:1102[v1.0]", 1, typeof(Comm_S7Net))]
        [InlineData("127.0.0.1:1102[v2.0]", 2, typeof(Comm_S7Net_v2))]
        public void WritePLC_ThenReadPLC_OnTheBatchedAndPooledPaths(string ip, int db, System.Type transport)
        {
            // The PLC name carries the block number, giving S7v1 and S7v2, and it prefixes every
            // tag's full name.
            string name = "S7v" + db;
            PlcBase plc = Create(name, ip, db);

            Assert.Equal("-1234", RoundTrip(plc, name + ".Short", "-1234"));
            Assert.Equal("-7654321", RoundTrip(plc, name + ".Long", "-7654321"));
            Assert.Equal("1.5", RoundTrip(plc, name + ".Float", "1.5"));
            // Booleans go in as lowercase text and come back as "True" and "False", so the
            // expected strings differ from the written ones.
            Assert.Equal("True", RoundTrip(plc, name + ".Flag", "true"));
            Assert.Equal("S7-Text", RoundTrip(plc, name + ".Text", "S7-Text"));
            Assert.Equal("False", RoundTrip(plc, name + ".Flag", "false"));
            Assert.Equal("-1234", RoundTrip(plc, name + ".Short", "-1234"));
            // Comm is a non-public instance property of PlcBase, read here by reflection. The
            // [v1.0] and [v2.0] suffixes in the address string must yield Comm_S7Net and
            // Comm_S7Net_v2 respectively.
            Assert.IsType(transport, typeof(PlcBase).GetProperty("Comm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(plc));
        }

        [Theory]
        [InlineData("localhost:1102")]
        [InlineData("127.0.0.1:1102")]
        public void WritePLC_ThenReadPLC_OnTheRawPath(string ip)
        {
            // The raw-path tags sit at bytes 100 to 109 of DB1: Short at 100, Long at 102 and Big
            // at 106.
            PlcBase plc = TestPlc.Create("S7Raw", DeviceBrand.Siemens, CommType.S7Net, ip, Tag("S7Raw", "Short", "Int16", "DB1.DBW100"), Tag("S7Raw", "Long", "Int32", "DB1.DBD102", 2), Tag("S7Raw", "Big", "UInt32", "DB1.DBD106", 2));

            Assert.Equal("-321", RoundTrip(plc, "S7Raw.Short", "-321"));
            Assert.Equal("-7654321", RoundTrip(plc, "S7Raw.Long", "-7654321"));
            // 3000000000 is above Int32.MaxValue (2147483647), so it reads back unchanged only if
            // the UInt32 tag stays unsigned end to end.
            Assert.Equal("3000000000", RoundTrip(plc, "S7Raw.Big", "3000000000"));

            // Tags out of address order, apart from each other and in two data blocks, written in
            // one call, land at their own addresses and leave the word between them alone.
            Comm_S7Net raw = new Comm_S7Net(CpuType.S71200, ip.Split(':')[0], 1102);
            // A at 110, Between at 112 and B at 114 are three adjacent words, listed out of
            // address order, and C is in DB2.
            PlcParam[] tags = { Tag("S7Raw", "B", "Int16", "DB1.DBW114"), Tag("S7Raw", "Between", "Int16", "DB1.DBW112"), Tag("S7Raw", "A", "Int16", "DB1.DBW110"), Tag("S7Raw", "C", "Int16", "DB2.DBW450") };
            // Between is written alone first, so its value is known before the combined write.
            tags[1].DataValue = (short)7;
            Assert.True((bool)raw.Write(new System.Collections.Generic.List<PlcParam> { tags[1] }));
            tags[0].DataValue = (short)-2;
            tags[2].DataValue = (short)1;
            tags[3].DataValue = (short)3;
            // If this write covered bytes 110 to 115 as one span, it would overwrite Between, and
            // the read below expects Between still to be 7.
            Assert.True((bool)raw.Write(new System.Collections.Generic.List<PlcParam> { tags[0], tags[2], tags[3] }));
            var values = Read(raw, tags);
            // Values are looked up by Name, so the order compared here is fixed whatever order
            // Read returns them in.
            Assert.Equal(new object[] { (short)-2, (short)7, (short)1, (short)3 }, new[] { values["B"], values["Between"], values["A"], values["C"] });
        }

        [Fact]
        public void AReadSpreadOverTwoHundredBytes_IsBatched_PerDataBlock_EvenWhenItsFirstTagIsLonger()
        {
            // First and Last span bytes 300 to 511 of DB1, which is 212 bytes. In DB2, Text starts
            // at 100 and Other sits at 400, so that span is wider still and begins with its
            // longest tag.
            PlcParam first = Tag("S7Wide", "First", "Int16", "DB1.DBW300");
            PlcParam last = Tag("S7Wide", "Last", "Int16", "DB1.DBW510");
            PlcParam text = Tag("S7Wide", "Text", "String", "DB2.DBB100", 110);
            PlcParam other = Tag("S7Wide", "Other", "Int16", "DB2.DBW400");
            first.DataValue = (short)300;
            last.DataValue = (short)510;
            text.DataValue = new string('x', 100);
            other.DataValue = (short)400;
            Comm_S7Net batched = new Comm_S7Net(CpuType.S71200, "127.0.0.1", 1102, 0, 0, 0, "1.0");
            // One write through the batched transport seeds all four tags for both reads below.
            Assert.True((bool)batched.Write(new System.Collections.Generic.List<PlcParam> { first, last, text, other }));

            Comm_S7Net_v2 pooled = new Comm_S7Net_v2(CpuType.S71200, "127.0.0.1", 1102, 0, 0, 0, "2.0", 2);
            foreach (IPlcComm comm in new IPlcComm[] { batched, pooled })
            {
                // Fresh PlcParam objects are read, so the values can come only from the device and
                // not from the DataValues set above.
                var values = Read(comm, Tag("S7Wide", "First", "Int16", "DB1.DBW300"), Tag("S7Wide", "Last", "Int16", "DB1.DBW510"), Tag("S7Wide", "Text", "String", "DB2.DBB100", 110), Tag("S7Wide", "Other", "Int16", "DB2.DBW400"));
                Assert.Equal(new object[] { (short)300, (short)510, text.DataValue, (short)400 }, new[] { values["First"], values["Last"], values["Text"], values["Other"] });
            }
        }

        [Fact]
        public void NoDevice_GivesFalseAndNull_WithoutHanging()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The v1.0, v2.0 and plain address forms each point at port 1199, covering all three
            // paths.
            foreach (string ip in new[] { "127.0.0.1:1199[v1.0]", "127.0.0.1:1199[v2.0]", "localhost:1199" })
            {
                // Stripping ':' and '.' gives each PLC its own name, e.g. "S7None1270011199[v10]"
                // for the first address, while the tag keeps the S7None prefix.
                PlcBase plc = TestPlc.Create("S7None" + ip.Replace(":", "").Replace(".", ""), DeviceBrand.Siemens, CommType.S7Net, ip, Tag("S7None", "Short", "Int16", "DB1.DBW0"));
                Assert.False(plc.WritePLC("S7None.Short", "1"), ip);
                Assert.False(plc.ReadPLC("S7None.Short", out _), ip);
            }
            // The 30 second bound covers all three PLCs together, so a long blocking connect on
            // any one of them fails the test.
            Assert.True(watch.ElapsedMilliseconds < 30000);
        }
    }
}
