/*
 * Declares the COM types used to talk to an OPC DA server. The calls follow a set order:
 * IOPCServer.AddGroup creates a group and returns it as the interface named by riid, such as
 * IOPCItemMgt or IOPCSyncIO. AddItems on that group turns OPCITEMDEF entries into server handles.
 * IOPCSyncIO.Read and Write then take those handles. Results come back as unmanaged pointers to
 * arrays, which the caller must marshal into OPCITEMRESULT, OPCITEMSTATE or int values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace OpcRcw.Da
{
    /// <summary>
    /// Windows FILETIME, a 64-bit count of 100-nanosecond ticks split into two halves. Rebuild it
    /// as ((long)dwHighDateTime &lt;&lt; 32) | (uint)dwLowDateTime, because the low half is stored
    /// as a signed int.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    [TypeIdentifier("3b540b51-0378-4551-adcc-ea9b104302bf", "OpcRcw.Da.FILETIME")]
    public struct FILETIME
    {
        public int dwLowDateTime;

        public int dwHighDateTime;
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("39C13A54-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOPCItemMgt
    {
        /// <summary>
        /// SizeParamIndex = 0 ties the array length to dwCount. ppAddResults points to dwCount
        /// OPCITEMRESULT structs and ppErrors to dwCount HRESULTs, both in the order of pItemArray.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddItems([In][MarshalAs(UnmanagedType.U4)] int dwCount, [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, ArraySubType = UnmanagedType.Struct)] OPCITEMDEF[] pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors);
    }

    [ComImport]
    [Guid("39C13A52-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IOPCSyncIO
    {
        /// <summary>
        /// OPC_DS_DEVICE asks the device and OPC_DS_CACHE the server cache. ppItemValues points to
        /// dwCount OPCITEMSTATE structs, matched by index to phServer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Read([In][MarshalAs(UnmanagedType.I4)] OPCDATASOURCE dwSource, [In][MarshalAs(UnmanagedType.I4)] int dwCount, [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] phServer, out IntPtr ppItemValues, out IntPtr ppErrors);

        /// <summary>
        /// Each entry of pItemValues is marshalled as a VARIANT and written to the handle at the
        /// same index of phServer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Write([In][MarshalAs(UnmanagedType.U4)] int dwCount, [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer, [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, ArraySubType = UnmanagedType.Struct)] object[] pItemValues, out IntPtr ppErrors);
    }

    [TypeIdentifier("3b540b51-0378-4551-adcc-ea9b104302bf", "OpcRcw.Da.OPCDATASOURCE")]
    public enum OPCDATASOURCE
    {
        OPC_DS_CACHE = 1,
        /// <summary>
        /// Takes the value 2 by implicit increment.
        /// </summary>
        OPC_DS_DEVICE
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    [TypeIdentifier("3b540b51-0378-4551-adcc-ea9b104302bf", "OpcRcw.Da.OPCITEMRESULT")]
    public struct OPCITEMRESULT
    {
        /// <summary>
        /// Server handle that Read and Write expect in phServer.
        /// </summary>
        public int hServer;

        /// <summary>
        /// VARIANT type code the server keeps this item in.
        /// </summary>
        public short vtCanonicalDataType;

        public short wReserved;

        public int dwAccessRights;

        public int dwBlobSize;

        public IntPtr pBlob;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    [TypeIdentifier("3b540b51-0378-4551-adcc-ea9b104302bf", "OpcRcw.Da.OPCITEMSTATE")]
    public struct OPCITEMSTATE
    {
        /// <summary>
        /// Echoes the hClient set in OPCITEMDEF, so results can be matched to items.
        /// </summary>
        public int hClient;

        public FILETIME ftTimeStamp;

        public short wQuality;

        public short wReserved;

        /// <summary>
        /// Unmanaged VARIANT, converted to a managed object.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)]
        public object vDataValue;
    }

    /// <summary>
    /// IUnknown-based COM interface whose vtable follows declaration order. The _VtblGap methods
    /// hold the slots of GetErrorString and GetStatus, which are not called.
    /// </summary>
    [ComImport]
    [Guid("39C13A4D-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IOPCServer
    {
        /// <summary>
        /// ppUnk comes back as the interface riid names, on the new group.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void AddGroup([In][MarshalAs(UnmanagedType.LPWStr)] string szName, [In][MarshalAs(UnmanagedType.I4)] int bActive, [In][MarshalAs(UnmanagedType.I4)] int dwRequestedUpdateRate, [In][MarshalAs(UnmanagedType.I4)] int hClientGroup, [In] IntPtr pTimeBias, [In] IntPtr pPercentDeadband, [In][MarshalAs(UnmanagedType.I4)] int dwLCID, [MarshalAs(UnmanagedType.I4)] out int phServerGroup, [MarshalAs(UnmanagedType.I4)] out int pRevisedUpdateRate, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 9)] out object ppUnk);

        /// <summary>
        /// Removing or reordering a gap shifts every later vtable slot, so later calls would hit
        /// the wrong native method.
        /// </summary>
        void _VtblGap1_1();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetGroupByName([In][MarshalAs(UnmanagedType.LPWStr)] string szName, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown, IidParameterIndex = 1)] out object ppUnk);

        void _VtblGap2_1();

        /// <summary>
        /// A nonzero bForce asks the server to remove the group even if it is still referenced.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RemoveGroup([In][MarshalAs(UnmanagedType.I4)] int hServerGroup, [In][MarshalAs(UnmanagedType.I4)] int bForce);
    }

    /// <summary>
    /// Field order and Pack = 4 must match the native struct passed to AddItems.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    [TypeIdentifier("3b540b51-0378-4551-adcc-ea9b104302bf", "OpcRcw.Da.OPCITEMDEF")]
    public struct OPCITEMDEF
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szAccessPath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string szItemID;

        /// <summary>
        /// A BOOL as int, where nonzero means active.
        /// </summary>
        public int bActive;

        /// <summary>
        /// Caller-chosen handle, returned in OPCITEMSTATE.hClient.
        /// </summary>
        public int hClient;

        public int dwBlobSize;

        public IntPtr pBlob;

        /// <summary>
        /// VARIANT type code the client wants the value converted to.
        /// </summary>
        public short vtRequestedDataType;
    }
}
