// Stand-in for Unity's UnityWebRequest upload and download handlers (no Unity here), written from
// the game's calls: a request body from bytes, and a response body kept in memory or written to a file.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>What a request sends as its body.</summary>
    public class UploadHandler
    {
        internal byte[] Data;

        internal UploadHandler()
        {
        }
    }

    /// <summary>A request body of the given bytes.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            Data = data;
        }
    }

    /// <summary>Takes the response body as it arrives; this base keeps it in memory. The request
    /// calls Begin, Receive for each piece, then Complete, or Abort when it fails.</summary>
    public class DownloadHandler
    {
        private readonly MemoryStream _body = new MemoryStream();

        internal DownloadHandler()
        {
        }

        /// <summary>The body read as UTF-8 text.</summary>
        public string text
        {
            get
            {
                byte[] data = Data;
                return data == null ? null : Encoding.UTF8.GetString(data);
            }
        }

        /// <summary>Why the body couldn't be handled, or null.</summary>
        internal string Error;

        internal virtual byte[] Data => _body.ToArray();

        internal virtual void Begin(long contentLength)
        {
        }

        internal virtual void Receive(byte[] buffer, int count) => _body.Write(buffer, 0, count);

        internal virtual void Complete()
        {
        }

        internal virtual void Abort()
        {
        }
    }

    /// <summary>Keeps the response body in memory.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer()
        {
        }
    }

    /// <summary>Writes the response body to a file.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string _path;
        private FileStream _file;

        public DownloadHandlerFile(string path)
        {
            _path = path;
        }

        /// <summary>Deletes the file when the download fails or is cancelled.</summary>
        public bool removeFileOnAbort { get; set; }

        internal override byte[] Data => null;

        internal override void Begin(long contentLength)
        {
            try
            {
                _file = new FileStream(_path, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e)
            {
                Error = "Cannot create file " + _path + ": " + e.Message;
            }
        }

        internal override void Receive(byte[] buffer, int count)
        {
            if (_file == null) return;
            try
            {
                _file.Write(buffer, 0, count);
            }
            catch (Exception e)
            {
                Error = "Cannot write file " + _path + ": " + e.Message;
                Close();
            }
        }

        internal override void Complete() => Close();

        internal override void Abort()
        {
            Close();
            if (removeFileOnAbort && File.Exists(_path)) File.Delete(_path);
        }

        private void Close()
        {
            _file?.Dispose();
            _file = null;
        }
    }
}
