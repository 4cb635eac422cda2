namespace NationalInstruments.Skyline.FileFetcherUtilities
{
    /// <summary>
    /// A file's id with the API key of whoever asks for it
    /// </summary>
    public class FileFetcherFileId
    {
        private FileFetcherFileId(string fileId, string apiKey)
        {
            FileId = fileId;
            ApiKey = apiKey;
        }

        /// <summary>
        /// Gets the file's id in the file service
        /// </summary>
        public string FileId { get; }

        /// <summary>
        /// Gets the API key that the file service is asked with
        /// </summary>
        public string ApiKey { get; }

        /// <summary>
        /// Makes a new FileFetcherFileId
        /// </summary>
        public static FileFetcherFileId Create(string fileId, string apiKey)
        {
            return new FileFetcherFileId(fileId, apiKey);
        }
    }

    /// <summary>
    /// Error codes of the file fetcher
    /// </summary>
    public static class FileFetcherErrorCodes
    {
        /// <summary>The file could not be downloaded</summary>
        public const string DownloadFailed = "FileFetcher.DownloadFailed";

        /// <summary>The download stopped making progress</summary>
        public const string DownloadTimedOut = "FileFetcher.DownloadTimedOut";

        /// <summary>The file service did not answer</summary>
        public const string FileServiceFailed = "FileFetcher.FileServiceFailed";
    }
}
