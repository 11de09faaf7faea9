/*
 * Runs a PLC module that links a device driver with Redis. One background loop writes queued Redis
 * groups to the device, copies every configured tag's value into Redis and stores a heartbeat. One
 * more loop per timed write group keeps queueing that group's next values. Run starts these loops,
 * and Stop waits for the timed writers to end and the queue to empty before ending the main loop.
 * Each loop owns a state slot that the public methods set to WaitRun or WaitStop and that the loop
 * itself moves to Runing or Stoped under the lock.
 */
using PRIRATIX.Modular.Log;
using PRIRATIX.Modular.Redis;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// Derived types supply the driver and configuration through the protected constructor. Dispose
    /// must be called to signal the loops and release the driver, because the finalizer only marks
    /// the object disposed.
    /// </summary>
    public abstract class PlcBase : IDisposable
    {
        #region private
        private bool disposed = false;
        /// <summary>
        /// Wraps a zero handle with ownership and is released in Dispose(true) and nowhere else.
        /// </summary>
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);

        /// <summary>
        /// Kept so repeated OpenUI calls reuse one window until that window is disposed.
        /// </summary>
        private PlcTestUI ui = null;

        private RedisTagHelper redis = null;

        /// <summary>
        /// Slot of the HandleData loop. Run, Stop and Dispose set it to WaitRun or WaitStop, and
        /// only the loop itself moves it on to Runing or Stoped.
        /// </summary>
        PlcRunState HandleState = PlcRunState.Stoped;
        /// <summary>
        /// One slot per timed write group, in the order Run started their threads. Each AutoWrite
        /// thread reads and writes only the entry at its own index. Run replaces the whole list on
        /// each start.
        /// </summary>
        List<PlcRunState> AutoWriteState  = new List<PlcRunState>();
        #endregion

        #region protected property
        /// <summary>
        /// Driver for every device read and write. The constructor routes its log output into Log,
        /// and Dispose(true) disposes it.
        /// </summary>
        protected IPlcComm Comm { get; set; }
        protected Logger Log { get; set; }
        #endregion

        #region public property
        /// <summary>
        /// Used only by SetRunMode to save Config. When it is empty or the file is missing, mode
        /// changes stay in memory.
        /// </summary>
        public string ConfigFilePath { get; set; }
        /// <summary>
        /// A JSON copy of the constructor's argument, so later changes to the caller's object do
        /// not reach this instance.
        /// </summary>
        public PlcConfig Config { get; protected set; }
        /// <summary>
        /// Merges all slots under the lock into one value. It is Stoped or Runing only when
        /// HandleState and every timed writer agree, any WaitRun slot gives WaitRun, and any other
        /// mix gives WaitStop. For example, HandleState Runing with writer slots [Runing, Stoped]
        /// is not all Runing and has no WaitRun, so it reads WaitStop. With no timed groups the
        /// list is empty and HandleState alone decides.
        /// </summary>
        public PlcRunState State
        {
            get 
            {
                PlcRunState rtnState = PlcRunState.Stoped;
                lock (locker)
                {
                    if (HandleState == PlcRunState.Stoped && AutoWriteState.Where(t => t != PlcRunState.Stoped).Count() == 0)
                        rtnState = PlcRunState.Stoped;
                    else if (HandleState == PlcRunState.Runing && AutoWriteState.Where(t => t != PlcRunState.Runing).Count() == 0)
                        rtnState= PlcRunState.Runing;
                    else if (HandleState == PlcRunState.WaitRun || AutoWriteState.Contains(PlcRunState.WaitRun))
                        rtnState=PlcRunState.WaitRun;
                    else
                        rtnState = PlcRunState.WaitStop;
                }
                return rtnState;
            }
        }
        /// <summary>
        /// Pause in milliseconds between HandleData passes. It is read at the end of each pass, so
        /// a change applies from the next sleep.
        /// </summary>
        public int Timespan { get; set; } = 100;
        /// <summary>
        /// Unix time in milliseconds of the last heartbeat HandleData stored in Redis. It stays 0
        /// until the first one succeeds.
        /// </summary>
        public long Timestamp { get; private set; }
        #endregion

        #region construct and destructor
        /// <summary>
        /// comm is kept as given, while config is copied. If the copy fails, DeepCopy logs and
        /// returns null, so Config is null. comm must not be null, since its LogHandler is set
        /// here.
        /// </summary>
        protected PlcBase(IPlcComm comm,PlcConfig config,Logger log)
        {
            Comm = comm;
            Log = log;
            Config = this.DeepCopy<PlcConfig>(config);
            redis = new RedisTagHelper(log);
            Comm.LogHandler = LogHandler;
        }
        /// <summary>
        /// Runs only when Dispose was not called. Dispose(false) then just sets the flag and leaves
        /// the loops, the driver and the handle alone.
        /// </summary>
        ~PlcBase()
        {
            Dispose(false);
        }
        #endregion

        #region dispose
        public void Dispose()
        {
            Dispose(true);
            // Called after the full cleanup so the finalizer does not run for this object.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Repeat calls return at once through the disposed flag. Only disposing true releases the
        /// handle, signals the loops and disposes Comm, while disposed is set either way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {   
            if (disposed)
                return;

            if (disposing)
            {
                handle.Dispose();
                // The loop and the timed writers see WaitStop on their next pass and end, so none
                // of them goes on against the disposed driver.
                lock (locker)
                {
                    // Stoped slots stay Stoped, so a slot whose loop has already ended is not left
                    // in WaitStop with no loop to move it on, which would keep State at WaitStop.
                    HandleState = HandleState == PlcRunState.Stoped ? HandleState : PlcRunState.WaitStop;
                    for (int i = 0; i < AutoWriteState.Count; i++)
                    {
                        AutoWriteState[i] = AutoWriteState[i] == PlcRunState.Stoped ? AutoWriteState[i] : PlcRunState.WaitStop;
                    }
                }
                if (Comm != null)
                {
                    Comm.Dispose();
                }
            }
            disposed = true;
        }
        #endregion

        #region public method
        /// <summary>
        /// dependOnUI reaches the window only when a new one is created, and an existing window is
        /// reused as it is. Errors are logged, not thrown, and the Debug entry records the time of
        /// each step.
        /// </summary>
        public void OpenUI(bool dependOnUI = false)
        {
            DateTime start = DateTime.Now;
            string logEntity = string.Format("OpenUI({0})", dependOnUI);
            try
            {
                if (ui == null || ui.IsDisposed)
                {
                    logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "New Start";
                    ui = new PlcTestUI(this, dependOnUI);
                    logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "New End";
                }
                if (ui != null && !ui.IsDisposed && !ui.IsOpen)
                {
                    logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "Show Start";
                    ui.Show();
                    logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "Show End";
                }
            }
            catch (Exception ex)
            {
                logEntity += "\r\n[Error]" + ex.Message;
                Log?.Error(ex.ToString());
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n[Start]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[End]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                Log?.Debug(logEntity);
            }
        }
        /// <summary>
        /// Returns true at once when already Runing and false while any slot is in WaitRun or
        /// WaitStop, so loops start only from a full stop. A true result means the threads were
        /// started. State reads WaitRun until each loop has set its own slot on its first pass.
        /// </summary>
        public bool Run()
        {
            DateTime start = DateTime.Now;
            string logEntity = "Run():" + Config.RedisQueueName;
            try
            {

                if (State == PlcRunState.Runing)
                {
                    logEntity += string.Format("\r\n[{0}]当前状态({1}),返回true",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"),State);
                    return true;
                }
                else if (State != PlcRunState.Stoped)
                {
                    logEntity += string.Format("\r\n[{0}]当前状态({1}),返回false", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), State);
                    return false;
                }
                // Set before the threads start, so a State read right after return, or a second
                // Run call, sees WaitRun instead of Stoped.
                HandleState = PlcRunState.WaitRun;
                AutoWriteState = new List<PlcRunState>();
                List<PlcGroup> autoGroupList = new List<PlcGroup>();
                foreach (PlcGroup item in Config.GroupList)
                {
                    // Only write groups with a positive period and at least one parameter get a
                    // timed writer thread.
                    if (item.Mode == GroupType.Write && item.Timespan > 0 && item.ParamList.Count > 0)
                    {
                        // The copy only tests that the group survives a JSON round trip. The
                        // original item is what the thread uses, so it works on the group held in
                        // Config.
                        PlcGroup tmp = this.DeepCopy<PlcGroup>(item);
                        if (tmp != null)
                        {
                            autoGroupList.Add(item);
                            // Added in the same order as autoGroupList, so the n-th group thread
                            // owns AutoWriteState[n].
                            AutoWriteState.Add(PlcRunState.WaitRun);
                            logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "自动写入组:" + item.Name;
                        }
                    }
                }
                logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "开启自动处理线程";
                Thread thread = new Thread(() => HandleData());
                // Background threads do not keep the process alive when it exits.
                thread.IsBackground = true;
                thread.Start();

                int idx = -1;
                foreach (PlcGroup group in autoGroupList)
                {
                    logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "开启自动写入线程:" + group.Name;
                    // Copied into a per-iteration local so each lambda keeps its own index.
                    // Capturing idx itself would share one variable among all threads.
                    int threadIdx = ++idx;
                    Thread autoWriteThread = new Thread(() => AutoWrite(group, threadIdx));
                    autoWriteThread.IsBackground = true;
                    autoWriteThread.Start();
                }
                return true;
            }
            catch (Exception ex)
            {
                logEntity += "\r\n[Error]" + ex.Message;
                Log?.Error(ex.ToString());
                return false;
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n[Start]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[End]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                Log?.Debug(logEntity);
            }
        }
        /// <summary>
        /// Returns true when already stopped and false during any transition. Otherwise it blocks
        /// the caller: timed writers are told to stop first, then the queue is polled every 500 ms
        /// until it is empty and every writer slot is Stoped. Only then is HandleData signalled, so
        /// the main loop writes what the writers queued before it ends. It returns before
        /// HandleData has exited.
        /// </summary>
        public bool Stop()
        {
            DateTime start = DateTime.Now;
            string logEntity = "Stop():" + Config.RedisQueueName;
            try
            {
                if (State == PlcRunState.Stoped)
                {
                    logEntity += string.Format("\r\n[{0}]已停止({1}),返回true", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), State);
                    return true;
                }
                else if (State != PlcRunState.Runing)
                {
                    logEntity += string.Format("\r\n[{0}]未运行({1}),返回false", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), State);
                    return false;
                }
                // Writers stop first so that no new group is queued while the queue is being
                // drained.
                for (int i = 0; i < AutoWriteState.Count; i++)
                {
                    AutoWriteState[i] = PlcRunState.WaitStop;
                }
                logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "开始检测队列";
                string reason = null;
                // The loop has no time limit. Its only exits are the break below, when both
                // conditions hold, and an exception.
                while (true)
                {
                    List<WriteGroupEntity> groups = RedisHelper.GetGroups(Config.RedisQueueName, ref reason);
                    // A null result counts the same as an empty queue.
                    if (groups == null || groups.Count == 0)
                    {
                        bool isStopAutoWrite = true;
                        for (int i = 0; i < AutoWriteState.Count; i++)
                        {
                            if (AutoWriteState[i] != PlcRunState.Stoped)
                            {
                                isStopAutoWrite = false;
                            }
                        }
                        if (isStopAutoWrite)
                        {
                            logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "队列已空,已停止自动写入";
                            break;
                        }
                        else
                        {
                            logEntity += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "队列已空,未停止自动写入";
                        }
                    }
                    logEntity += string.Format("\r\n[{0}]有{1}条数据未处理", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), groups?.Count ?? 0);
                    Thread.Sleep(500);
                }
                HandleState=PlcRunState.WaitStop;
                return true;
            }
            catch (Exception ex)
            {
                logEntity += "\r\n[Error]" + ex.Message;
                Log?.Error(ex.ToString());
                return false;
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n[Start]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[End]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                Log?.Debug(logEntity);
            }
        }
        /// <summary>
        /// Returns true only when the key holds a non-null value, passed out as its string form. A
        /// missing key, a null value or an exception gives false, with value left as string.Empty.
        /// </summary>
        public bool ReadRedis(string name,out object value)
        {
            DateTime start = DateTime.Now;
            string logEntity = "ReadRedis(" + name + ")";
            value = string.Empty;
            try
            {
                object obj = RedisHelper.Get<object>(name, out string reason);
                if (obj != null)
                {
                    value = obj.ToString();
                    logEntity += string.Format(":{0}", value);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logEntity += "\r\n[Error]" + ex.Message;
                Log?.Error(ex.ToString());
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n[Start]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[End]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                Log?.Debug(logEntity);
            }
            return false;
        }
        /// <summary>
        /// Queues a one-tag, status-1 group named after the tag for HandleData to write later, and
        /// the result tells only whether it was queued. If a group of that name is still pending,
        /// nothing is added and the result is false.
        /// </summary>
        public bool WriteRedis(string name,string value)
        {
            DateTime start = DateTime.Now;
            string logEntity = "WriteRedis(" + name + "," + value + ")";
            try
            {
                WriteGroupEntity writeGroup = new WriteGroupEntity();
                writeGroup.groupName = name;
                writeGroup.queueStatus = 1;
                writeGroup.queueTime = DateTime.Now;
                writeGroup.writeList = new List<ParamData>()
                    {
                        new ParamData()
                        {
                            paramName = name,
                            paramValue = value
                        }
                    };
                if (!RedisHelper.CheckGroup(Config.RedisQueueName,writeGroup.groupName, out string reason))
                {
                    bool added = RedisHelper.AddGroup(Config.RedisQueueName, writeGroup, ref reason) == 1;
                    logEntity += string.Format(":{0}", added);
                    return added;
                }
            }
            catch (Exception ex)
            {
                logEntity += "[Error]" + ex.Message;
                Log?.Error(ex.ToString());
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n[Start]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[End]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                Log?.Debug(logEntity);
            }
            return false;
        }
        /// <summary>
        /// Reads the device through Comm even when Config.IsSimulate is set. name must match a
        /// configured FullName, and an unknown name returns false without calling the driver.
        /// </summary>
        public bool ReadPLC(string name, out object value)
        {
            DateTime start = DateTime.Now;
            string logEntity = "ReadPLC(" + name + ")";
            value = string.Empty;
            try
            {
                PlcParam param = Config.ParamList.Find(t => t.FullName == name);
                if (param == null)
                {
                    return false;
                }
                // The driver fills in a copy, so Config.ParamList keeps no read value.
                List<PlcParam> readList = new List<PlcParam>() { this.DeepCopy<PlcParam>(param) };
                List<PlcParam> result = Comm.Read(readList) as List<PlcParam>;
                if (result != null && result.Count > 0)
                {
                    PlcParam plcParamResult = result[0];
                    // The driver's result is formatted by PlcHelper.ValueToString with its own
                    // DataType.
                    value = PlcHelper.ValueToString(plcParamResult.DataValue, plcParamResult.DataType);
                    logEntity += string.Format(":{0}", value);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logEntity += "\r\n[Error]" + ex.Message;
                Log?.Error(ex.ToString());
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n[Start]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[End]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                Log?.Debug(logEntity);
            }
            return false;
        }
        /// <summary>
        /// Writes at once on the calling thread through Write and bypasses the Redis queue, so it
        /// works whether or not Run was called. Its one-entry group takes Write's single-tag path,
        /// looking name up among configured FullNames.
        /// </summary>
        public bool WritePLC(string name,string value)
        {
            DateTime start = DateTime.Now;
            string logEntity = "WritePLC(" + name + "," + value + ")";
            try
            {
                ParamData paramData = new ParamData();
                paramData.paramName = name;
                paramData.paramValue = value;
                WriteGroupEntity writeGroup = new WriteGroupEntity();
                writeGroup.groupName = name;
                writeGroup.queueStatus = 1;
                writeGroup.queueTime = DateTime.Now;
                writeGroup.writeList = new List<ParamData>();
                writeGroup.writeList.Add(paramData);
                bool rtnValue = Write(writeGroup);
                logEntity += string.Format(":{0}", rtnValue);
                return rtnValue;
            }
            catch (Exception ex)
            {
                logEntity += "\r\n[Error]" + ex.Message;
                Log?.Error(ex.ToString());
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n[Start]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[End]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                Log?.Debug(logEntity);
            }
            return false;
        }
        /// <summary>
        /// The flag changes in memory at once and applies to the next HandleData pass and Write
        /// call. The whole Config is saved as indented JSON only when ConfigFilePath names an
        /// existing file, and true is returned either way. If saving throws, the flag stays changed
        /// in memory but the result is false.
        /// </summary>
        public bool SetRunMode(bool isSimulate)
        {
            DateTime start = DateTime.Now;
            string logEntity = string.Format("SetRunMode({0})", isSimulate);
            try
            {
                Config.IsSimulate = isSimulate;
                if (!string.IsNullOrEmpty(ConfigFilePath) && File.Exists(ConfigFilePath))
                {
                    string plcData = JsonConvert.SerializeObject(Config, Formatting.Indented);
                    File.WriteAllText(ConfigFilePath, plcData);
                }
                logEntity += string.Format(":{0}", true);
                return true;
            }
            catch (Exception ex)
            {
                logEntity += "\r\n[Error]" + ex.Message;
                Log?.Error(ex.ToString());
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n[Start]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[End]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                Log?.Debug(logEntity);
            }
            return false;
        }
        #endregion

        #region protected method
        /// <summary>
        /// Main loop started by Run. Each pass checks its slot under the lock, then runs three
        /// steps, each in its own try so one failure does not skip the rest: write queued groups to
        /// the device, copy tag values into Redis, and store the heartbeat. It then sleeps Timespan
        /// ms. The loop ends through its slot or an uncaught exception and logs its end either way.
        /// </summary>
        protected void HandleData()
        {
            try
            {
                string reason = null;
                while (true)
                {
                    // WaitRun becomes Runing on the first pass, and WaitStop becomes Stoped on the
                    // first pass after Stop or Dispose. The loop sets its own slot, which is how
                    // State learns the thread has started or ended.
                    lock (locker)
                    {
                        if (HandleState == PlcRunState.WaitRun)
                        {
                            HandleState = PlcRunState.Runing;
                        }
                        if (HandleState == PlcRunState.WaitStop)
                        {
                            HandleState=PlcRunState.Stoped;
                        }
                        if (HandleState !=PlcRunState.Runing)
                        {
                            break;
                        }
                    }
                    
                    string logMsg = "";

                    #region write
                    try
                    {
                        // The queue is read once per pass, so groups added during the pass wait
                        // for the next one.
                        List<WriteGroupEntity> groupList = RedisHelper.GetGroups(Config.RedisQueueName, ref reason);
                        if (groupList != null && groupList.Count > 0)
                        {
                            logMsg += string.Format("[{0}]\t队列中有{1}条数据待处理", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), groupList.Count);
                            int i = 1;
                            // Entries with a status other than 1 or 2 are neither written nor
                            // deleted and stay queued.
                            foreach (WriteGroupEntity group in groupList)
                            {
                                try
                                {
                                    logMsg += string.Format("\r\n[第{0}条数据]\t{1}", i++, JsonConvert.SerializeObject(group));
                                    // Status 1 entries, from WriteRedis, are tried once and
                                    // then deleted, whatever the result. Status 2 entries, from
                                    // AutoWrite, are deleted only after a successful write. A
                                    // failed one stays and is retried on the next pass.
                                    if (group.queueStatus == 1)
                                    {
                                        logMsg += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "\t写入PLC";
                                        if (Write(group))
                                        {
                                            logMsg += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "\t" + group.groupName + ":写入成功," + reason;
                                        }
                                        int deleted = RedisHelper.DelGroup(Config.RedisQueueName, group.groupName, ref reason);
                                        logMsg += string.Format("\r\n[{0}]\t{1}:删除队列结果:{2},{3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), group.groupName, deleted, reason);
                                    }
                                    else if (group.queueStatus == 2)
                                    {
                                        logMsg += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "\t写入PLC";
                                        if (Write(group))
                                        {
                                            logMsg += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "\t" + group.groupName + ":写入成功," + reason;
                                            logMsg += "\r\n[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + "\t" + group.groupName + ":自动删除队列开始";
                                            int deleted = RedisHelper.DelGroup(Config.RedisQueueName, group.groupName, ref reason);
                                            logMsg += string.Format("\r\n[{0}]\t{1}:自动删除队列结果:{2},{3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), group.groupName, deleted, reason);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logMsg += ex.Message;
                                    Log?.Error(ex.ToString());
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logMsg += ex.Message;
                        Log?.Error(ex.ToString());
                    }
                    finally
                    {
                        if (!string.IsNullOrEmpty(logMsg))
                        {
                            Log?.Debug(logMsg);
                        }
                    }
                    #endregion

                    #region group read write
                    string readLog = "";
                    try
                    {
                        string readReason = null;
                        // A copy, so the driver's read results are not written into
                        // Config.ParamList. If the copy fails, the list is empty and the pass has
                        // no tags to handle.
                        List<PlcParam> paramList = this.DeepCopy<List<PlcParam>>(Config.ParamList) ?? new List<PlcParam>();
                        if (!Config.IsSimulate)
                        {
                            // On a non-empty result each value is converted to its DataType and
                            // stored under the tag's FullName, replacing the previous value.
                            List<PlcParam> resultList = Comm.Read(paramList) as List<PlcParam>;
                            if (resultList != null && resultList.Count > 0)
                            {
                                foreach (PlcParam param in resultList)
                                {
                                    object value = PlcHelper.ChangeType(param.DataValue, param.DataType);
                                    RedisHelper.Add<object>(param.FullName ?? "", value, ref readReason);
                                    // Trigger tags also get a "<FullName>_LAST" key, seeded with
                                    // the type default only when missing. This loop does not
                                    // update it after that.
                                    string keyLast = param.FullName + "_LAST";
                                    if (param.Trigger && !RedisHelper.Exists(keyLast, ref readReason))
                                    {
                                        RedisHelper.Add<object>(keyLast, GetDefaultValue(Type.GetType(param.DataType)), ref readReason);
                                    }
                                }
                            }
                            else
                            {
                                // On a failed read, missing keys are created with an empty string
                                // so the key exists, and existing values are left unchanged.
                                foreach (PlcParam param in paramList)
                                {
                                    bool exists = RedisHelper.Exists(param.FullName, ref readReason);
                                    if (!exists)
                                    {
                                        RedisHelper.Add<string>(param.FullName ?? "", "", ref readReason);
                                    }
                                    string keyLast = param.FullName + "_LAST";
                                    if (param.Trigger && !RedisHelper.Exists(keyLast, ref readReason))
                                    {
                                        RedisHelper.Add<object>(keyLast, GetDefaultValue(Type.GetType(param.DataType)), ref readReason);
                                    }
                                }
                                // A non-empty readLog marks this pass as failed, and that
                                // suppresses the heartbeat below.
                                readLog += string.Format("[{0:yyyy-MM-dd HH:mm:ss:fff}]\t读取失败:{1}", DateTime.Now, Config.Name);
                            }
                        }
                        else
                        {
                            // In simulate mode the driver is not read. Missing keys are seeded
                            // with the type default and existing ones kept, so values stored by
                            // Write in simulate mode persist.
                            foreach (PlcParam param in paramList)
                            {
                                if (!RedisHelper.Exists(param.FullName, ref readReason))
                                {
                                    RedisHelper.Add<object>(param.FullName ?? "",GetDefaultValue(Type.GetType(param.DataType)), ref readReason);
                                }
                                string keyLast = param.FullName + "_LAST";
                                if (param.Trigger && !RedisHelper.Exists(keyLast, ref readReason))
                                {
                                    RedisHelper.Add<object>(keyLast,GetDefaultValue(Type.GetType(param.DataType)), ref readReason);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        readLog += ex.Message;
                        Log?.Error(ex.ToString());
                    }
                    finally
                    {
                        if (!string.IsNullOrEmpty(readLog))
                        {
                            Log?.Debug(readLog);
                        }
                    }
                    #endregion

                    #region timestamp
                    try
                    {
                        // Written only when the read step logged nothing, so the heartbeat stops
                        // advancing while reads fail or throw. The key is
                        // "<Config.Name>#Timestamp" and holds Unix milliseconds from UTC.
                        if (string.IsNullOrEmpty(readLog))
                        {
                            string timestampReason = null;
                            long timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds();
                            if (RedisHelper.Add<long>(Config.Name+"#Timestamp", timestamp, ref timestampReason))
                            {
                                // Updated only after Redis accepted the value, so it matches what
                                // the key holds.
                                Timestamp = timestamp;
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        Log?.Debug("更新模块心跳异常:" + ex.Message);
                    }
                    #endregion

                    Thread.Sleep(Timespan);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
            finally
            {
                Log?.Debug("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + Config.RedisQueueName+":已停止数据处理");
            }
        }
        /// <summary>
        /// Timed writer for one group, started by Run with idx as its AutoWriteState slot. Each
        /// pass builds the group's next values, queues them as a status-2 group for HandleData and
        /// sleeps the group's Timespan ms. paramList is the group's own list from Config, so a
        /// changed SetValue applies on the next pass.
        /// </summary>
        protected void AutoWrite(PlcGroup group,int idx)
        {
            try
            {
                List<PlcParam> paramList = group.ParamList ?? new List<PlcParam>();
                // Counts passes that queued a group, and selects the next value from each
                // parameter's list.
                int index = 0;
                while (true)
                {
                    lock (locker)
                    {
                        if (AutoWriteState[idx] == PlcRunState.WaitRun)
                        {
                            AutoWriteState[idx] = PlcRunState.Runing;
                        }
                        if (AutoWriteState[idx] == PlcRunState.WaitStop)
                        {
                            AutoWriteState[idx] = PlcRunState.Stoped;
                        }
                        if (AutoWriteState[idx] != PlcRunState.Runing)
                        {
                            break;
                        }
                    }
                    // Set only when this pass queued a group, and index moves on only then, so a
                    // skipped or failed pass retries the same values.
                    bool pushFlag = false;
                    try
                    {
                        // Every parameter needs a usable SetValue. One missing or unconvertible
                        // value skips the whole pass.
                        bool hasSetValue = true;
                        Dictionary<string, string> writeParams = new Dictionary<string, string>();
                        for (int i = 0; i < paramList.Count; i++)
                        {
                            PlcParam param = paramList[i];
                            if (param.SetValue == null)
                            {
                                hasSetValue = false;
                                break;
                            }
                            string value = param.SetValue.ToString();
                            if (string.IsNullOrEmpty(value))
                            {
                                hasSetValue = false;
                                break;
                            }
                            string[] values = param.SetValue.ToString().Split(',');
                            if (values.Length == 0)
                            {
                                hasSetValue = false;
                                break;
                            }
                            // The same index picks from every parameter's list, each wrapped by
                            // its own length. For example, "1,2,3" with index 4 gives values[1] =
                            // "2".
                            string setValue = values[index % values.Length];
                            try
                            {
                                string paramName = Config.Name + "." + param.Name;
                                string paramValue = PlcHelper.ChangeType(setValue, param.DataType).ToString();
                                // If two parameters give the same name, the first value is kept.
                                if (!writeParams.ContainsKey(paramName))
                                {
                                    writeParams.Add(paramName, paramValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                hasSetValue = false;
                                Log?.Error(ex.ToString());
                            }
                        }
                        if (!hasSetValue)
                        {
                            // continue still runs the finally below, so the thread sleeps the
                            // group period and index stays where it is.
                            continue;
                        }
                        // With a single parameter the writeList has one entry, and Write then
                        // takes its single-tag path, looking the entry up by its parameter name
                        // and not by this group name.
                        WriteGroupEntity writeGroup = new WriteGroupEntity();
                        // Queued as "<Config.Name>.<group.Name>", the name Write looks a group
                        // of several tags up by.
                        writeGroup.groupName = Config.Name + "." + group.Name;
                        writeGroup.queueStatus = 2;
                        writeGroup.queueTime = DateTime.Now;
                        writeGroup.writeList = new List<ParamData>();
                        foreach (string key in writeParams.Keys)
                        {
                            ParamData param = new ParamData()
                            {
                                paramName = key,
                                paramValue = writeParams[key]
                            };
                            writeGroup.writeList.Add(param);
                        }
                        string queueName = Config.RedisQueueName;
                        DateTime start = DateTime.Now;

                        string logEntity = "\r\n【AutoWrite START】";
                        logEntity += string.Format("\r\n[{0:yyyy-MM-dd HH:mm:ss:fff}][{1}][{2}]开始写队列",DateTime.Now, queueName, writeGroup.groupName);
                        // If an entry with this name is still queued, because HandleData has not
                        // written it yet or its write failed, nothing is added and index does not
                        // advance, so values do not pile up behind an unwritten one.
                        if (!RedisHelper.CheckGroup(queueName, writeGroup.groupName, out string reason))
                        {
                            logEntity += string.Format("\r\n[{0:yyyy-MM-dd HH:mm:ss:fff}][{1}][{2}]队列不存在组,添加到队列中", DateTime.Now, queueName, writeGroup.groupName);
                            int result = RedisHelper.AddGroup(queueName, writeGroup, ref reason);
                            if (result != 1)
                            {
                                logEntity += string.Format("\r\n[{0:yyyy-MM-dd HH:mm:ss:fff}][{1}][{2}]队列添加组失败:{3}", DateTime.Now, queueName, writeGroup.groupName,reason);
                            }
                            else
                            {
                                pushFlag = true;
                                logEntity += string.Format("\r\n[{0:yyyy-MM-dd HH:mm:ss:fff}][{1}][{2}]队列添加组成功", DateTime.Now, queueName, writeGroup.groupName);
                            }
                        }
                        else
                        {
                            logEntity += string.Format("\r\n[{0:yyyy-MM-dd HH:mm:ss:fff}][{1}][{2}]队列已存在组,跳过", DateTime.Now, queueName, writeGroup.groupName);
                        }
                        DateTime end = DateTime.Now;

                        logEntity += "\r\n------------------------------------------------------------";
                        logEntity += "\r\n[StartTime]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                        logEntity += "\r\n[EndTime]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                        logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                        logEntity += "\r\n【AutoWrite END】";
                        Log?.Debug(logEntity);
                    }
                    catch (Exception ex)
                    {
                        Log?.Error(ex.ToString());
                    }
                    finally
                    {
                        if (pushFlag)
                        {
                            // Wraps to 0 at int.MaxValue instead of overflowing, and the modulo
                            // above keeps any index in range. For example, SetValue "10,20" gives
                            // 10, 20, 10, and so on across passes that queued a group.
                            if (index < int.MaxValue)
                            {
                                index++;
                            }
                            else
                            {
                                index = 0;
                            }
                        }
                        // Runs after every pass, including skipped and failed ones.
                        Thread.Sleep(group.Timespan);
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
            finally
            {
                Log?.Debug("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]" + Config.RedisQueueName + ":已停止自动写入");
            }
        }
        #endregion

        #region private method
        /// <summary>
        /// 写入PLC
        /// </summary>
        /// <param name="writeGroup"></param>
        /// <returns></returns>
        protected bool Write(WriteGroupEntity writeGroup)
        {
            // Turns a group into device writes. One entry means a single tag looked up by
            // FullName. More entries mean the configured group whose "<Config.Name>.<Name>" equals
            // groupName, and every parameter of that group needs an entry. Values are converted to
            // each DataType on copies of the configured parameters. Empty input, unknown names, a
            // missing entry or any exception give false.
            DateTime start = DateTime.Now;
            string logEntity = "\r\n【invoke write IN】";
            try
            {
                if (writeGroup == null || writeGroup.writeList == null || writeGroup.writeList.Count == 0)
                {
                    logEntity += "\r\n[Result]\t" + false.ToString();
                    logEntity += "\r\n[Detail]\t" + "未传入写入内容";
                    return false;
                }
                logEntity += "\r\n[Group]\t" + writeGroup.groupName;
                for (int i = 0;i< writeGroup.writeList.Count; i++)
                {
                    ParamData param = writeGroup.writeList[i];
                    logEntity += "\r\n[Index]\t" + i.ToString();
                    logEntity += "\r\n[Param]\t" + param.paramName;
                    logEntity += "\r\n[Data]\t" + param.paramValue;
                }
                logEntity += "\r\n------------------------------------------------------------";
                List<PlcParam> writeParamList = new List<PlcParam>();
                if (string.IsNullOrEmpty(writeGroup.groupName))
                {
                    logEntity += "\r\n[Result]\t" + false.ToString();
                    logEntity += "\r\n[Detail]\t" + "未传入组名";
                    logEntity += "\r\n------------------------------------------------------------";
                    return false;
                }
                // A one-entry list is treated as a single tag even when groupName names a group.
                if (writeGroup.writeList.Count ==1)
                {
                    ParamData pd = writeGroup.writeList[0];
                    PlcParam p = Config.ParamList.Find(t => t.FullName == pd.paramName);
                    if (p == null)
                    {
                        logEntity += "\r\n[Result]\t" + false.ToString();
                        logEntity += "\r\n[Detail]\t" + "未定义变量";
                        logEntity += "\r\n------------------------------------------------------------";
                        return false;
                    }
                    PlcParam param = this.DeepCopy<PlcParam>(p);
                    param.DataValue = PlcHelper.ChangeType(pd.paramValue, p.DataType);
                    writeParamList.Add(param);
                }
                else
                {
                    string plcName = Config.Name;
                    string grpName = writeGroup.groupName;
                    PlcGroup plcGrp = Config.GroupList.Find(t => plcName + "."+ t.Name == grpName);
                    if (plcGrp == null)
                    {
                        logEntity += "\r\n[Result]\t" + false.ToString();
                        logEntity += "\r\n[Detail]\t" + "未定义组";
                        logEntity += "\r\n------------------------------------------------------------";
                        return false;
                    }
                    foreach (PlcParam p in plcGrp.ParamList)
                    {
                        // Entries are matched by FullName, and entries that match no group
                        // parameter are ignored.
                        ParamData pd = writeGroup.writeList.Find(t => t.paramName == p.FullName);
                        if (pd == null)
                        {
                            logEntity += "\r\n[Result]\t" + false.ToString();
                            logEntity += "\r\n[Detail]\t" + "组变量缺失";
                            logEntity += "\r\n------------------------------------------------------------";
                            return false;
                        }
                        PlcParam param = this.DeepCopy<PlcParam>(p);
                        param.DataValue = PlcHelper.ChangeType(pd.paramValue, p.DataType);
                        writeParamList.Add(param);
                    }
                }
                // In simulate mode each value is stored in Redis under its FullName instead. &=
                // still runs every Add after a failure, and the result is true only if all of them
                // succeed.
                if (Config.IsSimulate)
                {
                    bool flag = true;
                    string reason = null;
                    foreach (PlcParam param in writeParamList)
                    {
                        flag &= RedisHelper.Add<object>(param.FullName ?? "", param.DataValue, ref reason);
                    }
                    logEntity += "\r\n[Result]\t" + flag.ToString();
                    logEntity += "\r\n[Detail]\t" + (flag ? "写PLC成功" : "写PLC失败");
                    return flag;
                }
                logEntity += "\r\n[WriteBegin]\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");
                // The driver's result is cast to bool, so it must be a boxed bool.
                bool written = (bool)Comm.Write(writeParamList);
                logEntity += "\r\n[WriteFinish]\t" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");
                if (written)
                {
                    // A successful write is read back and compared by Name through ValueToString,
                    // using the read parameter's DataType on both sides. The check only adds to
                    // the log, and the return value is the driver's write result.
                    List<PlcParam> resultList = Comm.Read(writeParamList) as List<PlcParam>;
                    if (resultList == null)
                    {
                        logEntity += "\r\n[Result]\t" + false.ToString();
                        logEntity += "\r\n[Detail]\t" + "读取验证失败:读取失败";
                    }
                    else
                    {
                        foreach (PlcParam wp in writeParamList)
                        {
                            PlcParam rp = resultList.Find(t => t.Name == wp.Name);
                            if (rp == null || PlcHelper.ValueToString(rp.DataValue, rp.DataType) != PlcHelper.ValueToString(wp.DataValue, rp.DataType))
                            {
                                logEntity += "\r\n[Result]\t" + false.ToString();
                                logEntity += "\r\n[Detail]\t" + "读取验证失败:值不匹配";
                                break;
                            }
                        }
                        logEntity += "\r\n[Result]\t" + true.ToString();
                        logEntity += "\r\n[Detail]\t" + "写PLC成功";
                    }
                }
                return written;
            }
            catch (Exception ex)
            {
                logEntity += "\r\n[Error]\t" + ex.ToString();
                Log?.Error("写入PLC失败:" + ex.ToString());
                return false;
            }
            finally
            {
                DateTime end = DateTime.Now;
                logEntity += "\r\n------------------------------------------------------------";
                logEntity += "\r\n[InvokeStart]\t" + start.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[InvokeEnd]\t" + end.ToString("yyyy-MM-dd HH:mm:ss:fff");
                logEntity += "\r\n[Timespan]\t" + (end - start).ToString();
                logEntity += "\r\n【invoke write OUT】";
                Log?.Debug(logEntity);
            }
        }
        /// <summary>
        /// Copies by a JSON round trip with Newtonsoft.Json, so only what that serializer writes
        /// and reads survives. On failure the error is logged and default(T) is returned, which is
        /// null for reference types; Run and HandleData check for that.
        /// </summary>
        private T DeepCopy<T>(T obj)
        {
            try
            {
                string json = JsonConvert.SerializeObject(obj);
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.Error(ex.ToString());
                }
                return default(T);
            }
        }
        /// <summary>
        /// Given to Comm in the constructor, so driver messages go to Log at Debug level. Does
        /// nothing when Log is null.
        /// </summary>
        private void LogHandler(string message)
        {
            Log?.Debug(message);
        }
        /// <summary>
        /// Static, so one lock is shared by every PlcBase instance. It guards the slots in State,
        /// Dispose and the loops' slot checks.
        /// </summary>
        private static object locker = new object();

        /// <summary>
        /// Value types get their default instance, such as 0 for System.Int32 or false for
        /// System.Boolean, and any other type gets an empty string. Callers pass the result of
        /// Type.GetType on a DataType name.
        /// </summary>
        private object GetDefaultValue(Type type)
        {
            return type.IsValueType?Activator.CreateInstance(type) : "";
        }
        #endregion
    }
}
