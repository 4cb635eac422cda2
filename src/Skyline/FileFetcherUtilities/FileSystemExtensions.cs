using System;
using System.IO;

namespace NationalInstruments.Skyline.FileFetcherUtilities
{
    /// <summary>
    /// File system operations on paths
    /// </summary>
    public static class FileSystemExtensions
    {
        /// <summary>
        /// Deletes a file; returns whether it is gone
        /// </summary>
        public static bool DeleteFile(this string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
            return !File.Exists(path);
        }

        /// <summary>
        /// Deletes a folder with all it holds
        /// </summary>
        public static void DeleteFolder(this string path)
        {
            Directory.Delete(path, true);
        }
    }
}
