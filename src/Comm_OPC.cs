/*
 * Reads and writes tags on a classic OPC DA server through its COM interfaces. Connect creates the
 * server object from the type resolved in the constructor. AddGroup then creates named groups and
 * records their server handles, and AddItems registers item names in a group and stores the
 * returned server handles in the caller's array. Read and Write look up a group by name on each
 * call, cast it to the synchronous I/O interface and use each PlcParam's Order as the item's
 * server handle, so those Orders must hold handles from AddItems. Server-allocated result arrays
 * are freed in finally blocks, and DisConnect removes every recorded group before releasing the
 * server.
 */
using Microsoft.Win32.SafeHandles;
using OpcRcw.Da;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PRIRATIX.Device.PLC
{
    public class Comm_OPC : IPlcComm, IDisposable
    {
        OpcRcw.Da.IOPCServer opc;
        Type serverType;
        public string ServerUrl { get; set; }
        public int Timeout { get; set; }
        /// <summary>
        /// Only resolves the ProgID on the given host; nothing is created until Connect. An unknown
        /// ProgID leaves serverType null, and CreateInstance in Connect then throws.
        /// </summary>
        private Comm_OPC(string remote, string server)
        {
            serverType = Type.GetTypeFromProgID(server, remote);
        }
        /// <summary>
        /// Client handles given to the server, incremented for each group and each item, so no
        /// value repeats within one instance.
        /// </summary>
        int clientGroupHandle = 0;
        int clientItemHandle = 0;
        /// <summary>
        /// Interface id passed to GetGroupByName; it is set only in Connect, so group lookups need
        /// Connect first.
        /// </summary>
        Guid guid;
        /// <summary>
        /// Keyed by group name, these hold the server group handle and the group object from
        /// AddGroup; DisConnect empties both.
        /// </summary>
        Dictionary<string, int> groupIdList = new Dictionary<string, int>();
        Dictionary<string, object> groupObjectList = new Dictionary<string, object>();
        readonly int LOCALE_ID = 0x407;
        private bool disposed = false;
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);

        public LogDelegate LogHandler { get; set; }

        public bool Connect()
        {
            // Each call creates a new server instance and returns true unless CreateInstance
            // throws.
            guid = typeof(OpcRcw.Da.IOPCItemMgt).GUID;
            opc = (OpcRcw.Da.IOPCServer)Activator.CreateInstance(serverType);
            return true;
        }

        public bool DisConnect()
        {
            foreach (string name in groupIdList.Keys)
            {
                // Each recorded group is removed by its server handle before its object is
                // released.
                opc.RemoveGroup(groupIdList[name], 0);

                if (groupObjectList[name] != null)
                {
                    Marshal.ReleaseComObject(groupObjectList[name]);
                    groupObjectList[name] = null;
                }
            }
            // The groups are gone with the server, so a second DisConnect, or Dispose after
            // one, has none left to remove.
            groupIdList.Clear();
            groupObjectList.Clear();
            if (opc != null)
            {
                Marshal.ReleaseComObject(opc);
                opc = null;
            }
            return true;
        }

        public object Read(object obj)
        {
            PlcGroup group = obj as PlcGroup;
            if (group != null)
            {
                string itemGroup = group.Name;
                int count = group.ParamList.Count;
                // Order carries the server item handle from AddItems, not a register number.
                int[] itemIDs = group.ParamList.Select(t => t.Order).ToArray();
                IntPtr pValues = new IntPtr();
                IntPtr pErrors = new IntPtr();
                try
                {
                    Object objMgt; Guid RIID = guid;

                    opc.GetGroupByName(itemGroup, ref RIID, out objMgt);
                    if (objMgt != null)
                    {
                        OpcRcw.Da.IOPCSyncIO plc = (IOPCSyncIO)objMgt;

                        //读取设备的数据并返回读取操作创建的句柄的数组
                        plc.Read(OpcRcw.Da.OPCDATASOURCE.OPC_DS_DEVICE, count, itemIDs, out pValues, out pErrors);
                        int[] pErr = new int[count];
                        // Each item has one error code; 0 means its state in pValues can be read.
                        Marshal.Copy(pErrors, pErr, 0, count);

                        OpcRcw.Da.OPCITEMSTATE[] opcItems = new OpcRcw.Da.OPCITEMSTATE[count];//待读取的组
                        IntPtr pos = pValues;
                        for (int i = 0; i < count; i++)
                        {
                            //对出现的错误进行判断
                            if (pErr[i] == 0)
                            {
                                //将读出的数据放入一适当的结构中
                                opcItems[i] = (OpcRcw.Da.OPCITEMSTATE)Marshal.PtrToStructure(pos, typeof(OpcRcw.Da.OPCITEMSTATE));
                                // The states lie back to back, so the pointer steps by one
                                // OPCITEMSTATE per item.
                                pos = new IntPtr(pos.ToInt64() + Marshal.SizeOf(typeof(OpcRcw.Da.OPCITEMSTATE)));
                                // Values are written into the caller's group, and that same group
                                // is returned.
                                group.ParamList[i].DataValue = opcItems[i].vDataValue;
                            }
                            else
                            {
                                // A single failed item makes the whole read return null, after the
                                // group object is released.
                                Marshal.ReleaseComObject(objMgt);
                                return null;
                            }
                        }

                        if (objMgt != null)
                        {
                            Marshal.ReleaseComObject(objMgt);
                            objMgt = null;
                        }
                    }
                    // Also returned when the group lookup gives null, with the values left
                    // unchanged.
                    return group;
                }
                catch (Exception ex)
                {
                    // Any exception is swallowed and reported as null.
                    return null;
                }
                finally
                {
                    // Both arrays come from the COM task allocator, so they are freed here on
                    // every path, including the early null return.
                    if (pValues != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pValues);
                        pValues = IntPtr.Zero;
                    }
                    if (pErrors != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pErrors);
                        pErrors = IntPtr.Zero;
                    }
                }
            }
            return null;
        }
        public object Write(object obj)
        {
            PlcGroup group = obj as PlcGroup;
            bool result = true;
            if (group != null)
            {
                int count = group.ParamList.Count;
                // Handles and values are matched to each other by their position in ParamList.
                int[] itemIDs = group.ParamList.Select(t => t.Order).ToArray();
                object[] vItems = group.ParamList.Select(t => t.DataValue).ToArray();
                IntPtr errors = new IntPtr();
                try
                {
                    Object objMgt;
                    Guid RIID = guid;
                    opc.GetGroupByName(group.Name, ref RIID, out objMgt);
                    if (objMgt != null)
                    {
                        IOPCSyncIO plc = (IOPCSyncIO)objMgt;
                        plc.Write(count, itemIDs, vItems, out errors);
                        int[] pErr = new int[count];
                        // Every item's error is checked; one nonzero code makes the result false,
                        // although the other items were still written.
                        Marshal.Copy(errors, pErr, 0, count);
                        for (int i = 0; i < count; i++)
                        {
                            //对出现的错误进行判断
                            if (pErr[i] != 0)
                            {
                                result = false;
                            }
                        }

                        if (objMgt != null)
                        {
                            Marshal.ReleaseComObject(objMgt);
                            objMgt = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                }
                finally
                {
                    if (errors != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(errors);
                        errors = IntPtr.Zero;
                    }
                }
            }

            return result;
        }
        public bool AddGroup(string groupName, int bActive, int updateRate, out string error)
        {
            error = "";
            int revisedUpdateRate;
            float percentDeadband = 0f;
            int iTimeBias = 0;
            // Time bias and deadband are pinned so the server gets fixed addresses during the
            // call; finally frees both.
            GCHandle hTime = GCHandle.Alloc(iTimeBias, GCHandleType.Pinned);
            GCHandle hDeadband = GCHandle.Alloc(percentDeadband, GCHandleType.Pinned);
            Guid RIID = typeof(OpcRcw.Da.IOPCItemMgt).GUID;
            try
            {
                int serverGroup;
                object groupObject;
                // The server group handle is stored in groupIdList, and DisConnect later passes it
                // to RemoveGroup.
                opc.AddGroup(
                    groupName,//组名
                    bActive, //是否激活
                    updateRate,//刷新周期
                    clientGroupHandle++,//客户端组ID
                    hTime.AddrOfPinnedObject(),//与客户端进行通讯使用的时区为本地时区
                    hDeadband.AddrOfPinnedObject(),//不感应带为0%
                    LOCALE_ID, //客户端使用的地区为德国
                    out serverGroup,//返回的服务器组ID
                    out revisedUpdateRate,//服务器实际使用的刷新周期
                    ref guid,//程序返回请求的IID_IOPCItemMgt接口指针
                    out groupObject);//返回的接口指针
                // Add throws on a group name already recorded; the catch turns that into false
                // with the message in error.
                groupIdList.Add(groupName, serverGroup);
                groupObjectList.Add(groupName, groupObject);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                if (hDeadband.IsAllocated)
                    hDeadband.Free();
                if (hTime.IsAllocated)
                    hTime.Free();
            }
        }

        public bool AddItems(string groupName, string[] itemsName, int[] tagTypeList, int[] itemsID)
        {
            //OPCITEMDEF为用于增加数据的结构体
            bool result = true;
            // One definition per name, each active, with a fresh client handle and the variant
            // type at the same index in tagTypeList.
            OpcRcw.Da.OPCITEMDEF[] itemDef = new OpcRcw.Da.OPCITEMDEF[itemsName.Length];
            for (int i = 0; i < itemsName.Length; i++)
            {
                itemDef[i].szAccessPath = "";//访问路径
                itemDef[i].szItemID = itemsName[i];//数据项
                itemDef[i].bActive = 1;//将数据项的激活状态
                itemDef[i].hClient = clientItemHandle++;//数据项的客户端句柄
                itemDef[i].dwBlobSize = 0;
                itemDef[i].pBlob = System.IntPtr.Zero;
                itemDef[i].vtRequestedDataType = (Int16)tagTypeList[i];// 数据类型与标记的数据类型一致
            }
            IntPtr errors = new IntPtr();
            IntPtr results = new IntPtr();
            try
            {
                Object objMgt;//iOPCItemMgt表示组一级的接口指针
                Guid RIID = guid;
                opc.GetGroupByName(groupName, ref RIID, out objMgt);
                /*************************** add data item **********************/
                ((IOPCItemMgt)objMgt).AddItems(itemsName.Length, itemDef, out results, out errors);
                int[] pErr = new int[itemsName.Length];
                Marshal.Copy(errors, pErr, 0, itemsName.Length);
                IntPtr pos = results;
                int len = 0;
                // len counts the leading positive entries of itemsID, so new handles go after
                // them; with itemsID {5, 7, 0, 0}, two new items land at indexes 2 and 3.
                for (int j = 0; j < itemsID.Length; j++)
                {
                    if (itemsID[j] > 0)
                    {
                        len++;
                    }
                    else
                    {
                        break;
                    }
                }
                for (int i = 0; i < itemsName.Length; i++)
                {
                    //对出现的错误进行判断
                    if (pErr[i] == 0)
                    {
                        OPCITEMRESULT opcItemResult = (OPCITEMRESULT)Marshal.PtrToStructure(pos, typeof(OPCITEMRESULT));
                        // itemsID must have room past the existing handles; running out throws,
                        // and the catch reports false.
                        itemsID[len] = opcItemResult.hServer;
                        len++;
                        // Stepped through ToInt64, so a pointer beyond 32 bits also holds.
                        pos = new IntPtr(pos.ToInt64() + Marshal.SizeOf(typeof(OPCITEMRESULT)));
                    }
                    else
                    {
                        // The first failing item stops the loop; handles already stored for
                        // earlier items stay in itemsID.
                        result = false;
                        break;
                    }
                }
                if (objMgt != null)
                {
                    Marshal.ReleaseComObject(objMgt);
                    objMgt = null;
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            finally
            {
                if (results != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(results);
                    results = IntPtr.Zero;
                }
                if (errors != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(errors);
                    errors = IntPtr.Zero;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads by a group name and an explicit array of handles. A failed item leaves its slot in
        /// result untouched and marks the whole call false; the items after it are still read.
        /// </summary>
        private bool Read(string groupName, int[] itemID, object[] result)
        {
            bool isSuccess = true;
            IntPtr pValues = new IntPtr();
            IntPtr pErrors = new IntPtr();
            try
            {
                Object objMgt;
                Guid RIID = guid;
                opc.GetGroupByName(groupName, ref RIID, out objMgt);
                if (objMgt != null)
                {
                    OpcRcw.Da.IOPCSyncIO syncIO = (IOPCSyncIO)objMgt;
                    // Reads from the device rather than the server cache, with one error code and
                    // one state per handle.
                    syncIO.Read(OpcRcw.Da.OPCDATASOURCE.OPC_DS_DEVICE, itemID.Length, itemID, out pValues, out pErrors);
                    int[] pErr = new int[itemID.Length];
                    Marshal.Copy(pErrors, pErr, 0, itemID.Length);  //PLC的OPC服务器如果出现错误,返回的C++中的HRESULT实际代表了错误的代码,OPC服务器并没有报错,pErrors可以返回错误值
                    OpcRcw.Da.OPCITEMSTATE[] opcItems = new OpcRcw.Da.OPCITEMSTATE[itemID.Length];//待读取的组
                    IntPtr pos = pValues;
                    for (int i = 0; i < itemID.Length; i++)
                    {
                        if (pErr[i] == 0)
                        {
                            opcItems[i] = (OpcRcw.Da.OPCITEMSTATE)Marshal.PtrToStructure(pos, typeof(OpcRcw.Da.OPCITEMSTATE));
                            result[i] = opcItems[i].vDataValue;
                        }
                        else
                        {
                            isSuccess = false;
                        }
                        // The server returns one state per item, a failed one included.
                        pos = new IntPtr(pos.ToInt64() + Marshal.SizeOf(typeof(OpcRcw.Da.OPCITEMSTATE)));
                    }
                    if (objMgt != null)
                    {
                        Marshal.ReleaseComObject(objMgt);
                        objMgt = null;
                    }
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
            }
            finally
            {
                if (pValues != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pValues);
                    pValues = IntPtr.Zero;
                }
                if (pErrors != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pErrors);
                    pErrors = IntPtr.Zero;
                }
            }
            return isSuccess;
        }
        private bool Write(string groupName, int[] itemID, object[] values)
        {
            bool result = true;
            IntPtr errors = new IntPtr();
            try
            {
                Object objMgt;
                Guid RIID = guid;
                opc.GetGroupByName(groupName, ref RIID, out objMgt);
                if (objMgt != null)
                {
                    IOPCSyncIO syncIO = (IOPCSyncIO)objMgt;
                    syncIO.Write(itemID.Length, itemID, values, out errors);
                    int[] pErr = new int[itemID.Length];
                    // Each handle's error is checked; any nonzero code gives false, but the other
                    // items are still written.
                    Marshal.Copy(errors, pErr, 0, itemID.Length);
                    for (int i = 0; i < itemID.Length; i++)
                    {
                        //对出现的错误进行判断
                        if (pErr[i] != 0)
                        {
                            result = false;
                        }
                    }

                    if (objMgt != null)
                    {
                        Marshal.ReleaseComObject(objMgt);
                        objMgt = null;
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            finally
            {
                if (errors != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(errors);
                    errors = IntPtr.Zero;
                }
            }
            return result;
        }

        ~Comm_OPC()
        {
            // The finalizer path only marks the object disposed; COM objects are released only by
            // an explicit Dispose.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
            {
                handle.Dispose();
                DisConnect();
            }
            disposed = true;
        }
    }
}
