/*
 * Extension method that copies a file by streaming its bytes, called as src.StreamingCopy(dest).
 */
using System.IO;

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class FileExtension
    {
        /// <summary>
        /// Copies through streams, replacing the destination.
        /// </summary>
        public static void StreamingCopy(this string src, string dest)
        {
            // A missing source throws here, before the destination is opened or truncated.
            using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write))
            {
                input.CopyTo(output);
            }
        }
    }
}
