using CcaAPI.Enums;
using CcaAPI.Helpers;
using ContactCenter;
using ContactCenter.Enums;
using System;

namespace CcaAPI
{
    public partial class Service
    {
        #region Data Transfer

        /// <summary>
        /// Keeps the file in the file cache; returns its data token, null for an unknown token.
        /// </summary>
        public string UploadFile(string apiToken, string fileName, byte[] file)
        {
            return AppendToCachedFile(apiToken, fileName, file, "");
        }

        /// <summary>
        /// Appends a part to the file behind dataToken, or starts a new file when dataToken is empty.
        /// </summary>
        public string UploadFilePart(string apiToken, byte[] file, string dataToken = "")
        {
            return AppendToCachedFile(apiToken, "", file, dataToken);
        }

        private string AppendToCachedFile(string apiToken, string fileName, byte[] file, string dataToken)
        {
            if (GetAuthenticationRuntimeData(apiToken) == null || file == null)
                return null;
            short progress = 0;
            string name = "";
            long size = 0;
            ResultCode result = ResultCode.Success;
            if (string.IsNullOrEmpty(dataToken))
                dataToken = _FileCache.GetDataToken(fileName, true);
            else if (!_FileCache.GetFileInfo(dataToken, ref progress, ref name, ref size, ref result))
                return null;
            _FileCache.UploadFileToCache(file, dataToken, "", 100);
            _FileCache.SetUploadFileToCacheProgressParameters(dataToken, "", ResultCode.Success, size + file.Length);
            return dataToken;
        }

        /// <summary>
        /// The whole file, once it is complete.
        /// </summary>
        public bool DownloadFile(string apiToken, string dataToken, ref byte[] bytes)
        {
            byte[] data = null;
            if (GetAuthenticationRuntimeData(apiToken) == null || ReadCachedFile(dataToken, ref data) != ResultCode.Success)
                return false;
            bytes = data;
            return true;
        }

        /// <summary>
        /// nLength bytes from nOffset of the file as far as it is written; a negative offset reads from the
        /// start, a negative length to the end.
        /// </summary>
        public bool DownloadFilePart(string apiToken, string dataToken, ref byte[] bytes, int nOffset = -1, int nLength = -1)
        {
            if (GetAuthenticationRuntimeData(apiToken) == null)
                return false;
            byte[] data = null;
            string message = "";
            int progress = 0;
            if (_FileCache.DownloadFileFromCache(dataToken, ref data, ref message, ref progress) != ResultCode.Success)
                return false;
            int offset = Math.Max(0, nOffset);
            if (offset > data.Length)
                return false;
            int length = nLength < 0 ? data.Length - offset : Math.Min(nLength, data.Length - offset);
            bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            return true;
        }

        /// <summary>
        /// State of the file behind dataToken; DownloadInProgress while it is incomplete, null when unknown.
        /// </summary>
        public DataTokenInfo GetDataTokenInfo(string apiToken, string dataToken)
        {
            if (GetAuthenticationRuntimeData(apiToken) == null)
                return null;
            short progress = 0;
            string name = "";
            long size = 0;
            ResultCode result = ResultCode.Success;
            if (!_FileCache.GetFileInfo(dataToken, ref progress, ref name, ref size, ref result))
                return null;
            return new DataTokenInfo
            {
                DataToken = dataToken,
                Name = name,
                Progress = progress,
                Size = size,
                ResultCode = result == ResultCode.Success && progress < 100 ? ResultCode.DownloadInProgress : result
            };
        }

        public string GetApplicationFileVersion(AppFileType appFile)
        {
            string[] answer;
            return SendCommand("APFVER", out answer, appFile.ToString()) == ResultCode.OK ? answer[2] : null;
        }

        /// <summary>
        /// The data token of the current version of an application file, fetched from the server once per version.
        /// </summary>
        public string GetApplicationFile(string token, AppFileType appFile)
        {
            if (GetAuthenticationRuntimeData(token) == null)
                return null;
            string version = GetApplicationFileVersion(appFile);
            if (version == null)
                return null;
            string identifier = "AppFile_" + appFile + "_" + version;
            string dataToken = _FileCache.GetDataTokenForString(identifier);
            if (_FileCache.DataTokenAvailableInCache(dataToken))
                return dataToken;
            SocketRequest req = new SocketRequest("APFGET") { Args = new[] { token, appFile.ToString() }, ParameterCount = new[] { 3 } };
            if (SendQuery(req, -1) != ResultCode.OK || req.Bytes == null)
                return null;
            _FileCache.GetDataTokenForString(identifier, req.Answer[2], true);
            _FileCache.UploadFileToCache(req.Bytes, dataToken, "", 100, close: true);
            _FileCache.SetUploadFileToCacheProgressParameters(dataToken, "", ResultCode.Success, req.Bytes.Length);
            return dataToken;
        }

        #endregion Data Transfer
    }
}
