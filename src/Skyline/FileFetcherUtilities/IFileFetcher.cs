namespace NationalInstruments.Skyline.FileFetcherUtilities
{
    /// <summary>
    /// A fetcher of files into the local cache
    /// </summary>
    public interface IFileFetcher
    {
    }

    /// <summary>
    /// Where the local cache of a file fetcher lives
    /// </summary>
    public interface IFileFetcherBacking
    {
        /// <summary>
        /// Gets the root folder of the cache
        /// </summary>
        string CachePath { get; }
    }
}
