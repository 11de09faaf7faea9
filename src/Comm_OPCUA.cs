/*
 * Reads and writes OPC UA nodes whose ids are the PlcParam addresses, through one OpcUaClient.
 * Read and Write each take locker, connect if the client is not connected, and skip the server
 * call if that connect fails. Read returns new PlcParam objects in input order only when the
 * server returns one value per node; otherwise, as with an empty or non-list argument, it gives
 * null. Write converts each value to its DataType before sending and returns the client's write
 * result, or false.
 */
using Microsoft.Win32.SafeHandles;
using OpcUaHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PRIRATIX.Device.PLC
{
    public class Comm_OPCUA : IPlcComm, IDisposable
    {
        private OpcUaClient opc;
        private object locker = new object();
        private bool disposed = false;
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);

        public Comm_OPCUA(string remote)
        {
            ServerUrl = remote;
            opc = new OpcUaClient();
            // Reconnect period and anonymous identity are set before any connect, so every session
            // opens anonymously.
            opc.ReconnectPeriod = 1;
            opc.UserIdentity = new Opc.Ua.UserIdentity(new Opc.Ua.AnonymousIdentityToken());
        }
        public LogDelegate LogHandler { get; set; }
        public string ServerUrl { get; set; }

        public int Timeout { get; set; }

        public bool Connect()
        {
            // Connects only when needed, so repeated calls from Read and Write reuse the session.
            if (!opc.Connected)
            {
                opc.ConnectServer(ServerUrl);
            }
            return opc.Connected;
        }

        public bool DisConnect()
        {
            opc.Disconnect();
            return true;
        }
        public object Read(object obj)
        {
            List<PlcParam> list = obj as List<PlcParam>;
            if (list != null && list.Count > 0)
            {
                Opc.Ua.NodeId[] nodeIds = new Opc.Ua.NodeId[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    // Address is used as a full NodeId string, not a register number.
                    nodeIds[i] = new Opc.Ua.NodeId(list[i].Address);
                }
                List<Opc.Ua.DataValue> result = new List<Opc.Ua.DataValue>();
                lock (locker) {
                    Connect();
                    if (opc.Connected)
                    {
                        result = opc.ReadNodes(nodeIds);
                    }
                }
                // A count mismatch, including the empty list left when no connection was made,
                // gives null.
                if (result.Count == list.Count)
                {
                    List<PlcParam> lsResult = new List<PlcParam>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        object value = result[i].WrappedValue.Value;
                        // Results are new PlcParam objects holding Name, FullName, DataType,
                        // Trigger and the value; Address and other fields of the input are not
                        // copied.
                        PlcParam p = new PlcParam() { Name = list[i].Name, FullName = list[i].FullName, DataType = list[i].DataType, Trigger = list[i].Trigger, DataValue = value };
                        lsResult.Add(p);
                    }
                    return lsResult;
                }
            }
            return null;
        }
        public object Write(object obj)
        {
            List<PlcParam> list = obj as List<PlcParam>;
            if (list != null && list.Count > 0)
            {
                string[] keys = new string[list.Count];
                object[] values = new object[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    keys[i]=list[i].Address;
                    // Values are converted before the lock is taken.
                    values[i] = PlcHelper.ChangeType(list[i].DataValue, list[i].DataType);
                }
                lock (locker)
                {
                    Connect();
                    if (opc.Connected)
                    {
                        return opc.WriteNodes(keys, values);
                    }
                }
               
            }
            return false;
        }

        ~Comm_OPCUA()
        {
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
                // Only an explicit Dispose disconnects the client.
                DisConnect();
            }
            disposed = true;
        }
    }
}
