namespace PRIRATIX.Device.PLC
{
    //对于PLC 顶层类，封装全部外部功能，并组织内部的实现细节。
    public interface IPlcComm : System.IDisposable
    {
        //
        // 委托摘要:
        //     日志回调函数 字符串
        LogDelegate LogHandler { get; set; }
        //
        // 摘要:
        //     服务器地址
        string ServerUrl { get; set; }
        //
        // 摘要:
        //     超时时间
        int Timeout { get; set; }

        
        //
        // 摘要:
        //     连接Plc
        bool Connect();
        //
        // 摘要:
        //     断开连接Plc设备
        bool DisConnect();

        /// <summary>
        /// Parameters and results are untyped, so each implementation sets what it accepts and
        /// returns, and callers must match the implementation they hold.
        /// </summary>
        object Read(object param);
        object Write(object param);

    }
}
