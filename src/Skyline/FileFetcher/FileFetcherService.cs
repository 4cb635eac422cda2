/*
 * Runs the file fetcher as a message-bus service. It answers download-or-get requests and forwards
 * notices of added or accessed local files to a FileFetcherServer backed by the local file system.
 * The base service is built by GetServiceBuilder, which also records the configuration name used
 * later when configuration arrives. Base configuration is applied before the fetcher's own, and
 * the server is created in the constructor and disposed with the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using NationalInstruments.Skyline.FileFetcher.FileFetcherMessages;
using NationalInstruments.Skyline.FileFetcherUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.FileFetcher
{
    /// <summary>
    /// Service for downloading files
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-" +Name)]
    public class FileFetcherService : ManagedServiceBase
    {
        /// <summary>
        /// Name of the service
        /// </summary>
        public const string Name = "FileFetcher";

        /// <summary>
        /// Default timeout time
        /// </summary>
        public const int DefaultTimeout = 60000;
        private readonly TracePoint _traceVerbose;
        private const int NumInstanceConsumers = 1;
        private const int NumWorkConsumers = 1;
        private FileFetcherServer _fileFetcher;
        /// <summary>
        /// Static because it is set in GetServiceBuilder, which runs in the base constructor call
        /// before any instance exists; TrySetConfiguration reads it again.
        /// </summary>
        private static string _configurationName;

        /// <summary>
        /// Makes a new instance of the FileFetcher service
        /// </summary>
        /// <param name="shutdownEvent">The Shutdown event.</param>
        [ImportingConstructor]
        public FileFetcherService([Import] ManualResetEvent shutdownEvent)
            : base(GetServiceBuilder(), shutdownEvent)
        {
            _traceVerbose = TraceLogger.MakeTracePoint("VerboseDebugging");
            TraceLogger.Log(_traceVerbose, "FileFetcherService1");

            // Holds the server only until construction succeeds. If registering callbacks or
            // Initialize throws, the finally block disposes the server; otherwise this is cleared
            // so the service keeps ownership.
            FileFetcherServer autoDisposeFileFetcher = null;

            try
            {
                _fileFetcher = new FileFetcherServer(MessageService, TraceLogger, DefaultTimeout, true, null, null,
                    new FileSystemBackingFolder());
                autoDisposeFileFetcher = _fileFetcher;

                // Three message types are handled on the work subscriber: download-or-get
                // requests, added-file notices and file-accessed notices.
                RegisterWorkSubscriberCallback(typeof(FileFetcherDownloadOrGetFileRequest), HandleDownloadFile);
                RegisterWorkSubscriberCallback(typeof(FileFetcherAddedLocalFileNoticeBroadcast), HandleAddedLocalFile);
                RegisterWorkSubscriberCallback(typeof(FileFetcherCacheFileAccessedBroadcast), HandleCacheFileAccessed);
                Initialize();
                autoDisposeFileFetcher = null;
            }
            finally
            {
                autoDisposeFileFetcher?.Dispose();
            }
        }
        private void HandleAddedLocalFile(GenericMessage obj)
        {
            var request = obj.ToFileFetcherAddedLocalFileNoticeBroadcast();
            _fileFetcher.AddedLocalFile(request.Path);
        }
        
        private void HandleCacheFileAccessed(GenericMessage obj)
        {
            var request = obj.ToFileFetcherCacheFileAccessedBroadcast();
            _fileFetcher.CacheFileAccessed(request.Path);
        }

        private void HandleDownloadFile(GenericMessage obj)
        {
            try
            {
                var request = obj.ToFileFetcherDownloadOrGetFileRequest();
                // Combines the requested id with the API key taken from the message header.
                var fileId = FileFetcherFileId.Create(request.FileId, obj.Header.ApiKey);

                // An existing copy is preferred, and a download happens only when none exists and
                // the request allows it. With DownloadIfNecessary false, a missing file yields a
                // not-found response instead of a download.
                var path = _fileFetcher.GetAlreadyDownloadedFile(fileId, request.Extension);
                if (string.IsNullOrEmpty(path) && request.DownloadIfNecessary)
                    path = _fileFetcher.DownloadOrGetFile(fileId, request.Extension);

                // A null or empty path from either lookup means the file was not found.
                bool notFound = string.IsNullOrEmpty(path);
                var response = new FileFetcherDownloadOrGetFileResponse(obj, notFound, path);
                PublishResponse(response);
            }
            catch (SkylineException skyException)
            {
                // Only SkylineException is turned into an error response; other exceptions
                // propagate out of the handler.
                TraceLogger.Error(skyException.Error);
                var response = new FileFetcherDownloadOrGetFileResponse(obj, skyException.Error);
                PublishResponse(response);
            }
        }

        private static ManagedServiceBuilder GetServiceBuilder( )
        {
            string instanceName = GetUniqueInstanceName( );
            _configurationName = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.ServiceGroupName);

            // The work subscriber's name combines the service name with the service group read
            // from the environment, and the instance subscriber appends the instance name to that.
            // Instances in one group thus share the work subscriber name, while their instance
            // subscriber names differ by instance name.
            string configurationAndInstance = GetFullName(Name, _configurationName);
            string fullnameSubscriber = GetFullName(configurationAndInstance, instanceName);

            return new ManagedServiceBuilder(Name)
            {
                InstanceName = instanceName,
                InstanceSubscriberBuilder = new MessageSubscriberBuilder(fullnameSubscriber)
                {
                    NumberOfAmqpConsumers = NumInstanceConsumers,
                    CreateAuthHandler = traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider)
                },
                WorkSubscriberBuilder = new MessageSubscriberBuilder(configurationAndInstance)
                {
                    NumberOfAmqpConsumers = NumWorkConsumers,
                    CreateAuthHandler = traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider)
                },
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string>() { Name, "TDMReader" }
            };
        }
        
        /// <inheritdoc/>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var error = base.TrySetConfiguration(sections);
            
            // The fetcher receives the sections only when the base returned no error, and it
            // applies them under the group name captured at startup.
            error ??= _fileFetcher.TrySetConfiguration(sections, _configurationName);
            
            return error;
        }
        private bool _disposed;

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // The guard makes repeated Dispose calls harmless, so base.Dispose runs once. The
            // server is released only when disposing is true.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _fileFetcher?.Dispose();
            }

            _disposed = true;

            base.Dispose(disposing);
        }
    }
}
