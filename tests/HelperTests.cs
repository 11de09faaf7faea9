/*
 * Pins the conversion rules of the static helpers PlcHelper, DataConverter and DynamicTypeCreator
 * with facts that need no device. They cover hex text and byte order, floats from bytes or
 * register pairs, single bits, conversion and formatting driven by a type name, parsing with a
 * default, and types emitted at run time. The literal expectations in the assertions are the
 * worked numbers each helper must keep producing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// The conversion rules of PlcHelper, DataConverter and DynamicTypeCreator.
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// 4660 is 0x1234. Dec2HexHL gives the high byte first and Dec2HexLH swaps the two bytes.
        /// The text is padded to four upper-case digits, and a negative short shows its
        /// two's-complement bits, so -2 gives FFFE or FEFF.
        /// </summary>
        [Fact]
        public void HexHelpers_SwapTheBytesOfAWord_AndConvertBothWays()
        {
            Assert.Equal("3412", PlcHelper.Dec2HexLH(4660));
            Assert.Equal("1234", PlcHelper.Dec2HexHL(4660));
            Assert.Equal("000A", PlcHelper.Dec2HexHL(10));
            Assert.Equal("FFFE", PlcHelper.Dec2HexHL((short)-2));
            Assert.Equal("FEFF", PlcHelper.Dec2HexLH((short)-2));
            Assert.Equal(4660, PlcHelper.Hex2DecLH<int>("3412"));
            Assert.Equal(4660, PlcHelper.Hex2DecHL<int>("1234"));
            // An odd digit count keeps only whole bytes, so the trailing 3 of "12AB3" is dropped,
            // and a null array formats as an empty string.
            Assert.Equal(new byte[] { 0x12, 0xAB }, PlcHelper.Hex2Bin("12AB3"));
            Assert.Equal("12AB", PlcHelper.Bin2Hex(new byte[] { 0x12, 0xAB }));
            Assert.Equal("", PlcHelper.Bin2Hex(null));
        }

        [Fact]
        public void FloatHelpers_DecodeLittleEndianBytes_AndWordsHighWordFirst()
        {
            // 1.5f is 0x3FC00000: bytes 00 00 C0 3F in little-endian order.
            Assert.Equal(1.5f, PlcHelper.Hex2Float("0000C03F"));
            // Dec2Float takes two registers, high word first: 0x3FC0 then 0x0000 make 0x3FC00000,
            // which is 1.5. 0xBFC0 adds only the sign bit, which gives -1.5. Both int and short
            // arrays are accepted.
            Assert.Equal(1.5f, PlcHelper.Dec2Float(new[] { 0x3FC0, 0x0000 }));
            Assert.Equal(-1.5f, PlcHelper.Dec2Float(new short[] { unchecked((short)0xBFC0), 0x0000 }));
        }

        [Fact]
        public void GetBit_GivesTheBit_OrMinusOneOutsideZeroToThirtyOne()
        {
            // 8 is 0b1000, so only bit 3 is set. int.MinValue has just bit 31 set, which reads as
            // 1 rather than as a sign. Indexes 32 and -1 give -1 instead of throwing.
            Assert.Equal(1, PlcHelper.GetBit(0b1000, 3));
            Assert.Equal(0, PlcHelper.GetBit(0b1000, 2));
            Assert.Equal(1, PlcHelper.GetBit(int.MinValue, 31));
            Assert.Equal(-1, PlcHelper.GetBit(1, 32));
            Assert.Equal(-1, PlcHelper.GetBit(1, -1));
        }

        [Fact]
        public void ChangeType_ReinterpretsUnsignedWordsAsInt16_AndSplitsArrays()
        {
            // An Int16 target keeps the low 16 bits instead of range-checking, so 65535 becomes -1
            // and 32768 becomes -32768, while a numeric string parses as usual.
            Assert.Equal((short)-1, PlcHelper.ChangeType(65535, "System.Int16"));
            Assert.Equal((short)-32768, PlcHelper.ChangeType(32768, "System.Int16"));
            Assert.Equal((short)32767, PlcHelper.ChangeType("32767", "System.Int16"));
            // A comma list converts to an object array of elements. System.Char[] leaves the
            // string as it is. A type name that does not resolve ends in a NullReferenceException.
            Assert.Equal(new object[] { 1, 2, 3 }, PlcHelper.ChangeType("1,2,3", "System.Int32[]"));
            Assert.Equal("abc", PlcHelper.ChangeType("abc", "System.Char[]"));
            Assert.Throws<NullReferenceException>(() => PlcHelper.ChangeType("1", "No.Such.Type"));
        }

        [Fact]
        public void ValueToString_FormatsByType_JoinsArrays_AndEmptiesNull()
        {
            Assert.Equal("12", PlcHelper.ValueToString(12L, "System.Int16"));
            Assert.Equal("True", PlcHelper.ValueToString("true", "System.Boolean"));
            // Only an object[] is joined with commas; an int[] gives an empty string, as null
            // does.
            Assert.Equal("1,2,3", PlcHelper.ValueToString(new object[] { 1, 2, 3 }, "System.Int32[]"));
            Assert.Equal("", PlcHelper.ValueToString(new[] { 1, 2 }, "System.Int32[]"));
            Assert.Equal("", PlcHelper.ValueToString(null, "System.Int32"));
        }

        [Fact]
        public void GetData_TriesTryParse_ThenChangeType_AndGivesTheDefaultWhenNeitherConverts()
        {
            // The type of the default decides the result: "12" parses to 12, "x" falls back to -1,
            // and an int 5 asked for as long comes back as 5L.
            Assert.Equal(12, DataConverter.GetData("12", 0));
            Assert.Equal(-1, DataConverter.GetData("x", -1));
            Assert.Equal(5L, DataConverter.GetData<long>(5));
            Assert.Equal(7, DataConverter.GetData<int>(null, 7));
            Assert.Equal(7, DataConverter.GetData<int>(DBNull.Value, 7));
            Assert.Equal(3, DataConverter.GetData(new object(), 3));
            Assert.Equal(DayOfWeek.Monday, DataConverter.GetData(new object(), DayOfWeek.Monday));
        }

        [Fact]
        public void CreateTypeWithFields_EmitsPublicFieldsOfTheGivenTypes()
        {
            Type type = DynamicTypeCreator.CreateTypeWithFields("Row", new Dictionary<string, Type> { { "Id", typeof(int) }, { "Name", typeof(string) } });
            object row = Activator.CreateInstance(type);
            type.GetField("Id").SetValue(row, 5);

            Assert.Equal("Row", type.Name);
            Assert.True(type.IsPublic);
            Assert.Equal(typeof(string), type.GetField("Name", BindingFlags.Public | BindingFlags.Instance).FieldType);
            Assert.Equal(5, type.GetField("Id").GetValue(row));
            Assert.NotSame(type, DynamicTypeCreator.CreateTypeWithFields("Row", new Dictionary<string, Type>()));
        }
    }
}
