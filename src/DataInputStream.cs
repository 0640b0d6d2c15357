/*
 * Reads big-endian integers and exact byte counts from a wrapped stream for the gateway's binary
 * protocol. An end of stream in the middle of a value becomes an EndOfStreamException, so callers
 * never get a partial number or a short buffer from ReadFully. The bounds checks in ReadFully and
 * Read match those in DataOutputStream.Write.
 */
using System;
using System.IO;

namespace SSLGateNet
{
    internal class DataInputStream : IDisposable
    {
        private readonly Stream _stream;

        public DataInputStream(Stream stream)
        {
            _stream = stream;
        }

        public byte ReadByte()
        {
            // Stream.ReadByte returns -1 at end of stream and 0..255 otherwise, so -1 is the only
            // case to reject before the cast.
            int ch = _stream.ReadByte();
            if (ch == -1)
            {
                throw new EndOfStreamException();
            }
            return (byte) ch;
        }

        /// <summary>
        /// Assembles four bytes with the most significant first; for example 00 00 01 02 gives 258.
        /// A first byte of 0x80 or more sets the sign bit, so the result can be negative.
        /// </summary>
        public int ReadInt()
        {
            int ch1 = ReadByte();
            int ch2 = ReadByte();
            int ch3 = ReadByte();
            int ch4 = ReadByte();
            return (ch1 << 24) + (ch2 << 16) + (ch3 << 8) + (ch4);
        }

        public long ReadLong()
        {
            // Each byte is widened to long before shifting, because a 56-bit or 48-bit shift needs
            // the 64-bit type.
            long ch1 = ReadByte();
            long ch2 = ReadByte();
            long ch3 = ReadByte();
            long ch4 = ReadByte();
            long ch5 = ReadByte();
            long ch6 = ReadByte();
            long ch7 = ReadByte();
            long ch8 = ReadByte();
            return (ch1 << 56) + (ch2 << 48) + (ch3 << 40) + (ch4 << 32) + (ch5 << 24) + (ch6 << 16) + (ch7 << 8) + ch8;
        }

        public void ReadFully(byte[] buf)
        {
            ReadFully(buf, 0, buf.Length);
        }

        private void ReadFully(byte[] buf, int off, int len)
        {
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
            // Stream.Read may return fewer bytes than asked, so the loop moves the offset on and
            // asks again until len reaches zero. A zero-length request skips the loop and reads
            // nothing.
            while (len > 0)
            {
                int n = _stream.Read(buf, off, len);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                off += n;
                len -= n;
            }
        }

        /// <summary>
        /// Unlike ReadFully, this makes one call to the stream and may return fewer than len bytes.
        /// A zero result from the stream becomes EndOfStreamException, so a request with len 0 also
        /// throws.
        /// </summary>
        public int Read(byte[] buf, int off, int len)
        {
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
            int n = _stream.Read(buf, off, len);
            if (n == 0)
            {
                throw new EndOfStreamException();
            }
            return n;
        }

        public void Dispose()
        {
            // Disposing this reader also disposes the wrapped stream.
            _stream?.Dispose();
        }
    }
}
