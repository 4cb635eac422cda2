using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.Skyline.FileFetcher.Tests
{
    /// <summary>
    /// A fresh folder a test, which also holds the cache (XDG_DATA_HOME under Mono).
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "FileFetcherTests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Cache = Path.Combine(Root, "data", "Skyline", "FileFetcherCache");
        }

        public string Root { get; }
        public string Cache { get; }

        public string Write(string folder, string name, byte[] bytes, DateTime? stampUtc = null)
        {
            var path = Path.Combine(Root, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            if (stampUtc.HasValue)
            {
                File.SetLastWriteTimeUtc(path, stampUtc.Value);
                Directory.SetLastWriteTimeUtc(Path.GetDirectoryName(path), stampUtc.Value);
            }
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
