// Part of the S7.Net replacement (S7netplus is not served here): values as S7 stores them,
// big-endian, to and from bytes.
using System;
using System.Text;

namespace S7.Net.Types
{
    public static class Bit
    {
        public static bool FromByte(byte value, byte bit)
        {
            return (value >> bit & 1) == 1;
        }
    }

    public static class Byte
    {
        public static byte FromByteArray(byte[] bytes)
        {
            return bytes[0];
        }
    }

    public static class Int
    {
        /// <summary>
        /// There is no length check here: S7netplus throws an ArgumentException unless the array
        /// holds exactly two bytes, while this stub reads the first two bytes and ignores any more.
        /// </summary>
        public static short FromByteArray(byte[] bytes)
        {
            return (short)(bytes[0] << 8 | bytes[1]);
        }
    }

    public static class Word
    {
        public static ushort FromByteArray(byte[] bytes)
        {
            return (ushort)(bytes[0] << 8 | bytes[1]);
        }
    }

    public static class DInt
    {
        public static int FromByteArray(byte[] bytes)
        {
            return bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3];
        }
    }

    public static class DWord
    {
        public static uint FromByteArray(byte[] bytes)
        {
            return (uint)DInt.FromByteArray(bytes);
        }
    }

    public static class Real
    {
        public static float FromByteArray(byte[] bytes)
        {
            return BitConverter.ToSingle(BigEndian.Flip(bytes, 4), 0);
        }
    }

    public static class LReal
    {
        public static double FromByteArray(byte[] bytes)
        {
            return BitConverter.ToDouble(BigEndian.Flip(bytes, 8), 0);
        }
    }

    /// <summary>
    /// Plain characters, one byte each.
    /// </summary>
    public static class String
    {
        public static string FromByteArray(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }
    }

    /// <summary>
    /// An S7 STRING: reserved length, actual length, then the characters.
    /// </summary>
    public static class S7String
    {
        public static string FromByteArray(byte[] bytes)
        {
            int length = Math.Min(bytes[1], bytes.Length - 2);
            return Encoding.ASCII.GetString(bytes, 2, length);
        }

        public static byte[] ToByteArray(string value, int reservedLength)
        {
            byte[] text = Encoding.ASCII.GetBytes(value ?? "");
            if (text.Length > reservedLength || reservedLength > 254)
            {
                throw new ArgumentException("string longer than its reserved length");
            }
            byte[] bytes = new byte[reservedLength + 2];
            bytes[0] = (byte)reservedLength;
            bytes[1] = (byte)text.Length;
            text.CopyTo(bytes, 2);
            return bytes;
        }
    }

    /// <summary>
    /// An S7 DATE_AND_TIME: BCD year (90 to 99 are 1990s), month, day, hour, minute, second,
    /// milliseconds in three digits and the weekday (1 is Sunday).
    /// </summary>
    public static class DateTime
    {
        public static System.DateTime FromByteArray(byte[] bytes)
        {
            int year = Bcd(bytes[0]);
            return new System.DateTime(year < 90 ? 2000 + year : 1900 + year, Bcd(bytes[1]), Bcd(bytes[2]), Bcd(bytes[3]), Bcd(bytes[4]), Bcd(bytes[5]), Bcd(bytes[6]) * 10 + (bytes[7] >> 4));
        }

        /// <summary>
        /// Any year is encoded here, keeping only its last two digits; S7netplus throws an
        /// ArgumentOutOfRangeException for dates outside the 1990 to 2089 range that DATE_AND_TIME
        /// can hold.
        /// </summary>
        public static byte[] ToByteArray(System.DateTime value)
        {
            int ms = value.Millisecond;
            return new byte[] { ToBcd(value.Year % 100), ToBcd(value.Month), ToBcd(value.Day), ToBcd(value.Hour), ToBcd(value.Minute), ToBcd(value.Second), ToBcd(ms / 10), (byte)(ms % 10 << 4 | (int)value.DayOfWeek + 1) };
        }

        private static int Bcd(byte value)
        {
            return (value >> 4) * 10 + (value & 0x0F);
        }

        private static byte ToBcd(int value)
        {
            return (byte)(value / 10 << 4 | value % 10);
        }
    }

    internal static class BigEndian
    {
        /// <summary>
        /// The first size bytes in host order.
        /// </summary>
        public static byte[] Flip(byte[] bytes, int size)
        {
            byte[] copy = new byte[size];
            Array.Copy(bytes, copy, size);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(copy);
            }
            return copy;
        }
    }
}
