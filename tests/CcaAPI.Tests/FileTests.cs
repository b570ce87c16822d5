/*
 * Exercises file transfer over the HTTP service. A 300 000 byte random payload is uploaded as one
 * named first chunk plus two continuations of the same data token, then read back whole and in 120
 * 000 byte pieces, and its token info and a shipped application file are checked. A second test
 * shows that each part upload started with an empty token gets its own token, and that unknown
 * tokens are refused.
 */
using System.IO;
using System.Linq;
using CcaAPI.Enums;
using CcaAPI.Interfaces;
using Xunit;

namespace CcaAPI.Tests
{
    public class FileTests : HostTests
    {
        public FileTests(HostFixture host) : base(host)
        {
        }

        [Fact]
        public void FileUploadedInThreePartsDownloadsWholeAndInParts()
        {
            byte[] data = new byte[300000];
            // Seed 30 makes the payload repeatable, so a failing comparison can be reproduced byte
            // for byte.
            new System.Random(30).NextBytes(data);
            string dataToken = _api.UploadFile(_token, "parts.bin", data.Take(100000).ToArray());
            Assert.Equal(dataToken, _api.UploadFilePart(_token, data.Skip(100000).Take(100000).ToArray(), dataToken));
            Assert.Equal(dataToken, _api.UploadFilePart(_token, data.Skip(200000).ToArray(), dataToken));
            Assert.Equal(data, Download(dataToken));
            byte[] parts = new byte[0];
            // The offsets are 0, 120000 and 240000, so there are three requests. The last one asks
            // for 120000 bytes where only 60000 remain, and the comparison passes only if that
            // part comes back cut to the remaining bytes.
            for (int offset = 0; offset < data.Length; offset += 120000)
            {
                byte[] part = null;
                Assert.True(_api.DownloadFilePart(_token, dataToken, ref part, offset, 120000));
                parts = parts.Concat(part).ToArray();
            }
            Assert.Equal(data, parts);
            var info = _api.GetDataTokenInfo(_token, dataToken);
            // The name from the first upload, the summed size of all three parts and progress 100
            // are expected once every part is in.
            Assert.Equal(("parts.bin", 300000L, (short)100), (info.Name, info.Size, info.Progress));
            Assert.Null(_api.GetDataTokenInfo(_token, "unknown"));

            Assert.False(string.IsNullOrEmpty(_api.GetApplicationFileVersion(AppFileType.CatiSetup)));
            // The expected bytes are read straight from the server's data folder, so the download
            // must match the file on disk exactly.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_host.CcaServer.DataFolder, "appfiles", "CatiSetup.msi")), Download(_api.GetApplicationFile(_token, AppFileType.CatiSetup)));
        }

        [Fact]
        public void PartUploadsContinueTheirOwnToken_UnknownTokensAreRefused()
        {
            // Each empty token starts a separate upload, so a continuation of first must not mix
            // its bytes into second.
            string first = _api.UploadFilePart(_token, new byte[] { 1, 2 }, "");
            string second = _api.UploadFilePart(_token, new byte[] { 9 }, "");
            Assert.Equal(first, _api.UploadFilePart(_token, new byte[] { 3 }, first));
            Assert.Equal(new byte[] { 1, 2, 3 }, Download(first));
            Assert.Equal(new byte[] { 9 }, Download(second));

            byte[] bytes = null;
            Assert.Null(_api.UploadFilePart(_token, new byte[] { 4 }, "unknown"));
            Assert.False(_api.DownloadFile(_token, "unknown", ref bytes));
            Assert.False(_api.DownloadFilePart(_token, "unknown", ref bytes, 0, 1));
        }
    }
}
