using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileFetcher.FileFetcherMessages
{
    /// <summary>
    /// Asks for the local path of a file, downloading it into the cache if wanted
    /// </summary>
    public class FileFetcherDownloadOrGetFileRequest : RequestMessage
    {
        /// <summary>Gets or sets the file's id in the file service</summary>
        public string FileId { get; set; }

        /// <summary>Gets or sets the extension the cached file gets</summary>
        public string Extension { get; set; }

        /// <summary>Gets or sets whether a file not yet cached is downloaded</summary>
        public bool DownloadIfNecessary { get; set; }
    }

    /// <summary>
    /// The cached file's path, not found, or an error
    /// </summary>
    public class FileFetcherDownloadOrGetFileResponse : ResponseMessage
    {
        /// <summary>Makes a response with a path, or not found</summary>
        public FileFetcherDownloadOrGetFileResponse(GenericMessage request, bool notFound, string path) : base(request)
        {
            NotFound = notFound;
            Path = path;
        }

        /// <summary>Makes an error response</summary>
        public FileFetcherDownloadOrGetFileResponse(GenericMessage request, Error error) : base(request, error)
        {
        }

        /// <summary>Gets or sets whether the file is not in the cache</summary>
        public bool NotFound { get; set; }

        /// <summary>Gets or sets the cached file's path</summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// Tells the file fetcher that a file was placed in its cache
    /// </summary>
    public class FileFetcherAddedLocalFileNoticeBroadcast : BroadcastMessage
    {
        /// <summary>Gets or sets the cached file's path</summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// Tells the file fetcher that a cached file was used
    /// </summary>
    public class FileFetcherCacheFileAccessedBroadcast : BroadcastMessage
    {
        /// <summary>Gets or sets the cached file's path</summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// Reads the file fetcher's messages from the bus
    /// </summary>
    public static class FileFetcherMessageConversions
    {
        /// <summary>Reads a download-or-get request</summary>
        public static FileFetcherDownloadOrGetFileRequest ToFileFetcherDownloadOrGetFileRequest(this GenericMessage message)
        {
            return message.To<FileFetcherDownloadOrGetFileRequest>();
        }

        /// <summary>Reads an added-local-file notice</summary>
        public static FileFetcherAddedLocalFileNoticeBroadcast ToFileFetcherAddedLocalFileNoticeBroadcast(this GenericMessage message)
        {
            return message.To<FileFetcherAddedLocalFileNoticeBroadcast>();
        }

        /// <summary>Reads a cache-file-accessed broadcast</summary>
        public static FileFetcherCacheFileAccessedBroadcast ToFileFetcherCacheFileAccessedBroadcast(this GenericMessage message)
        {
            return message.To<FileFetcherCacheFileAccessedBroadcast>();
        }
    }
}
