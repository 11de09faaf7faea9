using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// Type of IPlcComm.LogHandler: takes one message string and returns nothing.
    /// </summary>
    public delegate void LogDelegate(string message);

    /// <summary>
    /// 设备品牌
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeviceBrand
    {
        /// <summary>
        /// 三菱
        /// </summary>
        [Description("三菱")]
        Melsec = 1,
        /// <summary>
        /// 欧姆龙
        /// </summary>
        [Description("欧姆龙")]
        Omron = 2,
        /// <summary>
        /// 西门子
        /// </summary>
        [Description("西门子")]
        Siemens = 3,
        /// <summary>
        /// AB
        /// </summary>
        [Description("AB")]
        AB = 4,
        /// <summary>
        ///艾莫迅
        /// </summary>
        [Description("艾莫迅")]
        AMSAMOTION=5,
        /// <summary>
        ///MODBUS协议通用PLC
        /// </summary>
        [Description("MODBUS协议通用PLC")]
        MODBUSPLC = 6,
        /// <summary>
        ///OPCUA协议通用PLC
        /// </summary>
        [Description("OPCUA协议通用PLC")]
        OPCUAPLC = 7,
    }

    /// <summary>
    /// 设备型号
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeviceModel
    {
        /// <summary>
        /// 三菱 Q10UDEH
        /// </summary>
        [Description("Q10UDEH")]
        Q10UDEH = 101,

        /// <summary>
        /// 西门子 1500系列
        /// </summary>
        [Description("S7_1500")]
        S7_1500 = 302,

        /// <summary>
        /// 西门子 1200系列
        /// </summary>
        [Description("S7_1200")]
        S7_1200 = 303,

        /// <summary>
        /// 西门子 400系列
        /// </summary>
        [Description("S7_400")]
        S7_400 = 304,

        /// <summary>
        /// 西门子 300系列
        /// </summary>
        [Description("S7_300")]
        S7_300 = 305,

        /// <summary>
        /// 西门子 200系列
        /// </summary>
        [Description("S7_200")]
        S7_200 = 306,

        /// <summary>
        /// 西门子 200Smart系列
        /// </summary>
        [Description("S7_200Smart")]
        S7_200Smart = 307,

        /// <summary>
        /// AB
        /// </summary>
        [Description("AB")]
        AB = 401,

        /// <summary>
        ///X8 - MODBUS - RTU - IO16R MODBUS协议，16输出，16输入
        /// </summary>
        [Description("ETH-MODBUS-IO16R")]
        ETH_MODBUS_IO16R = 501,

        /// <summary>
        ///MODBUS协议通用PLC
        /// </summary>
        [Description("MODBUS协议通用PLC")]
        MODBUSPLC = 601,

        /// <summary>
        ///OPCUA协议通用PLC
        /// </summary>
        [Description("OPCUA协议通用PLC")]
        OPCUAPLC = 701,
    }

    /// <summary>
    /// 通讯方式
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CommType
    {
        /// <summary>
        /// 模拟通讯
        /// </summary>
        [Description("模拟")]
        Simulate = 0,
        /// <summary>
        /// UDP通讯
        /// </summary>
        [Description("UDP")]
        UDP = 1,
        /// <summary>
        /// TCP通讯
        /// </summary>
        [Description("TCP")]
        TCP = 2,
        /// <summary>
        /// OPC通讯
        /// </summary>
        [Description("OPC")]
        OPC = 3,
        /// <summary>
        /// OPCUA通讯
        /// </summary>
        [Description("OPCUA")]
        OPCUA = 4,
        /// <summary>
        /// MODBUSTCP通讯
        /// </summary>
        [Description("MODBUSTCP")]
        MODBUSTCP = 5,
        /// <summary>
        /// MXComponent通讯
        /// </summary>
        [Description("MXComponent")]
        MXComponent = 6,
        /// <summary>
        /// S7NetComponent通讯
        /// </summary>
        [Description("S7Net")]
        S7Net = 7,
        /// <summary>
        /// MX控件通讯
        /// </summary>
        [Description("MC")]
        MC = 8,
    }


    /// <summary>
    /// PLC运行状态
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PlcRunState
    {
        /// <summary>
        /// 停止
        /// </summary>
        Stoped = 1,
        /// <summary>
        /// 等待启动
        /// </summary>
        WaitRun = 1 << 1,
        /// <summary>
        /// 运行中
        /// </summary>
        Runing = 1 << 2,
        /// <summary>
        /// 等待停止
        /// </summary>
        WaitStop = 1 << 3,
    }

    /// <summary>
    /// 分组方式
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GroupType
    {
        /// <summary>
        /// 读
        /// </summary>
        [Description("读")]
        Read = 1,
        /// <summary>
        /// 写
        /// </summary>
        [Description("写")]
        Write = 1 << 1
    }
}
