/*
 * Checks that two concurrent downloads of one file id share a single fetch. A file service that
 * blocks on an event holds the first download open while the second one starts. The test drives
 * FileFetcherServer directly, without the host, and counts how often the server path is requested.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.FileFetcherUtilities;
using NationalInstruments.Skyline.MessageBus;
using Xunit;

namespace NationalInstruments.Skyline.FileFetcher.Tests
{
    public class DownloadRulesTests
    {
        private class HeldFileService : IFileService
        {
            /// <summary>
            /// Stays unset until the test releases it, so the first download blocks inside
            /// FileGetServerPathRequest.
            /// </summary>
            public readonly ManualResetEvent Go = new ManualResetEvent(false);
            public string Source;
            public int Calls;

            public string FileGetServerPathRequest(FileFetcherFileId fileId)
            {
                // Counted before blocking, so the test can see that the first download has reached
                // the service.
                Interlocked.Increment(ref Calls);
                Go.WaitOne();
                return Source;
            }

            /// <summary>
            /// Throws, so a download taking this route would fail instead of producing the copy.
            /// </summary>
            public string ReceiveFile(FileFetcherFileId fileId) => throw new NotSupportedException();

            public bool IsFileAccessAllowed(FileFetcherFileId fileId) => true;
        }

        [Fact]
        public async Task SecondRequestForOneFileWaitsForTheFirstAndSharesItsCopy()
        {
            using (var folder = new TestFolder())
            {
                var fileService = new HeldFileService { Source = folder.Write("store", "source", new byte[] { 1, 2, 3 }) };
                var server = new FileFetcherServer(new MessageService(null), new TraceLogger("test"), 10000, false,
                    fileService, null, new FileSystemBackingFolder());
                var id = FileFetcherFileId.Create("ab1", null);

                var first = Task.Run(() => server.DownloadOrGetFile(id, ".bin"));
                SpinWait.SpinUntil(() => fileService.Calls == 1, 5000);
                var second = Task.Run(() => server.DownloadOrGetFile(id, ".bin"));
                // The second download must still be pending after 300 ms, while the first one is
                // held.
                Assert.NotSame(second, await Task.WhenAny(second, Task.Delay(300)));

                fileService.Go.Set();
                var path = await first;
                Assert.Equal(Path.Combine(folder.Cache, "ab", "ab1", "ab1.bin"), path);
                Assert.Equal(path, await second);
                // A single call shows the second download reused the first one's copy instead of
                // asking the service again.
                Assert.Equal(1, fileService.Calls);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            }
        }
    }
}
