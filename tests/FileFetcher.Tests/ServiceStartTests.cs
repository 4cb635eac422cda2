/*
 * Starts the file fetcher through the host composition. It checks that the service answers
 * requests, runs its cleanup thread until disposed, and applies cleanup limits from the TDMReader
 * section.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.FileFetcher.FileFetcherMessages;
using Xunit;

namespace NationalInstruments.Skyline.FileFetcher.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void HostStartsTheServiceWhichAnswersAndStopsItsCleanupWhenDisposed()
        {
            using (var folder = new TestFolder())
            {
                var service = folder.Start("", "-FileFetcher").Single();
                Assert.IsType<FileFetcherService>(service);
                Assert.True(folder.Request("cd5", ".txt", false).To<FileFetcherDownloadOrGetFileResponse>().NotFound);
                // Reaches the cleanup thread through private fields: the service, then
                // _fileFetcher, then _localFileCacheCleaner.
                var cleaner = TestFolder.Field(TestFolder.Field(service, "_fileFetcher"), "_localFileCacheCleaner");
                var thread = (Thread)TestFolder.Field(cleaner, "_thread");
                Assert.True(thread.IsAlive);

                service.Dispose();
                // The thread is expected to have stopped by the time Dispose returns.
                Assert.False(thread.IsAlive);
                // A disposed service no longer answers, so the request times out after 500 ms and
                // gives null.
                Assert.Null(folder.Request("cd5", ".txt", false, 500));
            }
        }

        [Fact]
        public void TdmReaderSectionSetsTheCleanupLimits()
        {
            using (var folder = new TestFolder())
            {
                // The same path that TestFolder.CacheItem would build for ef6, stamped a day back.
                var old = folder.Write("data/Skyline/FileFetcherCache/ef/ef6", "ef6.txt", new byte[10], DateTime.UtcNow.AddDays(-1));
                // All three limits are zero, so even a one-day-old 10-byte item is above the
                // maximum and older than the cut-off.
                folder.Start("\"LocalFileCache.MaxCacheSizeGb\": \"0\", \"LocalFileCache.StopDeletingCacheSizeGb\": \"0\", " +
                    "\"LocalFileCache.NewestFileToCleanHours\": \"0\"", "-FileFetcher");
                Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(Path.GetDirectoryName(old)), 5000));
            }
        }
    }
}
