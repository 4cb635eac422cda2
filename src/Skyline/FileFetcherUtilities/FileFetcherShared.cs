using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;

namespace NationalInstruments.Skyline.FileFetcherUtilities
{
    /// <summary>
    /// What file fetchers share: the layout of the cache and the placing of downloaded files in it
    /// </summary>
    public class FileFetcherShared
    {
        private readonly IFileFetcherBacking _backing;

        /// <summary>
        /// Makes a new FileFetcherShared on the given cache
        /// </summary>
        public FileFetcherShared(MessageService messageService, ITraceLogger traceLogger, IFileFetcherBacking backing, int timeoutMs)
        {
            _backing = backing;
        }

        /// <summary>
        /// Takes the configuration; nothing here reads a setting
        /// </summary>
        public virtual Error TrySetConfiguration(List<SectionKeyValues> sections, string configurationName)
        {
            return null;
        }

        /// <summary>
        /// Gets the cached file's path: CachePath/(first two characters of the id)/id/id+extension
        /// </summary>
        public string GetDownloadedLocalFileWithDesiredExtension(string fileId, string extension)
        {
            return Path.Combine(_backing.CachePath, fileId.Substring(0, System.Math.Min(2, fileId.Length)), fileId, fileId + extension);
        }

        /// <summary>
        /// Moves a downloaded temp file into place; when another download placed the destination
        /// first, the temp file is deleted. Returns whether the destination is there.
        /// </summary>
        public bool MoveTempFileToDestinationOrVerifyDestination(string destination, string tempFile)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            try
            {
                File.Move(tempFile, destination);
                return true;
            }
            catch (IOException)
            {
                DeleteFile(tempFile);
                return File.Exists(destination);
            }
        }

        /// <summary>
        /// Deletes a file; returns whether it is gone
        /// </summary>
        public bool DeleteFile(string path)
        {
            return path.DeleteFile();
        }
    }
}
