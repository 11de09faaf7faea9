/*
 * Round-trips OPC UA node values through PlcBase for two brands that use the OPCUA comm type, then
 * checks that the Run loop copies the values into Redis. A URL whose scheme is not opc.tcp must
 * make writes and reads fail.
 */
using Xunit;
using static PRIRATIX.Device.PLC.Tests.TestPlc;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// Comm_OPCUA through the OPC UA stand-in.
    /// </summary>
    public class OpcUaTests
    {
        [Fact]
        public void WritePLC_ThenReadPLC_OfNodes_AndRunPutsThemIntoRedis()
        {
            foreach (DeviceBrand brand in new[] { DeviceBrand.OPCUAPLC, DeviceBrand.Siemens })
            {
                string name = "Ua" + brand;
                PlcParam count = Tag(name, "Count", "Int32", "ns=2;s=" + name + ".Count");
                // Count is a trigger tag, so it is expected to get an extra Redis key with the
                // suffix _LAST, which reads "0" once Run has polled.
                count.Trigger = true;
                PlcBase plc = Create(name, brand, CommType.OPCUA, "opc.tcp://127.0.0.1:4840", count,
                    Tag(name, "Speed", "Double", "ns=2;s=" + name + ".Speed"),
                    Tag(name, "Code", "String", "ns=2;s=" + name + ".Code"));

                Assert.Equal("42", RoundTrip(plc, name + ".Count", "42"));
                Assert.Equal("2.5", RoundTrip(plc, name + ".Speed", "2.5"));
                Assert.Equal("UA", RoundTrip(plc, name + ".Code", "UA"));
                Assert.True(plc.Run());
                Assert.True(WaitFor(() => Redis(plc, name + ".Count") == "42" && Redis(plc, name + ".Speed") == "2.5" && Redis(plc, name + ".Code") == "UA" && Redis(plc, name + ".Count_LAST") == "0"));
                Assert.True(plc.Stop());
            }
        }

        [Fact]
        public void AUrlThatDoesNotConnect_GivesFalse()
        {
            // The http scheme is expected not to connect, so both calls return false.
            PlcBase plc = Create("UaNone", DeviceBrand.OPCUAPLC, CommType.OPCUA, "http://127.0.0.1:4840", Tag("UaNone", "Count", "Int32", "ns=2;s=Count"));
            Assert.False(plc.WritePLC("UaNone.Count", "1"));
            Assert.False(plc.ReadPLC("UaNone.Count", out _));
        }
    }
}
