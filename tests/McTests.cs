using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;
using static PRIRATIX.Device.PLC.Tests.TestPlc;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// Comm_MC against the MC device stand-in on 127.0.0.1:5002.
    /// </summary>
    public class McTests
    {
        [Fact]
        public void WritePLC_ThenReadPLC_OfDRegisters()
        {
            // The D addresses leave room for each tag's trailing length, so the two-register
            // values at D101 and D103 and the string at D110 do not overlap.
            PlcBase plc = Create("Mc", DeviceBrand.Melsec, CommType.MC, "127.0.0.1:5002",
                Tag("Mc", "Short", "Int16", "D100"),
                Tag("Mc", "Long", "Int32", "D101", 2),
                Tag("Mc", "Real", "Single", "D103", 2),
                Tag("Mc", "Text", "String", "D110", 4));

            Assert.Equal("-1234", RoundTrip(plc, "Mc.Short", "-1234"));
            Assert.Equal("123456", RoundTrip(plc, "Mc.Long", "123456"));
            Assert.Equal("2.5", RoundTrip(plc, "Mc.Real", "2.5"));
            Assert.Equal("MC-TEXT", RoundTrip(plc, "Mc.Text", "MC-TEXT"));
        }

        [Fact]
        public void TagsWithGaps_AreWrittenInOneCall_AndSlicedFromOneBatchRead()
        {
            Comm_MC comm = new Comm_MC("127.0.0.1", 5002) { LogHandler = Log.Debug };
            PlcParam a = Tag("McGap", "A", "Int16", "D200");
            PlcParam gap = Tag("McGap", "Gap", "UInt16", "D201");
            PlcParam flag = Tag("McGap", "Flag", "Boolean", "D202");
            PlcParam b = Tag("McGap", "B", "Int16", "D203");
            PlcParam c = Tag("McGap", "C", "String", "D207", 2);
            a.DataValue = (short)1;
            gap.DataValue = (ushort)40000;
            flag.DataValue = true;
            b.DataValue = (short)-2;
            c.DataValue = "xyz";
            // Gap is written alone first. The second call passes the other tags out of address
            // order and leaves D204 to D206 untouched. The read lists its tags in yet another
            // order, so results are matched by name.
            Assert.True((bool)comm.Write(new List<PlcParam> { gap }));
            Assert.True((bool)comm.Write(new List<PlcParam> { c, a, flag, b }));

            var values = Read(comm, Tag("McGap", "C", "String", "D207", 2), Tag("McGap", "A", "Int16", "D200"), Tag("McGap", "Gap", "UInt16", "D201"), Tag("McGap", "Flag", "Boolean", "D202"), Tag("McGap", "B", "Int16", "D203"));
            // 40000 is above short.MaxValue, so reading back 40000 shows the UInt16 tag kept its
            // unsigned type.
            Assert.Equal(new object[] { (short)1, (ushort)40000, true, (short)-2, "xyz" }, new[] { values["A"], values["Gap"], values["Flag"], values["B"], values["C"] });
        }

        [Fact]
        public void ReadsAndWritesFromTwoThreads_AllSucceed()
        {
            Comm_MC comm = new Comm_MC("127.0.0.1", 5002) { LogHandler = Log.Debug };
            // Even iterations write and odd ones read, all through the same Comm_MC, so the
            // parallel requests interleave on one instance, and every call must succeed.
            Parallel.For(0, 400, i =>
            {
                PlcParam tag = Tag("McThreads", "A", "Int32", "D300", 2);
                tag.DataValue = i;
                Assert.True(i % 2 == 0 ? (bool)comm.Write(new List<PlcParam> { tag }) : Read(comm, tag) != null);
            });
        }

        [Fact]
        public void NoDevice_GivesFalseAndNull_WithoutHanging()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Nothing is expected to listen on port 5099; both calls must fail within ten seconds
            // rather than block.
            PlcBase plc = Create("McNone", DeviceBrand.Melsec, CommType.MC, "127.0.0.1:5099", Tag("McNone", "Short", "Int16", "D100"));
            Assert.False(plc.WritePLC("McNone.Short", "1"));
            Assert.False(plc.ReadPLC("McNone.Short", out _));
            Assert.True(watch.ElapsedMilliseconds < 10000);
        }
    }
}
