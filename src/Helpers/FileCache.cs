using ContactCenter.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// Files behind data tokens: the content lives in one file per token in the cache folder, the
    /// transfer state (name, progress, size, result, message) in memory.
    /// </summary>
    public class FileCache
    {
        private class Entry
        {
            public string Name = "";
            public string Message = "";
            public short Progress;
            public long Size;
            public ResultCode Result = ResultCode.Success;
            public bool Writing;
        }

        private readonly string _folder;
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public FileCache(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        private string PathOf(string dataToken)
        {
            return Path.Combine(_folder, dataToken);
        }

        private Entry Register(string dataToken, string name)
        {
            Entry entry;
            if (!_entries.TryGetValue(dataToken, out entry))
            {
                entry = new Entry { Name = name ?? "" };
                _entries[dataToken] = entry;
                File.WriteAllBytes(PathOf(dataToken), new byte[0]);
            }
            return entry;
        }

        private static bool Failed(Entry entry)
        {
            return entry.Result != ResultCode.Success && entry.Result != ResultCode.Pending;
        }

        /// <summary>
        /// A new unique data token for a file of the given name, registered at once when register is set.
        /// </summary>
        public string GetDataToken(string name, bool register)
        {
            string dataToken = Guid.NewGuid().ToString("N");
            if (register)
                lock (_entries)
                    Register(dataToken, name);
            return dataToken;
        }

        /// <summary>
        /// The data token that always stands for the same identifier, so a file already fetched is found again.
        /// With register set an entry is made unless one exists.
        /// </summary>
        public string GetDataTokenForString(string identifier, string name = "", bool register = false)
        {
            string dataToken;
            using (SHA1 sha = SHA1.Create())
                dataToken = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identifier ?? ""))).Replace("-", "").ToLowerInvariant();
            if (register)
                lock (_entries)
                    Register(dataToken, name);
            return dataToken;
        }

        public bool DataTokenAvailableInCache(string dataToken)
        {
            lock (_entries)
            {
                Entry entry;
                return dataToken != null && _entries.TryGetValue(dataToken, out entry) && !Failed(entry);
            }
        }

        /// <summary>
        /// Appends length bytes of data (all when negative) to the token's file. The first write after the
        /// entry was closed starts the file anew. close ends the writing.
        /// </summary>
        public void UploadFileToCache(byte[] data, string dataToken, string message, int progress, long length = -1, bool close = false)
        {
            lock (_entries)
            {
                Entry entry = Register(dataToken, "");
                using (FileStream stream = new FileStream(PathOf(dataToken), entry.Writing ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    if (data != null)
                        stream.Write(data, 0, (int)(length < 0 ? data.Length : Math.Min(length, data.Length)));
                }
                if (!entry.Writing)
                    entry.Result = ResultCode.Success;
                entry.Writing = !close;
                entry.Progress = (short)Math.Max(0, Math.Min(100, progress));
                if (!string.IsNullOrEmpty(message))
                    entry.Message = message;
            }
        }

        public void SetUploadFileToCacheProgressParameters(string dataToken, string message, ResultCode result, long size)
        {
            lock (_entries)
            {
                Entry entry = Register(dataToken, "");
                entry.Result = result;
                entry.Size = size;
                if (!string.IsNullOrEmpty(message))
                    entry.Message = message;
            }
        }

        public void CloseCachedObject(string dataToken)
        {
            lock (_entries)
            {
                Entry entry;
                if (_entries.TryGetValue(dataToken, out entry))
                    entry.Writing = false;
            }
        }

        /// <summary>
        /// The whole content as far as written. Returns ObjectNotFound for an unknown token, else the transfer's result.
        /// </summary>
        public ResultCode DownloadFileFromCache(string dataToken, ref byte[] data, ref string message, ref int progress)
        {
            lock (_entries)
            {
                Entry entry;
                if (dataToken == null || !_entries.TryGetValue(dataToken, out entry))
                    return ResultCode.ObjectNotFound;
                data = File.ReadAllBytes(PathOf(dataToken));
                message = entry.Message;
                progress = entry.Progress;
                return entry.Result;
            }
        }

        public bool GetFileInfo(string dataToken, ref short progress, ref string name, ref long size, ref ResultCode result)
        {
            lock (_entries)
            {
                Entry entry;
                if (dataToken == null || !_entries.TryGetValue(dataToken, out entry))
                    return false;
                progress = entry.Progress;
                name = entry.Name;
                size = entry.Size > 0 ? entry.Size : new FileInfo(PathOf(dataToken)).Length;
                result = entry.Result;
                return true;
            }
        }

        /// <summary>
        /// Empties the token's file and sets its progress back to 0, keeping the entry.
        /// </summary>
        public bool ClearCachedFileContents(string dataToken)
        {
            lock (_entries)
            {
                Entry entry;
                if (dataToken == null || !_entries.TryGetValue(dataToken, out entry))
                    return false;
                File.WriteAllBytes(PathOf(dataToken), new byte[0]);
                entry.Progress = 0;
                entry.Size = 0;
                entry.Writing = false;
                return true;
            }
        }

        /// <summary>
        /// Forgets the token and deletes its file, so the next request fetches the content again.
        /// </summary>
        public void RemoveCachedObject(string dataToken)
        {
            lock (_entries)
            {
                if (_entries.Remove(dataToken))
                    File.Delete(PathOf(dataToken));
            }
        }
    }
}
