/*
 * Supplies a CcaAPI folder under the current user's temp path.
 */
using System.IO;

namespace CcaAPI.Helpers
{
    public static class TempFiles
    {
        public static string Folder
        {
            get
            {
                string folder = Path.Combine(Path.GetTempPath(), "CcaAPI");
                // Runs on every read; CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
