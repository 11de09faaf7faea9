/*
 * Shared helpers for the test classes that build tags, configs and PLCs, round-trip values and
 * poll for conditions. Create serializes a PlcConfig to JSON and hands it, with the shared Log, to
 * PlcFactory.CreateInstance. RoundTrip and Read wrap a PLC's or a transport's calls in assertions
 * or in a dictionary keyed by tag name.
 */
using Newtonsoft.Json;
using PRIRATIX.Device.PLC;
using PRIRATIX.Modular.Log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// Builds configs and PLCs the way a host program does, and waits for the loop.
    /// </summary>
    internal static class TestPlc
    {
        /// <summary>
        /// One Logger writing to tests.log is shared by every PLC the tests create.
        /// </summary>
        public static readonly Logger Log = new Logger("tests.log");

        public static PlcParam Tag(string plc, string name, string type, string address, int length = 1)
        {
            // AddrType is the first character of the address, e.g. "D" for "DB1.DBW0" and "4" for
            // "45001". DataType gets a "System." prefix, so "Int16" becomes "System.Int16".
            return new PlcParam { Name = name, FullName = plc + "." + name, DataType = "System." + type, Address = address, AddrType = address.Substring(0, 1), Length = length };
        }

        public static PlcConfig Config(string name, DeviceBrand brand, CommType comm, string ip, params PlcParam[] tags)
        {
            // Model is S7_1200 for every brand, including the Modbus PLC in UiTests.
            return new PlcConfig { Id = name, Name = name, Brand = brand, Model = DeviceModel.S7_1200, Comm = comm, IP = ip, ParamList = tags.ToList() };
        }

        public static PlcBase Create(PlcConfig config)
        {
            return PlcFactory.CreateInstance(JsonConvert.SerializeObject(config), Log);
        }

        public static PlcBase Create(string name, DeviceBrand brand, CommType comm, string ip, params PlcParam[] tags)
        {
            return Create(Config(name, brand, comm, ip, tags));
        }

        /// <summary>
        /// WritePLC, then ReadPLC of the same tag: the text read back.
        /// </summary>
        public static string RoundTrip(PlcBase plc, string name, string value)
        {
            Xunit.Assert.True(plc.WritePLC(name, value), "WritePLC " + name);
            Xunit.Assert.True(plc.ReadPLC(name, out object read), "ReadPLC " + name);
            // The cast throws InvalidCastException if ReadPLC hands back anything but a string.
            return (string)read;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A condition that is already true returns at once. Otherwise it is polled every 50
            // ms, about 200 times for the default 10000 ms, before false is returned.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public static string Redis(PlcBase plc, string name)
        {
            // A failed ReadRedis gives null rather than the out value.
            return plc.ReadRedis(name, out object value) ? (string)value : null;
        }

        /// <summary>
        /// Values of a transport's Read, by tag name.
        /// </summary>
        public static Dictionary<string, object> Read(IPlcComm comm, params PlcParam[] tags)
        {
            // The as cast gives null when Read returns anything other than a List of PlcParam, and
            // the method then returns null. ToDictionary throws if two tags share a Name.
            List<PlcParam> result = comm.Read(tags.ToList()) as List<PlcParam>;
            return result?.ToDictionary(t => t.Name, t => t.DataValue);
        }
    }
}
