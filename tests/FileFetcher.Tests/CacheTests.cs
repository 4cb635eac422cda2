/*
 * Exercises the file fetcher's cache cleanup. Each test builds item folders of chosen sizes and
 * stamps through TestFolder, starts the services with byte limits, and publishes notices on the
 * test bus. The tests then poll the file system, because the services react on their own threads.
 * The last test calls the access tracker directly instead of going through the services.
 */
using System;
using System.IO;
using System.Threading;
using NationalInstruments.Skyline.FileFetcher.FileFetcherMessages;
using NationalInstruments.Skyline.FileFetcherUtilities;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using Xunit;

namespace NationalInstruments.Skyline.FileFetcher.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// Returns false if the path still exists after five seconds of polling, so a slow cleanup
        /// fails the assertion instead of hanging the test.
        /// </summary>
        private static bool Gone(string path) => SpinWait.SpinUntil(() => !File.Exists(path), 5000);

        [Fact]
        public void AddedFileNoticeAboveTheMaximumRunsTheCleanup()
        {
            using (var folder = new TestFolder())
            {
                // With limits of 100 and 70 bytes, this 60-byte item alone is under the maximum,
                // so nothing is removed at start. Adding the second 60-byte item makes 120 bytes,
                // and removing this older one brings the total to 60, under 70.
                var old = folder.CacheItem("aa1", 60, DateTime.UtcNow.AddHours(-1));
                folder.Start(TestFolder.Limits(100, 70, 0), "-FileFetcher");
                var added = folder.CacheItem("bb1", 60, DateTime.UtcNow);
                folder.Bus.Publish(new FileFetcherAddedLocalFileNoticeBroadcast { Path = added });

                Assert.True(Gone(old));
                Assert.True(File.Exists(added));
            }
        }

        [Fact]
        public void AccessedNoticeStampsTheItemSoTheCleanupKeepsIt()
        {
            using (var folder = new TestFolder())
            {
                // The two items total 80 bytes, under the 100-byte maximum. Once the access notice
                // restamps aa1's folder, bb1 becomes the oldest. Adding 40 bytes makes 120, and
                // deleting bb1 alone gives 80, under the 85-byte stop, so aa1 survives.
                var accessed = folder.CacheItem("aa1", 40, DateTime.UtcNow.AddHours(-3));
                var neighbour = folder.CacheItem("bb1", 40, DateTime.UtcNow.AddHours(-2));
                folder.Start(TestFolder.Limits(100, 85, 0), "-FileFetcher");
                folder.Bus.Publish(new FileFetcherCacheFileAccessedBroadcast { Path = accessed });
                // Waits until the item folder's stamp falls within the last minute, which shows
                // the notice was handled before the next file is added.
                Assert.True(SpinWait.SpinUntil(() => Directory.GetLastWriteTimeUtc(Path.GetDirectoryName(accessed)) > DateTime.UtcNow.AddMinutes(-1), 5000));

                var added = folder.CacheItem("cc1", 40, DateTime.UtcNow);
                folder.Bus.Publish(new FileFetcherAddedLocalFileNoticeBroadcast { Path = added });
                Assert.True(Gone(neighbour));
                Assert.True(File.Exists(accessed));
            }
        }

        [Fact]
        public void FileDeletedBroadcastRemovesEveryCachedCopyOfThatIdOnly()
        {
            using (var folder = new TestFolder())
            {
                var text = folder.CacheItem("ab1", 1, DateTime.UtcNow);
                // A second copy of the same id with another extension, in the same item folder.
                var binary = Path.ChangeExtension(text, ".bin");
                File.WriteAllBytes(binary, new byte[1]);
                var other = folder.CacheItem("ab2", 1, DateTime.UtcNow);
                folder.Start("", "-FileFetcher");

                // An id with no cached item comes first, and the deletion of ab1 is still expected
                // to happen after it.
                foreach (var id in new[] { "never", "ab1" })
                {
                    folder.Bus.Publish(new FileDeletedBroadcast { Metadata = new FileMetadata { Id = id } });
                }
                // Gone short-circuits, so the binary copy is checked only after the text copy is
                // gone.
                Assert.True(Gone(text) && Gone(binary));
                Assert.True(File.Exists(other));
            }
        }

        [Fact]
        public void CleanupDeletesStrayFilesThenTheOldestItemsFromTheHighLimitToTheLowOne()
        {
            using (var folder = new TestFolder())
            {
                var now = DateTime.UtcNow;
                // A loose file in the cache root, outside any item folder.
                var stray = folder.Write(folder.Cache, "stray", new byte[10], now.AddDays(-1));
                var oldest = folder.CacheItem("aa1", 10, now.AddHours(-3));
                var older = folder.CacheItem("bb1", 10, now.AddHours(-2));
                var old = folder.CacheItem("cc1", 10, now.AddHours(-1.5));
                var recent = folder.CacheItem("dd1", 30, now);
                // The five files make 70 bytes, reaching the 70-byte maximum. Expected trace: the
                // stray file goes first (60), then aa1 (50), then bb1 (40), which is under the
                // 45-byte stop, so cc1 stays. dd1 is also newer than the one-hour cut-off.
                folder.Start(TestFolder.Limits(70, 45, 1), "-FileFetcher");

                // Waiting on the last deletion in that order lets the earlier ones be checked
                // without polling.
                Assert.True(Gone(older));
                Assert.False(File.Exists(stray) || File.Exists(oldest));
                Assert.True(File.Exists(old) && File.Exists(recent));
            }
        }

        [Fact]
        public void CleanupKeepsItemsNewerThanTheCutOffAndAbandonsItemsAccessedSinceListing()
        {
            using (var folder = new TestFolder())
            {
                // Built outside the services, so these calls run on the test thread with no
                // cleanup thread involved.
                var tracker = new FileAccessTrackerFolders(new TraceLogger("test"), new FileSystemBackingFolder());
                var old = folder.CacheItem("aa1", 10, DateTime.UtcNow.AddHours(-2));
                var recent = folder.CacheItem("bb1", 10, DateTime.UtcNow);
                // The cut-off is one hour ago and both size limits are zero. The two-hour-old item
                // is deleted, and the fresh one is kept for being newer than the cut-off.
                tracker.DeleteItemsToThreshold(DateTime.UtcNow.AddHours(-1), 0, 0);
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));

                var item = Path.GetDirectoryName(recent);
                var listed = Directory.GetLastWriteTimeUtc(item);
                // A marker beside the item folder, named after it plus .willbedeleted.
                File.WriteAllText(item + ".willbedeleted", " ");
                // Access is expected to be refused while the marker exists, even with an access
                // stamp one minute after the listing.
                Assert.False(tracker.TryAccessFile(recent, listed.AddMinutes(1)));
                long bytesDeleted = 0;
                // Deleting with the listing stamp is expected to give up, keep the file and remove
                // the marker.
                Assert.False(tracker.TryDeleteItem(item, listed, ref bytesDeleted));
                Assert.True(File.Exists(recent));
                Assert.False(File.Exists(item + ".willbedeleted"));
            }
        }
    }
}
