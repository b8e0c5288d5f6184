using System;
using System.Buffers.Binary;
using System.Text;

namespace Comms
{
    /// <summary>
    /// Reads and packs payload values little-endian. Each call starts at index and moves it past
    /// the value, so fields are read and packed in payload order.
    /// </summary>
    public static class CommsMgr
    {
        public static int Get16BitValue(byte[] data, ref int index)
        {
            int value = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index));
            index += 2;
            return value;
        }

        public static int Get32BitValue(byte[] data, ref int index)
        {
            int value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(index));
            index += 4;
            return value;
        }

        public static float GetfloatValue(byte[] data, ref int index)
        {
            float value = BinaryPrimitives.ReadSingleLittleEndian(data.AsSpan(index));
            index += 4;
            return value;
        }

        public static void Pack16BitValue(int value, byte[] data, ref int index)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(index), (ushort)value);
            index += 2;
        }

        public static void Pack32BitValue(int value, byte[] data, ref int index)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(index), value);
            index += 4;
        }

        public static void PackFloat(float value, byte[] data, ref int index)
        {
            BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(index), value);
            index += 4;
        }

        /// <summary>
        /// A length byte, then the UTF-8 bytes of the value in a field of fieldLength bytes; the
        /// length counts the bytes copied, cut to the field. index moves past the whole field.
        /// </summary>
        public static void PackString(string value, int fieldLength, byte[] data, ref int index)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            int length = Math.Min(bytes.Length, fieldLength);
            data[index++] = (byte)length;
            Buffer.BlockCopy(bytes, 0, data, index, length);
            index += fieldLength;
        }
    }
}
