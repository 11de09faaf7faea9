using System.Collections.Generic;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// PLC配置
    /// </summary>
    [System.Serializable]
    public class PlcConfig
    {
        /// <summary>
        /// 标识
        /// </summary>
        public string Id;

        /// <summary>
        /// PLC名称
        /// </summary>
        public string Name;

        /// <summary>
        /// 描述
        /// </summary>
        public string Desc;

        /// <summary>
        /// PLC品牌
        /// </summary>
        public DeviceBrand Brand;

        /// <summary>
        /// PLC型号
        /// </summary>
        public DeviceModel Model;

        /// <summary>
        /// 通讯协议
        /// </summary>
        public CommType Comm;

        /// <summary>
        /// IP位置
        /// </summary>
        public string IP;

        /// <summary>
        /// 是否是模拟加工时
        /// </summary>
        public bool IsSimulate;

        /// <summary>
        /// Redis队列名
        /// </summary>
        public string RedisQueueName => $"{Name}Queue";


        /// <summary>
        /// 变量列表
        /// </summary>
        public List<PlcParam> ParamList = new List<PlcParam>();

        /// <summary>
        /// 组合列表
        /// </summary>
        public List<PlcGroup> GroupList = new List<PlcGroup>();

        /// <summary>
        /// 预留字段1
        /// </summary>
        public string Reserve1;

        /// <summary>
        /// 预留字段2
        /// </summary>
        public string Reserve2;

        /// <summary>
        /// 预留字段3
        /// </summary>
        public string Reserve3;
    }

    /// <summary>
    /// PLC参数组
    /// </summary>
    [System.Serializable]
    public class PlcGroup
    {
        /// <summary>
        /// 标识
        /// </summary>
        public string Id;

        /// <summary>
        /// 名称
        /// </summary>
        public string Name;

        /// <summary>
        /// 类型
        /// </summary>
        public GroupType Mode;

        /// <summary>
        /// 间隔时间(Single)
        /// </summary>
        public int Timespan;

        /// <summary>
        /// 变量列表(List)
        /// </summary>
        public List<PlcParam> ParamList;

        /// <summary>
        /// 预留字段1
        /// </summary>
        public string Reserve1;

        /// <summary>
        /// 预留字段2
        /// </summary>
        public string Reserve2;

        /// <summary>
        /// 预留字段3
        /// </summary>
        public string Reserve3;
    }

    /// <summary>
    /// PLC交换数据结构
    /// </summary>
    [System.Serializable]
    public class PlcParam
    {
        /// <summary>
        /// 标识
        /// </summary>
        public string Id;

        /// <summary>
        /// 序列号
        /// </summary>
        public int Order;

        /// <summary>
        /// 名称
        /// </summary>
        public string Name;

        /// <summary>
        /// 描述
        /// </summary>
        public string Desc;

        /// <summary>
        /// 完整名称
        /// </summary>
        public string FullName;

        /// <summary>
        /// 数据类型
        /// </summary>
        public string DataType;

        /// <summary>
        /// 数据值
        /// </summary>
        public object DataValue;

        /// <summary>
        /// 内部使用(解决下发和上发分离)
        /// </summary>
        public object SetValue;

        /// <summary>
        /// 地址
        /// </summary>
        public string Address;

        /// <summary>
        /// 地址类型
        /// </summary>
        public string AddrType;

        /// <summary>
        /// 长度
        /// </summary>
        public int Length;


        /// <summary>
        /// 触发
        /// </summary>
        public bool Trigger;

        /// <summary>
        /// 预留字段1
        /// </summary>
        public string Reserve1;

        /// <summary>
        /// 预留字段2
        /// </summary>
        public string Reserve2;

        /// <summary>
        /// 预留字段3
        /// </summary>
        public string Reserve3;
    }

}
