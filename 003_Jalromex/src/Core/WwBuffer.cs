/*
 * Serialises values into a growable byte list and reads them back through a single read cursor, so
 * a buffer is filled by Write calls and then consumed by matching Read calls in the same order.
 * Multi-byte integers pass through WriteEndianBytes and ReadEndianBytes. On a little-endian host
 * these reverse the bytes, so the stored order is most significant byte first. Floats and vectors
 * are stored as scaled integers built on the int path. Reading past the end throws from the list
 * indexer rather than returning a default.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jalromex.Maths;

namespace Jalromex.Core
{
    public class WwBuffer
    {
        /// <summary>
        /// Scale for fixed-point floats: 2.5f is stored as the int 2500 and read back as 2500 /
        /// 1000 = 2.5, and any value under 0.0005 in magnitude rounds to 0.
        /// </summary>
        private const float decPlacesMult = 1000; //1000 -> 3dp  1,000,000 -> 6dp

        /// <summary>
        /// Position of the next byte ReadByte returns; writes always append at the end and never
        /// move it.
        /// </summary>
        private int mReadIndex;
        private List<byte> mData;

        public WwBuffer()
        {
            mData = new List<byte>();
        }

        public WwBuffer(byte[] bytes)
            : this()
        {
            mData.AddRange(bytes);
        }

        public void ResetReadIndex()
        {
            mReadIndex = 0;
        }

        public byte[] ToArray()
        {
            return mData.ToArray();
        }

        /// <summary>
        /// Copies only the source's unread bytes, from its read index to the end, and leaves the
        /// source's read index where it was.
        /// </summary>
        public void Append(WwBuffer sourceBuffer)
        {
            for (int i = sourceBuffer.mReadIndex; i < sourceBuffer.mData.Count; i++)
            {
                WriteByte(sourceBuffer.mData[i]);
            }
        }

        /// <summary>
        /// ASCIIEncoding turns non-ASCII characters into '?', and no length or terminator is
        /// written, so a reader must already know the text, as ValidateString does.
        /// </summary>
        public void WriteString(string text)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] bytes = enc.GetBytes(text);

            foreach (byte b in bytes)
            {
                mData.Add(b);
            }
        }

        /// <summary>
        /// Reads one byte for each ASCII byte of text and compares them. A mismatch still consumes
        /// bytes, leaving the read index just past the first differing byte.
        /// </summary>
        public bool ValidateString(string text)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] testBytes = enc.GetBytes(text);

            for (int i = 0; i < testBytes.Length; i++)
            {
                byte readByte = ReadByte();
                if (testBytes[i] != readByte)
                {
                    return false;
                }
            }

            return true;
        }

        public void WriteByte(byte value)
        {
            mData.Add(value);
        }

        public byte ReadByte()
        {
            byte value = mData[mReadIndex];
            mReadIndex++;
            return value;
        }

        /// <summary>
        /// On little-endian hosts the caller's array is reversed in place, so it should not be
        /// reused afterwards; the bytes stored are big-endian.
        /// </summary>
        public void WriteEndianBytes(byte[] values)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(values);
            }

            for (int i = 0; i < values.Length; i++)
            {
                WriteByte(values[i]);
            }
        }

        public byte[] ReadEndianBytes(int count)
        {
            byte[] readBytes = new byte[count];
            for (int i = 0; i < readBytes.Length; i++)
            {
                readBytes[i] = ReadByte();
            }

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(readBytes);
            }

            return readBytes;
        }

        public void WriteShort(short value)
        {
            byte[] byteRep = BitConverter.GetBytes(value);
            WriteEndianBytes(byteRep);
            int savedReadIndex = mReadIndex;
            mReadIndex = mData.Count - 2; //Same as: ReadIndex = WriteIndex - 2
            
            ReadShort();
            mReadIndex = savedReadIndex;
        }

        public short ReadShort()
        {
            byte[] intBytes = ReadEndianBytes(2);
            return BitConverter.ToInt16(intBytes, 0);
        }

        public void WriteInt(int value)
        {
            byte[] byteRep = BitConverter.GetBytes(value);
            WriteEndianBytes(byteRep);
        }

        public int ReadInt()
        {
            byte[] intBytes = ReadEndianBytes(4);
            int result = BitConverter.ToInt32(intBytes, 0);
            return result;
        }

        public void WriteUInt(uint value)
        {
            byte[] byteRep = BitConverter.GetBytes(value);
            WriteEndianBytes(byteRep);
        }

        public uint ReadUInt()
        {
            byte[] intBytes = ReadEndianBytes(4);
            uint result = BitConverter.ToUInt32(intBytes, 0);
            return result;
        }

        public void WriteFloat(float value)
        {
            // The scaled value must fit an int, so inputs must stay within about ±2,147,483.
            int roundedIntRep = (int)Math.Round(value * decPlacesMult);
            WriteInt(roundedIntRep);
        }

        public float ReadFloat()
        {
            float result = ((float)ReadInt()) / decPlacesMult;
            return result;
        }

        /// <summary>
        /// Components are written X then Y, the order ReadVec2f reads them back, four bytes each.
        /// </summary>
        public void WriteVec2f(Vector2f vector)
        {
            WriteFloat(vector.X);
            WriteFloat(vector.Y);
        }

        public Vector2f ReadVec2f()
        {
            float x = ReadFloat();
            float y = ReadFloat();

            return new Vector2f(x, y);
        }

        public void WriteVec3f(Vector3f vector)
        {
            WriteFloat(vector.X);
            WriteFloat(vector.Y);
            WriteFloat(vector.Z);
        }

        public Vector3f ReadVec3f()
        {
            float x = ReadFloat();
            float y = ReadFloat();
            float z = ReadFloat();

            return new Vector3f(x, y, z);
        }

        /// <summary>
        /// Lists bytes from start up to but not including end as decimal numbers. Each byte is
        /// prefixed by '&gt;' at the read index and '.' elsewhere, so bytes 7 and 200 with the
        /// cursor on the second give ".7&gt;200".
        /// </summary>
        public string MakeDebugString(int start, int end)
        {
            string msg = "";
            for (int i = start; i < end; i++)
            {
                msg += (i == mReadIndex) ? ">" : ".";
                msg += mData[i];
            }
            return msg;
        }
    }
}
