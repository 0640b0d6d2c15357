/*
 * Writes big-endian integers and byte ranges to a wrapped stream, the counterpart of
 * DataInputStream: what WriteInt and WriteLong write, ReadInt and ReadLong read back. Nothing is
 * buffered here, so each byte goes straight to the underlying stream.
 */
using System;
using System.IO;

namespace SSLGateNet
{
    internal class DataOutputStream
    {
        private readonly Stream _stream;

        public DataOutputStream(Stream stream)
        {
            _stream = stream;
        }

        public void WriteByte(byte ch)
        {
            _stream.WriteByte(ch);
        }

        public void WriteInt(int value)
        {
            // The most significant byte goes first; for example 258 is written as 00 00 01 02. The
            // mask keeps one byte after the arithmetic shift of a negative value.
            WriteByte((byte) (value >> 24 & 0xFF));
            WriteByte((byte) (value >> 16 & 0xFF));
            WriteByte((byte) (value >> 8 & 0xFF));
            WriteByte((byte) (value & 0xFF));
        }

        public void WriteLong(long value)
        {
            // Same layout as WriteInt over eight bytes, matching DataInputStream.ReadLong.
            WriteByte((byte) (value >> 56 & 0xFF));
            WriteByte((byte) (value >> 48 & 0xFF));
            WriteByte((byte) (value >> 40 & 0xFF));
            WriteByte((byte) (value >> 32 & 0xFF));
            WriteByte((byte) (value >> 24 & 0xFF));
            WriteByte((byte) (value >> 16 & 0xFF));
            WriteByte((byte) (value >> 8 & 0xFF));
            WriteByte((byte) (value & 0xFF));
        }

        public void Write(byte[] buf)
        {
            Write(buf, 0, buf.Length);
        }

        public void Write(byte[] buf, int off, int len)
        {
            // These checks match DataInputStream.Read, so both sides reject an offset or length
            // that falls outside the buffer in the same way.
            if (buf == null)
            {
                throw new Exception("buf is null");
            }
            if (off < 0 || off > buf.Length)
            {
                throw new Exception("invalid offset: " + off);
            }
            if (len < 0 || off + len > buf.Length)
            {
                throw new Exception("invalid len: " + len);
            }
            _stream.Write(buf, off, len);
        }
    }
}
