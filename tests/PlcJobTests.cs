using Newtonsoft.Json;
using PRIRATIX.Modular.Redis;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static PRIRATIX.Device.PLC.Tests.TestPlc;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// The jobs PlcBase offers, against Redis and the Modbus device stand-in on 127.0.0.1:1502.
    /// </summary>
    public class PlcJobTests
    {
        /// <summary>
        /// Tag addresses here stay in the 41xxx range, apart from those of the Modbus facts.
        /// </summary>
        private const string Modbus = "127.0.0.1:1502:L";

        [Fact]
        public void CreateInstance_CachesPerIdAndRebuildsWhenTheTextDiffers()
        {
            PlcConfig config = Config("JobCache", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, Modbus, Tag("JobCache", "A", "Int16", "41001"));
            PlcBase first = Create(config);

            Assert.IsType<ModbusPLC>(first);
            // The same config returns the very same instance. A changed Desc alters the serialized
            // text and yields a new instance that carries it. AB over OPCUA, and Melsec over MC
            // with no port, give null.
            Assert.Same(first, Create(config));
            config.Desc = "changed";
            PlcBase rebuilt = Create(config);
            Assert.NotSame(first, rebuilt);
            Assert.Equal("changed", rebuilt.Config.Desc);
            Assert.Null(Create("JobCacheAB", DeviceBrand.AB, CommType.OPCUA, "opc.tcp://127.0.0.1:4840"));
            Assert.Null(Create("JobCacheMC", DeviceBrand.Melsec, CommType.MC, "127.0.0.1"));

            // Callers on two threads, one with a changed config, each get an instance of their own
            // config.
            string[] texts = new string[2];
            for (int i = 0; i < 2; i++)
            {
                config.Desc = i.ToString();
                texts[i] = JsonConvert.SerializeObject(config);
            }
            // The two texts differ only in Desc. Across 1000 parallel calls alternating between
            // them, each caller must get an instance built from its own text, never one cached for
            // the other.
            Parallel.For(0, 1000, i => Assert.Equal((i % 2).ToString(), PlcFactory.CreateInstance(texts[i % 2], Log).Config.Desc));
        }

        [Fact]
        public void CreateInstanceByFile_SetsConfigFilePath_AndSetRunModeSavesTheFile()
        {
            string path = Path.GetFullPath("job-file.json");
            PlcConfig config = Config("JobFile", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, Modbus, Tag("JobFile", "A", "Int16", "41011"), Tag("JobFile", "B", "Int32", "41012", 2));
            File.WriteAllText(path, JsonConvert.SerializeObject(config));
            PlcBase plc = PlcFactory.CreateInstanceByFile(path, Log);

            // SetRunMode writes IsSimulate back into the file named by ConfigFilePath; this is
            // checked by deserializing the file after each change.
            Assert.Equal(path, plc.ConfigFilePath);
            Assert.True(plc.SetRunMode(true));
            Assert.True(JsonConvert.DeserializeObject<PlcConfig>(File.ReadAllText(path)).IsSimulate);

            // In simulation a write lands in Redis, and the loop seeds the missing keys.
            Assert.True(plc.WritePLC("JobFile.A", "7"));
            Assert.Equal("7", Redis(plc, "JobFile.A"));
            Assert.True(plc.Run());
            // B was never written, so the loop seeds its Redis key with "0", while A keeps the 7
            // that the simulated write put there.
            Assert.True(WaitFor(() => Redis(plc, "JobFile.B") == "0"));
            Assert.Equal("7", Redis(plc, "JobFile.A"));
            Assert.True(plc.Stop());
            Assert.True(plc.SetRunMode(false));
            Assert.False(JsonConvert.DeserializeObject<PlcConfig>(File.ReadAllText(path)).IsSimulate);
        }

        [Fact]
        public void Run_PollsEveryTagIntoRedisAndStampsTheHeartbeat_StopEndsStoped()
        {
            PlcParam trigger = Tag("JobRun", "B", "Int16", "41022");
            trigger.Trigger = true;
            PlcBase plc = Create("JobRun", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, Modbus, Tag("JobRun", "A", "Int32", "41020", 2), trigger);
            Assert.True(plc.WritePLC("JobRun.A", "123456"));
            Assert.True(plc.WritePLC("JobRun.B", "-5"));

            Assert.True(plc.Run());
            // B is a trigger tag, so it is expected to get a B_LAST key of "0" beside its value.
            Assert.True(WaitFor(() => Redis(plc, "JobRun.A") == "123456" && Redis(plc, "JobRun.B") == "-5" && Redis(plc, "JobRun.B_LAST") == "0"));
            Assert.Equal(PlcRunState.Runing, plc.State);
            long stamp = plc.Timestamp;
            Assert.True(WaitFor(() => plc.Timestamp > stamp));
            Assert.Equal(plc.Timestamp.ToString(), Redis(plc, "JobRun#Timestamp"));

            Assert.True(plc.Stop());
            Assert.True(WaitFor(() => plc.State == PlcRunState.Stoped));
        }

        [Fact]
        public void WriteRedis_IsWrittenByTheLoop_AndASecondWriteOfTheSameTagToo()
        {
            PlcBase plc = Create("JobQueue", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, Modbus, Tag("JobQueue", "A", "Int16", "41030"));
            Assert.True(plc.Run());

            // WriteRedis only queues the value; the value reaches the device once the running loop
            // drains the queue, which ReadPLC then confirms. The second WriteRedis is retried by
            // WaitFor until it returns true.
            Assert.True(plc.WriteRedis("JobQueue.A", "11"));
            Assert.True(WaitFor(() => plc.ReadPLC("JobQueue.A", out object v) && (string)v == "11"));
            Assert.True(WaitFor(() => plc.WriteRedis("JobQueue.A", "12")));
            Assert.True(WaitFor(() => plc.ReadPLC("JobQueue.A", out object v) && (string)v == "12"));
            Assert.True(plc.Stop());
        }

        [Fact]
        public void QueuedWritesThatFail_LeaveTheQueue_SoStopReturns()
        {
            PlcBase plc = Create("JobBad", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, Modbus, Tag("JobBad", "A", "Int16", "41040"));
            string reason = null;
            // A tag name the configuration lacks fails at once for ReadPLC and WritePLC, yet
            // WriteRedis still accepts it into the queue.
            Assert.False(plc.ReadPLC("JobBad.Missing", out _));
            Assert.False(plc.WritePLC("JobBad.Missing", "1"));

            Assert.True(plc.WriteRedis("JobBad.Missing", "1"));
            // An empty group is queued beside the failing write; once Run starts, the queue must
            // reach zero groups so that Stop can return.
            Assert.Equal(1, RedisHelper.AddGroup(plc.Config.RedisQueueName, new WriteGroupEntity { groupName = "empty", queueStatus = 1, writeList = new List<ParamData>() }, ref reason));
            Assert.True(plc.Run());
            Assert.True(WaitFor(() => RedisHelper.GetGroups(plc.Config.RedisQueueName, ref reason).Count == 0));
            Assert.True(plc.Stop());

            // A queue Redis cannot read counts as empty: Stop still waits for the timed writer.
            PlcConfig timed = Config("JobBadQueue", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, Modbus, Tag("JobBadQueue", "A", "Int16", "41041"));
            timed.GroupList.Add(new PlcGroup { Name = "G", Mode = GroupType.Write, Timespan = 100, ParamList = timed.ParamList });
            plc = Create(timed);
            // The queue key now holds plain text instead of groups. Run must still reach Runing,
            // and Stop must still reach Stoped, while the 100 ms write group is active.
            Assert.True(RedisHelper.Add(plc.Config.RedisQueueName, "not a list", ref reason));
            Assert.True(plc.Run());
            Assert.True(WaitFor(() => plc.State == PlcRunState.Runing));
            Assert.True(plc.Stop());
            Assert.True(WaitFor(() => plc.State == PlcRunState.Stoped));
        }

        [Fact]
        public void TimedWriteGroup_CyclesItsSetValuesIntoTheDevice()
        {
            PlcParam a = Tag("JobTimed", "A", "Int16", "41050");
            PlcParam b = Tag("JobTimed", "B", "Int32", "41051", 2);
            PlcConfig config = Config("JobTimed", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, Modbus, a, b);
            PlcParam setA = Tag("JobTimed", "A", "Int16", "41050");
            // SetValue holds a comma list. The group with Timespan 100 is expected to step through
            // both lists together, writing A and B as the pairs 1/10, 2/20 and 3/30.
            setA.SetValue = "1,2,3";
            PlcParam setB = Tag("JobTimed", "B", "Int32", "41051", 2);
            setB.SetValue = "10,20,30";
            config.GroupList.Add(new PlcGroup { Name = "Cycle", Mode = GroupType.Write, Timespan = 100, ParamList = new List<PlcParam> { setA, setB } });
            PlcBase plc = Create(config);

            Assert.True(plc.Run());
            HashSet<string> seen = new HashSet<string>();
            Assert.True(WaitFor(() =>
            {
                if (plc.ReadPLC("JobTimed.A", out object x) && plc.ReadPLC("JobTimed.B", out object y))
                {
                    // Every pair read is recorded. The fact passes once all three pairs have been
                    // seen, any mixed pairs read mid-cycle are tolerated, and the seen set is the
                    // failure message.
                    seen.Add(x + "/" + y);
                }
                return seen.IsSupersetOf(new[] { "1/10", "2/20", "3/30" });
            }), string.Join(" ", seen));
            Assert.True(plc.Stop());
            Assert.True(WaitFor(() => plc.State == PlcRunState.Stoped));
        }
    }
}
