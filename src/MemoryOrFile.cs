/*
 * Holds a payload either as a byte array or as a file path; exactly one is set, chosen by the
 * constructor used. GetStream opens a new read stream on each call, and the caller must dispose
 * it. Delete removes only the file, so in-memory payloads can be passed to it too.
 */
using System;
using System.IO;

namespace SSLGateNet
{
    class MemoryOrFile
    {
        private readonly byte[] _data;
        private readonly string _filename;

        public MemoryOrFile(byte[] data)
        {
            if (data == null) throw new Exception("data is null");
            _data = data;
        }

        public MemoryOrFile(string filename)
        {
            if (filename == null) throw new Exception("filename is null");
            _filename = filename;
        }

        public Stream GetStream()
        {
            return _data != null ? (Stream) new MemoryStream(_data) : new FileStream(_filename, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// For a file, the length is read from disk on each call.
        /// </summary>
        public long Length()
        {
            return _data?.Length ?? new FileInfo(_filename).Length;
        }

        public void Delete()
        {
            if (_filename == null) return;
            try
            {
                File.Delete(_filename);
            }
            catch (Exception e)
            {
                // A failed deletion is logged and otherwise ignored, so cleanup never throws.
                Utils.WriteToEventLog("MemoryOrFile.Delete: " + e);
            }
        }

        public bool IsFile()
        {
            return _filename != null;
        }
    }
}
