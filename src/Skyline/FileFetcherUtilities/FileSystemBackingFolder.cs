using System;
using System.IO;

namespace NationalInstruments.Skyline.FileFetcherUtilities
{
    /// <summary>
    /// A cache in a fixed folder under the user's local application data
    /// </summary>
    public class FileSystemBackingFolder : IFileFetcherBacking
    {
        /// <summary>
        /// Makes the cache folder when it is missing
        /// </summary>
        public FileSystemBackingFolder()
        {
            CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Skyline", "FileFetcherCache");
            Directory.CreateDirectory(CachePath);
        }

        /// <inheritdoc />
        public string CachePath { get; }
    }
}
