// Part of the S7.Net replacement (S7netplus is not served here): the kinds, codes and items that
// the project's S7 transports pass to Plc.
using System;

namespace S7.Net
{
    public enum CpuType
    {
        S7200,
        S7200Smart,
        S7300,
        S7400,
        S71200,
        S71500,
    }

    /// <summary>
    /// Memory areas by their S7 area code.
    /// </summary>
    public enum DataType
    {
        DataBlock = 0x84,
    }

    public enum VarType
    {
        Bit,
        Byte,
        Word,
        DWord,
        Int,
        DInt,
        Real,
        LReal,
        String,
        S7String,
        DateTime,
    }

    public enum ErrorCode
    {
        ConnectionError,
        ReadData,
        WriteData,
    }

    public class PlcException : Exception
    {
        public PlcException(ErrorCode errorCode, string message, Exception innerException = null) : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; }
    }

    /// <summary>
    /// One variable of a multi-item write. Count is an S7String's reserved length, or a String's
    /// byte count.
    /// </summary>
    public class DataItem
    {
        public DataType DataType { get; set; }

        public int DB { get; set; }

        public int StartByteAdr { get; set; }

        public byte BitAdr { get; set; }

        public int Count { get; set; }

        public VarType VarType { get; set; }

        public object Value { get; set; }
    }
}
