/*
 * Static helpers that move PLC register values between numbers, four-digit hex word strings, byte
 * arrays and floats, and between values and type-name strings. HL helpers keep hex digits high
 * byte first and LH helpers swap the two bytes of a word. Dec2Float builds on Dec2HexLH and
 * Hex2Float, and the Hex2Dec helpers hand the parsed int to DataConverter.GetData for the final
 * type.
 */
using System;

namespace PRIRATIX.Device.PLC
{
    public class PlcHelper
    {

        /// <summary>
        /// 十进制转十六进制(低位->高位)
        /// </summary>
        /// <param name="dec"></param>
        /// <returns></returns>
        public static string Dec2HexLH<T>(T dec)
        {
            // Expects a 16-bit value: "HHLL" becomes "LLHH", e.g. 4660 gives "1234" then "3412";
            // only the first four digits of a longer string are used.
            var hex = Dec2HexHL(dec);
            return hex.Substring(2, 2) + hex.Substring(0, 2);
        }

        /// <summary>
        /// 十进制转十六进制
        /// </summary>
        /// <param name="dec"></param>
        /// <returns></returns>
        public static string Dec2HexHL<T>(T dec)
        {
            // A negative value is taken as its 16-bit word, e.g. -2 gives "FFFE".
            var value = Convert.ToInt64(dec);
            return (value < 0 ? value & 0xFFFF : value).ToString("X4");
        }

        /// <summary>
        /// 十六进制转十进制(低位->高位)
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static T Hex2DecLH<T>(string hex)
        {
            // Swaps the byte pairs back, e.g. "3412" gives 4660; a result that does not fit T,
            // such as 65535 for short, comes back as default(T), i.e. 0.
            var value = Convert.ToInt32(hex.Substring(2, 2) + hex.Substring(0, 2), 16);
            return DataConverter.GetData(value, default(T));
        }

        /// <summary>
        /// 十六进制转十进制
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static T Hex2DecHL<T>(string hex)
        {
            return DataConverter.GetData(Convert.ToInt32(hex, 16), default(T));
        }

        /// <summary>
        /// 十六进制字符串转二进制数组
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] Hex2Bin(string hex)
        {
            // An odd length drops the last digit, e.g. "ABC" gives one byte 0xAB.
            var bin = new byte[hex.Length / 2];
            for (var i = 0; i < bin.Length; i++)
            {
                bin[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bin;
        }

        /// <summary>
        /// 二进制数组转十六进制字符串
        /// </summary>
        /// <param name="bin"></param>
        /// <returns></returns>
        public static string Bin2Hex(byte[] bin)
        {
            var hex = string.Empty;
            if (bin != null)
            {
                for (var i = 0; i < bin.Length; i++)
                {
                    // Two upper-case digits per byte; null or empty input gives "".
                    hex += bin[i].ToString("X2");
                }
            }
            return hex;
        }

        /// <summary>
        /// 十六进制转浮点数
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static float Hex2Float(string hex)
        {
            var data = new byte[hex.Length / 2];

            for (var i = 0; i < hex.Length / 2; i++)
            {
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            // Reads the first four bytes in the machine's byte order, so at least eight hex digits
            // are needed; on a little-endian machine "0000803F" gives 1.0.
            return BitConverter.ToSingle(data, 0);
        }

        /// <summary>
        /// 十进制转浮点数(小端低位)
        /// </summary>
        /// <param name="dec"></param>
        /// <returns></returns>
        public static float Dec2Float<T>(T[] dec)
        {
            string hex = string.Empty;
            // Words are taken last to first, each byte-swapped; on a little-endian machine {16256,
            // 0} gives "0000" + "803F" and so 1.0, i.e. the first word holds the high half.
            for (int i = dec.Length; i > 0; i--)
            {
                hex += Dec2HexLH(dec[i - 1]);
            }
            return Hex2Float(hex);
        }

        /// <summary>
        /// 获取数据指定位的十进制值(0与1)
        /// </summary>
        /// <param name="data"></param>
        /// <param name="bit"></param>
        /// <returns></returns>
        public static int GetBit(int data, int bit)
        {
            // Bits outside 0-31 give -1; otherwise 0 or 1, e.g. GetBit(5, 2) is 1.
            if (bit < 0 || bit >= 32)
            {
                return -1;
            }
            return ((data >> bit) & 1);
        }

        /// <summary>
        /// 数据类型转换
        /// </summary>
        /// <param name="value">数据值</param>
        /// <param name="type">类型</param>
        /// <returns></returns>
        public static object ChangeType(object value, string type)
        {
            // type must be a name Type.GetType resolves, such as "System.Int32" or
            // "System.Int32[]"; an unknown name gives null and the next line throws.
            Type ttype = System.Type.GetType(type);
            if (ttype.IsArray)
            {
                ttype = System.Type.GetType(type.Replace("[]", ""));
                if (ttype == typeof(Char))
                {
                    return value.ToString();
                }
                else
                {
                    // Non-char arrays come from comma-separated text and return an object[], e.g.
                    // "1,2,3" with "System.Int32[]" gives {1, 2, 3}.
                    var temp = value.ToString().Split(',');
                    var res = new object[temp.Length];
                    for (var i = 0; i < temp.Length; i++)
                    {
                        res[i] = Convert.ChangeType(temp[i], ttype);
                    }
                    return res;
                }
            }
            else
            {
                if (ttype == typeof(Int16))
                {
                    // Register words read as 0-65535 are wrapped into short's range, e.g. 65535
                    // becomes -1; value must convert to Int32.
                    int val = (int)Convert.ChangeType(value, typeof(Int32));
                    if (val > short.MaxValue)
                    {
                        val = val - 65536;
                        return Convert.ChangeType(val, ttype);
                    }
                }
                return Convert.ChangeType(value, ttype);
            }
        }

        /// <summary>
        /// 数据类型转换
        /// </summary>
        /// <param name="value">数据值</param>
        /// <param name="type">类型</param>
        /// <returns></returns>
        public static string ValueToString(object value, string type)
        {
            Type ttype = System.Type.GetType(type);
            if (ttype.IsArray)
            {
                ttype = System.Type.GetType(type.Replace("[]", ""));
                if (ttype == typeof(Char))
                {
                    return value.ToString();
                }
                else
                {
                    // An object[], as ChangeType returns, is joined with commas; a value that is
                    // not an object[], such as an int[], gives "".
                    object[] data = value as object[];
                    string str = "";
                    if (data != null)
                    {
                        foreach (var item in data)
                        {
                            str += item.ToString() + ",";
                        }
                        str = str.TrimEnd(',');
                    }
                    return str;
                }
            }
            else
            {
                // Null or empty text gives ""; otherwise the value is converted to the type first,
                // so "12" with "System.Int32" gives "12" and a non-number throws.
                if (value == null || value.ToString() == "")
                {
                    return "";
                }
                else
                {
                    return Convert.ChangeType(value, ttype).ToString();
                }
            }
        }

    }
}
