/*
 * Gives each test a fresh temporary root and points the data and configuration environment
 * variables at it. It writes the services' JSON configuration there and composes the services
 * through the host's Program.Compose. Tests then seed files with Write or CacheItem, send requests
 * on Bus, and read private fields by reflection. The environment variables are shared by the whole
 * process, so the assembly attribute turns off parallel tests. Dispose disposes the started
 * services and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using NationalInstruments.Skyline.FileFetcher.FileFetcherMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceHost;
using NationalInstruments.Skyline.SkylineUtilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.Skyline.FileFetcher.Tests
{
    /// <summary>
    /// A fresh folder a test, which holds the configuration and the cache (XDG_DATA_HOME under
    /// Mono), and the services that the host example starts from it.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// Holds every service from every Start call, so Dispose can dispose them together.
        /// </summary>
        private readonly List<ManagedServiceBase> _services = new List<ManagedServiceBase>();

        public TestFolder()
        {
            // The N format gives 32 hex digits with no hyphens, so each test gets its own folder.
            Root = Path.Combine(Path.GetTempPath(), "FileFetcherTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable(SkylineEnvironmentConstants.ConfigurationFolder, Root);
            // Tests compare returned paths and cache items against this folder under the data
            // root.
            Cache = Path.Combine(Root, "data", "Skyline", "FileFetcherCache");
        }

        public string Root { get; }
        public string Cache { get; }
        public MessageService Bus { get; } = new MessageService(null);

        public string Write(string folder, string name, byte[] bytes, DateTime? stampUtc = null)
        {
            // Path.Combine drops Root when the folder is already rooted, so the absolute cache
            // paths from CacheItem work here too.
            var path = Path.Combine(Root, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            // The containing folder is stamped after the file is written, because writing the file
            // can change the folder's time.
            if (stampUtc.HasValue)
            {
                File.SetLastWriteTimeUtc(path, stampUtc.Value);
                Directory.SetLastWriteTimeUtc(Path.GetDirectoryName(path), stampUtc.Value);
            }
            return path;
        }

        public string CacheItem(string id, int size, DateTime stampUtc)
        {
            // For id aa1 this builds Cache/aa/aa1/aa1.txt; an id shorter than two characters
            // throws.
            return Write(Path.Combine(Cache, id.Substring(0, 2), id), id + ".txt", new byte[size], stampUtc);
        }

        /// <summary>
        /// The TDMReader keys for cleanup limits in bytes and a cut-off in hours.
        /// </summary>
        public static string Limits(long maxBytes, long stopBytes, double newestHours)
        {
            // Converts the byte limits to gigabytes with OneGig and writes them in round-trip
            // format with the invariant culture.
            return string.Format(CultureInfo.InvariantCulture,
                "\"LocalFileCache.MaxCacheSizeGb\": \"{0:R}\", \"LocalFileCache.StopDeletingCacheSizeGb\": \"{1:R}\", " +
                "\"LocalFileCache.NewestFileToCleanHours\": \"{2:R}\"",
                maxBytes / LocalFileCacheCleaner.OneGig, stopBytes / LocalFileCacheCleaner.OneGig, newestHours);
        }

        /// <summary>
        /// Starts the services as the host does, with the TDMReader keys given as JSON members.
        /// </summary>
        public List<ManagedServiceBase> Start(string tdmReader, params string[] options)
        {
            // An empty tdmReader gives an empty TDMReader object. The store folder below is where
            // Write("store", ...) puts source files.
            File.WriteAllText(Path.Combine(Root, "FileFetcher.json"), "{ \"TDMReader\": { " + tdmReader + " } }");
            File.WriteAllText(Path.Combine(Root, "FileIngestion.json"), "{ \"FileIngestion\": { \"StorageFolder\": \"" + Path.Combine(Root, "store") + "\" } }");
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(FileFetcherService).Assembly),
                new AssemblyCatalog(typeof(ManagedServiceBase).Assembly));
            // The event passed in is never set here.
            _services.AddRange(Program.Compose(catalog, options, new ManualResetEvent(false)));
            // Returns the whole list, so a second Start would also return services from earlier
            // calls.
            return _services;
        }

        public GenericMessage Request(string fileId, string extension, bool downloadIfNecessary, int timeoutMs = 20000)
        {
            // Waits up to timeoutMs for an answer; ServiceStartTests expects null when nothing
            // answers.
            return Bus.PublishSynchronousMessage(new FileFetcherDownloadOrGetFileRequest
            {
                FileId = fileId,
                Extension = extension,
                DownloadIfNecessary = downloadIfNecessary
            }, timeoutMs);
        }

        public static object Field(object instance, string name)
        {
            // Looks up a private instance field declared on the object's runtime type. An unknown
            // name gives a null FieldInfo and so a NullReferenceException.
            return instance.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);
        }

        public void Dispose()
        {
            // The services are disposed before the root is deleted recursively.
            _services.ForEach(service => service.Dispose());
            Directory.Delete(Root, true);
        }
    }
}
