/*
 * Sends download requests through the hosted services and the test bus. Source files are written
 * to the ingestion store folder that TestFolder configures. The tests cover serving from the
 * cache, failure codes, downloading in packets, and rejecting packet ids that point outside the
 * cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.FileFetcher.FileFetcherMessages;
using NationalInstruments.Skyline.FileFetcherUtilities;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using Xunit;

namespace NationalInstruments.Skyline.FileFetcher.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Its first two characters, 01, name the bucket folder of its cache item.
        /// </summary>
        private const string Id = "0123456789abcdef01234567";

        [Fact]
        public void DownloadsACopyAndServesItFromTheCacheWhileTheFileServiceListsIt()
        {
            using (var folder = new TestFolder())
            {
                var stored = folder.Write("store", Id, new byte[] { 1, 2, 3 });
                folder.Start("", "-FileFetcher", "-FileIngestion");
                // Without downloading, a file that has no cached copy is reported as not found.
                Assert.True(folder.Request(Id, ".txt", false).To<FileFetcherDownloadOrGetFileResponse>().NotFound);

                var path = folder.Request(Id, ".txt", true).To<FileFetcherDownloadOrGetFileResponse>().Path;
                Assert.Equal(Path.Combine(folder.Cache, "01", Id, Id + ".txt"), path);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));

                // Changing the stored bytes does not change the answer: the cached copy keeps 1,
                // 2, 3, so it is served without a fresh download.
                File.WriteAllBytes(stored, new byte[] { 4 });
                Assert.Equal(path, folder.Request(Id, ".txt", true).To<FileFetcherDownloadOrGetFileResponse>().Path);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));

                // A directory where the .dir copy would go blocks that download, which is expected
                // to fail with DownloadFailed.
                Directory.CreateDirectory(Path.Combine(folder.Cache, "01", Id, Id + ".dir"));
                Assert.Equal(FileFetcherErrorCodes.DownloadFailed, folder.Request(Id, ".dir", true).Error?.Code);

                File.Delete(stored);
                // Once the store no longer has the file, the cached .txt copy is not reported, and
                // a new download fails.
                Assert.True(folder.Request(Id, ".txt", false).To<FileFetcherDownloadOrGetFileResponse>().NotFound);
                var missing = folder.Request(Id, ".txt", true);
                Assert.True(missing.HasError);
                Assert.Equal(FileFetcherErrorCodes.DownloadFailed, missing.Error.Code);
            }
        }

        [Fact]
        public void PacketDownloadGivesTheSameBytes()
        {
            using (var folder = new TestFolder())
            {
                // Two MiB plus 100 bytes, from a seeded generator so the data is the same on every
                // run.
                var bytes = new byte[(2 * 1024 * 1024) + 100];
                new Random(1).NextBytes(bytes);
                folder.Write("store", Id, bytes);
                var service = folder.Start("", "-FileFetcher", "-FileIngestion").OfType<FileFetcherService>().Single();
                ((FileFetcherServer)TestFolder.Field(service, "_fileFetcher")).ForceAmqp = true;

                // With ForceAmqp set through reflection, this download is expected to arrive in
                // packets and still give identical bytes.
                var path = folder.Request(Id, ".bin", true).To<FileFetcherDownloadOrGetFileResponse>().Path;
                Assert.Equal(bytes, File.ReadAllBytes(path));
                // No file may remain directly in the cache root, which is where packets for an id
                // are written, as the next test shows.
                Assert.Empty(Directory.GetFiles(folder.Cache));
            }
        }

        [Fact]
        public void PacketsWhoseIdLeavesTheCacheAreNotWritten()
        {
            using (var folder = new TestFolder())
            {
                folder.Start("", "-FileFetcher");
                // The id that climbs out of the cache is published first, and the check waits for
                // the other packet before looking for it.
                foreach (var id in new[] { "../outside", "inside" })
                {
                    folder.Bus.PublishRoutedMessage(new FileReceivePacketRoutedMessage { Id = id, Body = new byte[] { 1 } }, true);
                }
                Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder.Cache, "inside")), 5000));
                // Path.Combine keeps the .. segment, so this is the file the outside id would have
                // named.
                Assert.False(File.Exists(Path.Combine(folder.Cache, "..", "outside")));
            }
        }
    }
}
