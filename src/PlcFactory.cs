/*
 * Turns a JSON PlcConfig into a cached PlcBase instance per config Id. Each entry point
 * deserialises the config and rejects any brand and transport pair absent from FactoryMap. Then,
 * under one lock, it returns the cached instance, disposes and replaces it when the config
 * differs, or builds a new one. CreateComm picks the transport from the transport type and address
 * string, and the brand picks the PlcBase subclass. Both entry points share the cache, and null
 * means no instance could be made.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using S7.Net;
using System.IO;
using PRIRATIX.Modular.Log;
using Newtonsoft.Json;

namespace PRIRATIX.Device.PLC
{
    public static class PlcFactory
    {
        /// <summary>
        /// Callers passing the same Id and an equal config get the same object back.
        /// </summary>
        public static PlcBase CreateInstance(string configJson, Logger logger)
        {
            try
            {
                var config = JsonConvert.DeserializeObject<PlcConfig>(configJson);
                // The pair check runs before the lock: e.g. an AB config with S7Net is not in
                // FactoryMap, so null is returned and any cached instance for that Id is left as
                // is.
                if (config != null && FactoryMap.ContainsKey((int)config.Brand) && FactoryMap[(int)config.Brand].Contains((int)config.Comm))
                {
                    // Id must not be null, as the Dictionary lookups below throw on a null key;
                    // two different PLCs sharing an Id replace each other's instance.
                    string id = config.Id;
                    lock (locker)
                    {
                        if (dic.ContainsKey(id))
                        {
                            // Change detection compares both configs as Newtonsoft writes them, so
                            // only a changed value recreates the connection; formatting, key order
                            // or whitespace of the text do not.
                            string cachedConfig = JsonConvert.SerializeObject(dic[id].Config);
                            if (cachedConfig != JsonConvert.SerializeObject(config))
                            {
                                // A changed config disposes the cached instance before dropping
                                // it; callers still holding it keep that disposed object.
                                dic[id].Dispose();
                                dic.Remove(id);
                            }
                        }
                        if (!dic.ContainsKey(id))
                        {
                            // A null transport, e.g. an S7Net address with no colon, leaves no
                            // entry for this Id, so null is returned.
                            var comm = CreateComm(config);
                            if (comm != null)
                            {
                                switch (config.Brand)
                                {
                                    case DeviceBrand.Melsec:
                                        dic.Add(id, new Melsec(comm, config, logger));
                                        break;
                                    case DeviceBrand.Siemens:
                                        dic.Add(id, new Siemens(comm, config, logger));
                                        break;
                                    case DeviceBrand.AB:
                                        dic.Add(id, new AB(comm, config, logger));
                                        break;
                                    case DeviceBrand.AMSAMOTION:
                                        dic.Add(id, new AMSAMOTION(comm, config, logger));
                                        break;
                                    case DeviceBrand.MODBUSPLC:
                                        dic.Add(id, new ModbusPLC(comm, config, logger));
                                        break;
                                    case DeviceBrand.OPCUAPLC:
                                        dic.Add(id, new OpcUaPLC(comm, config, logger));
                                        break;
                                    // Brands without a case add nothing; every brand in FactoryMap
                                    // has a case above.
                                    default:
                                        break;
                                }
                            }
                        }
                        // Read under the same lock, so no other caller replaces the entry between
                        // the check and the return.
                        if (dic.ContainsKey(id))
                        {
                            return dic[id];
                        }
                    }
                }
            }
            catch
            {
                // Errors from deserialisation, the transport or the constructors pass to the
                // caller unchanged; one thrown after dic.Remove leaves no entry for the Id.
                throw;
            }
            return null;
        }

        /// <summary>
        /// Same flow as CreateInstance, but reads the JSON from configPath and tags the new
        /// instance with that path.
        /// </summary>
        public static PlcBase CreateInstanceByFile(string configPath, Logger logger)
        {
            try
            {
                // A missing or unreadable file throws from File.ReadAllText and reaches the caller
                // through the rethrow.
                string configJson = File.ReadAllText(configPath);
                var config = JsonConvert.DeserializeObject<PlcConfig>(configJson);
                if (config != null && FactoryMap.ContainsKey((int)config.Brand) && FactoryMap[(int)config.Brand].Contains((int)config.Comm))
                {
                    string id = config.Id;
                    lock (locker)
                    {
                        if (dic.ContainsKey(id))
                        {
                            string cachedConfig = JsonConvert.SerializeObject(dic[id].Config);
                            // The file's config is compared as Newtonsoft writes it, so its
                            // indentation does not count as a change. An instance built from
                            // another source is rebuilt, so ConfigFilePath is this file.
                            if (cachedConfig != JsonConvert.SerializeObject(config) || dic[id].ConfigFilePath != configPath)
                            {
                                dic[id].Dispose();
                                dic.Remove(id);
                            }
                        }
                        if (!dic.ContainsKey(id))
                        {
                            var comm = CreateComm(config);
                            if (comm != null)
                            {
                                switch (config.Brand)
                                {
                                    case DeviceBrand.Melsec:
                                        // ConfigFilePath set here is what a later call compares
                                        // with its own path; CreateInstance does not compare it,
                                        // so it returns a file-built instance whose config is
                                        // equal.
                                        dic.Add(id, new Melsec(comm, config, logger) { ConfigFilePath = configPath });
                                        break;
                                    case DeviceBrand.Siemens:
                                        dic.Add(id, new Siemens(comm, config, logger) { ConfigFilePath = configPath });
                                        break;
                                    case DeviceBrand.AB:
                                        dic.Add(id, new AB(comm, config, logger) { ConfigFilePath = configPath });
                                        break;
                                    case DeviceBrand.AMSAMOTION:
                                        dic.Add(id, new AMSAMOTION(comm, config, logger) { ConfigFilePath = configPath });
                                        break;
                                    case DeviceBrand.MODBUSPLC:
                                        dic.Add(id, new ModbusPLC(comm, config, logger) { ConfigFilePath = configPath });
                                        break;
                                    case DeviceBrand.OPCUAPLC:
                                        dic.Add(id, new OpcUaPLC(comm, config, logger) { ConfigFilePath = configPath });
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                        if (dic.ContainsKey(id))
                        {
                            return dic[id];
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return null;
        }

        /// <summary>
        /// Maps the config's transport type to an IPlcComm built from config.IP; an unmatched type,
        /// or an address the S7Net or MC branch cannot split, gives null.
        /// </summary>
        private static IPlcComm CreateComm(PlcConfig config)
        {
            IPlcComm comm = null;
            switch (config.Comm)
            {
                // Modbus TCP, MX Component and OPC UA transports get the whole IP string as is.
                case CommType.MODBUSTCP:
                    {
                        comm = new Comm_ModbusTCP(config.IP);
                        break;
                    }
                case CommType.MXComponent:
                    {
                        comm = new Comm_MXComponent(config.IP);
                        break;
                    }
                case CommType.OPCUA:
                    {
                        comm = new Comm_OPCUA(config.IP);
                        break;
                    }
                case CommType.S7Net:
                    {
                        // At least "ip:port" is needed; port falls back to 0 when its text is not
                        // a number.
                        var parts = config.IP.Split(':');
                        if (parts.Length >= 2)
                        {
                            string ip = parts[0];
                            int.TryParse(parts[1], out int port);
                            CpuType cpuType;
                            // Model picks the CPU type; any model not listed, including non-S7
                            // models, uses S7-1500.
                            switch (config.Model)
                            {
                                case DeviceModel.S7_1500: cpuType = CpuType.S71500; break;
                                case DeviceModel.S7_1200: cpuType = CpuType.S71200; break;
                                case DeviceModel.S7_400: cpuType = CpuType.S7400; break;
                                case DeviceModel.S7_300: cpuType = CpuType.S7300; break;
                                case DeviceModel.S7_200: cpuType = CpuType.S7200; break;
                                case DeviceModel.S7_200Smart: cpuType = CpuType.S7200Smart; break;
                                default: cpuType = CpuType.S71500; break;
                            }

                            string pattern = @"^(?<ip>((?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)\.){3}(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d))
:(?<port>0|[1-9]\d{0,4}|[1-5]\d{4}|6[0-4]\d{3}|65[0-4]\d{2}|655[0-2]\d|6553[0-5])
(?:(?::(?<number>\d+)|\[(?<rack>\d+),(?<slot>\d+)\]|\[v(?<ver>\d+\.\d+)\]|\[(?<size>\d+)\])){0,4}$";

                            var match = Regex.Match(config.IP, pattern, RegexOptions.IgnorePatternWhitespace);
                            if (match.Success)
                            {

                                string Ip = match.Groups["ip"].Value;
                                int.TryParse(match.Groups["port"].Value, out var Port);
                                // An absent suffix leaves its group empty, so TryParse sets
                                // number, rack, slot and size to 0; if a suffix appears twice,
                                // Group.Value holds its last match.
                                int.TryParse(match.Groups["number"].Value, out var Number);
                                short.TryParse(match.Groups["rack"].Value, out var Rack);
                                short.TryParse(match.Groups["slot"].Value, out var Slot);
                                string ver = match.Groups["ver"].Value;
                                int.TryParse(match.Groups["size"].Value, out var Size);
                                // Only the exact version string "2.0" selects the second transport;
                                // no version or any other version goes to the first.
                                if (ver != "2.0")
                                {
                                    comm = new Comm_S7Net(cpuType, Ip, Port, Rack, Slot, Number, ver);
                                }
                                else
                                {
                                    // Only this transport receives the [size] suffix.
                                    comm = new Comm_S7Net_v2(cpuType, Ip, Port, Rack, Slot, Number, ver, Size);

                                }

                            }
                            else
                            {
                                // Without a match, e.g. a host name such as "plc1:102:3", ip and
                                // port come from the plain split and a numeric third part becomes
                                // the number, with rack and slot 0.
                                if (parts.Length >= 3 && int.TryParse(parts[2], out int num))
                                {
                                    comm = new Comm_S7Net(cpuType, ip, port, 0, 0, num, "");
                                }
                                else
                                {
                                    comm = new Comm_S7Net(cpuType, ip, port, 0, 0, 0, "");
                                }
                            }
                          

                        }
                        break;
                    }
                case CommType.MC:
                    {
                        var parts = config.IP.Split(':');
                        if (parts.Length >= 2)
                        {
                            // MC takes host and port from the first two parts only; any further
                            // parts are ignored.
                            string ip = parts[0];
                            int.TryParse(parts[1], out int port);
                            comm = new Comm_MC(ip, port);
                        }

                        break;
                    }
            }
            return comm;
        }

        /// <summary>
        /// 设备类型约束
        /// </summary>
        private static Dictionary<int, List<int>> FactoryMap = new Dictionary<int, List<int>>() {
            {
                (int)DeviceBrand.Melsec,
                new List<int> {(int)CommType.MXComponent, (int)CommType.MODBUSTCP, (int)CommType.MC }
            },
            {
                (int)DeviceBrand.Siemens,
                new List<int> {(int)CommType.OPCUA, (int)CommType.S7Net, (int)CommType.MODBUSTCP }
            },
            {
                (int)DeviceBrand.AB,
                new List<int> {(int)CommType.MODBUSTCP }
            },
            {
                (int)DeviceBrand.AMSAMOTION,
                new List<int> {(int)CommType.MODBUSTCP }
            },
            {
                (int)DeviceBrand.MODBUSPLC,
                new List<int> {(int)CommType.MODBUSTCP }
            },
            {
                (int)DeviceBrand.OPCUAPLC,
                new List<int> {(int)CommType.OPCUA }
            }
        };

        /// <summary>
        /// Guards dic in both entry points, so lookup, replacement and creation for one Id are not
        /// interleaved with another caller.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Cache of live instances keyed by config Id, shared by every caller in the process;
        /// entries are removed only when a changed config or path replaces them.
        /// </summary>
        private static Dictionary<string, PlcBase> dic = new Dictionary<string, PlcBase>();
    }
}
