/*
 * Fetches files by id into a local cache folder, either by copying them from a server path that
 * the file service reports or, when that fails or ForceAmqp is set, by receiving them as packets
 * over the message bus. FileFetcherServer runs concurrent requests for the same id and extension
 * through one shared ref-counted FileStatus: the first caller downloads and later callers wait on
 * it, then reuse the cached file. FileIngestionService turns bus messages into callbacks on the
 * server, which append packets to a temp file and signal the AmqpRequestStatus registered under a
 * lock. Both download paths write a temp file and then move it into place, reporting it to a
 * LocalFileCacheCleaner when cleanup is configured, whose background thread trims the cache once
 * the tracked size passes a maximum.
 */
#define CODE_ANALYSIS
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.FileFetcherUtilities;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.CommonMessageBusDefinitions;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace NationalInstruments.Skyline.FileFetcher
{
    /// <summary>
    /// Hands out local paths for file ids by combining a cache lookup, a per-file access check and
    /// a deduplicated download, and also acts as the callback that receives bus packets,
    /// completions and delete broadcasts.
    /// </summary>
    public class FileFetcherServer : FileFetcherShared, IFileFetcher, IDisposable, IFileServiceCallback
    {
        /// <summary>
        /// Maps a file id to the bus download currently waiting for it; it is keyed by id alone,
        /// not by extension, and is only read or changed while holding _lockObj.
        /// </summary>
        private Dictionary<string, AmqpRequestStatus> _currentlyActiveDownloads;
        private ITraceLogger _traceLogger;
        private TracePoint _tracePoint;
        private LocalFileCacheCleaner _localFileCacheCleaner;
        private int _timeoutMs;
        /// <summary>
        /// Decides whether TrySetConfiguration builds a LocalFileCacheCleaner; without one,
        /// AddedLocalFile does nothing.
        /// </summary>
        private readonly bool _startBackgroundCleanup;
        private IFileService _fileService;
        /// <summary>
        /// When true, DownloadFile skips the direct server-path copy and always receives the file
        /// over the bus.
        /// </summary>
        public bool ForceAmqp { get; set; }
        public IFileAccessTracker FileAccessTracker { get; private set; }
        /// <summary>
        /// Guards only _currentlyActiveDownloads, which is touched both by download calls and by
        /// incoming message callbacks.
        /// </summary>
        private object _lockObj = new object();

        /// <summary>
        /// A null fileService is replaced by a bus-backed FileIngestionService that calls back into
        /// this object, and a null tracker by a folder-based tracker over the given backing.
        /// </summary>
        public FileFetcherServer(MessageService service, ITraceLogger traceLogger, int timeoutMS, bool startBackgroundCleanup, IFileService fileService, IFileAccessTracker fileAccessTracker, IFileFetcherBacking backing) : base(service, traceLogger, backing, timeoutMS)
        {
            _timeoutMs = timeoutMS;
            _startBackgroundCleanup = startBackgroundCleanup;
            MessageService = service;
            _traceLogger = traceLogger;
            _tracePoint = _traceLogger.MakeTracePoint("FileFetcherDebugging");
            _fileService = fileService;
            FileAccessTracker = fileAccessTracker;

            // Created before the default file service is built, because that service registers
            // callbacks that look entries up here.
            _currentlyActiveDownloads = new Dictionary<string, AmqpRequestStatus>();
            if (_fileService == null)
            {
                // Relies on MessageService having been assigned above; the service subscribes
                // immediately, so callbacks can reach this object from here on.
                _fileService = new FileIngestionService(this.MessageService, _timeoutMs, this, this.MessageService.Subscriber);
            }

            if (fileAccessTracker == null)
            {
                FileAccessTracker = new FileAccessTrackerFolders(traceLogger, backing);
            }
        }

        /// <summary>
        /// Reads the TDMReader section, hands it to the access tracker and, if background cleanup
        /// is enabled, replaces the cache cleaner with one configured from that section. Returns
        /// null on success or the tracker's error.
        /// </summary>
        public override Error TrySetConfiguration(List<SectionKeyValues> sections, string configurationName)
        {
            base.TrySetConfiguration(sections, configurationName);

            var tdm = ConfigurationManagerService.GetSection(sections, "TDMReader");
            var result = FileAccessTracker.TrySetConfiguration(tdm);
            // A tracker error is returned before the cleaner is touched, so a cleaner from an
            // earlier call keeps running with its old settings.
            if (!ReferenceEquals(result, null))
            {
                return result;
            }

            if (_startBackgroundCleanup)
            {
                // Disposing first stops the previous cleaner's thread, so repeated configuration
                // never leaves two cleanup loops running.
                _localFileCacheCleaner?.Dispose();
                _localFileCacheCleaner = new LocalFileCacheCleaner(_traceLogger, this.FileAccessTracker, this);

                // Each lookup falls back to the cleaner's current value, so a missing key keeps
                // the defaults, for example 10 GB maximum and 8 GB stop size.
                _localFileCacheCleaner.MaxGigabytes = ConfigurationManagerService.GetValue(
                    tdm,
                    "LocalFileCache.MaxCacheSizeGb", _localFileCacheCleaner.MaxGigabytes);
                _localFileCacheCleaner.StopDeletingGigabytes = ConfigurationManagerService.GetValue(
                    tdm,
                    "LocalFileCache.StopDeletingCacheSizeGb", _localFileCacheCleaner.StopDeletingGigabytes);
                _localFileCacheCleaner.HoursPriorToWhichDoNotDeleteFromCache = ConfigurationManagerService.GetValue(
                    tdm,
                    "LocalFileCache.NewestFileToCleanHours", _localFileCacheCleaner.HoursPriorToWhichDoNotDeleteFromCache);

                _localFileCacheCleaner.HourIntervalCacheCleanup = ConfigurationManagerService.GetValue(
                    tdm,
                    "LocalFileCache.HourIntervalCacheCleanup", _localFileCacheCleaner.HourIntervalCacheCleanup);

                // Starts the background thread on first use and signals it, so a cleanup pass runs
                // soon after configuration instead of after the full interval.
                _localFileCacheCleaner?.Cleanup();
            }

            return null;
        }

        public void ReceiveDeleted(FileDeletedBroadcast message)
        {
            // The cached copy is identified by the broadcast's metadata id together with the API
            // key from its header.
            this.FileDeleted(FileFetcherFileId.Create(message.Metadata.Id, message.Header.ApiKey));
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I want protection against exceptions")]
        private void FileDeleted(FileFetcherFileId fileId)
        {
            // An empty extension gives the base cached name; the "name*" pattern below then
            // matches every file in that folder whose name starts with it, covering copies stored
            // under any extension.
            string localPath = this.GetDownloadedLocalFileWithDesiredExtension(fileId.FileId, string.Empty);
            try
            {
                var files = Directory.GetFiles(Path.GetDirectoryName(localPath), Path.GetFileName(localPath) + "*");
                foreach (var file in files)
                {
                    this.DeleteFileLogFailure(file);
                }
            }
            catch (Exception ex)
            {
                // Enumeration failures, such as a missing folder, are only logged; failures on
                // single files are logged by DeleteFileLogFailure.
                _traceLogger.Log(_tracePoint, "Failed to enumerate folder to delete locally cached file: " + localPath + ", exception: " + ex.ToString());
            }
        }

        private MessageService MessageService { get; set; }

        /// <summary>
        /// Returns the registered bus status or null; the entry is removed only when it exists and
        /// delete is true, so a lookup-only call never changes the dictionary.
        /// </summary>
        private AmqpRequestStatus LookupOrRemoveRequestStatus(string fileId, bool delete)
        {
            lock (_lockObj)
            {
                AmqpRequestStatus requestStatus;
                if (_currentlyActiveDownloads.TryGetValue(fileId, out requestStatus) && delete)
                {
                    _currentlyActiveDownloads.Remove(fileId);
                }
                return requestStatus;
            }
        }
        /// <summary>
        /// Removing the entry before Trigger means a repeated completion for the same id finds
        /// nothing, so the semaphore is released at most once; an unknown id, for example after a
        /// timeout, is ignored.
        /// </summary>
        public void ReceiveComplete(FileReceiveCompleteRoutedMessage message)
        {
            AmqpRequestStatus requestStatus = LookupOrRemoveRequestStatus(message.Id, delete: true);
            if (requestStatus != null)
            {
                requestStatus.UpdateProgress();
                requestStatus.Success = !message.HasError;
                requestStatus.Trigger();
            }
        }

        /// <summary>
        /// Packet 0 creates or truncates the temp file and every later packet appends, so packets
        /// must arrive in order. The bytes are written even when no status is registered, and each
        /// packet bumps progress so the waiter's five-second polls do not time out.
        /// </summary>
        public void ReceivePacket(FileReceivePacketRoutedMessage message)
        {
            FileMode fileMode = (message.PacketNumber == 0) ? FileMode.Create : FileMode.Append;
            using (var fileStream = File.Open(GetTemporaryFileNameDuringDownload(message.Id), fileMode))
            {
                fileStream.Write(message.Body, 0, message.Body.Length);
                fileStream.Flush();
            }
            AmqpRequestStatus requestStatus = LookupOrRemoveRequestStatus(message.Id, delete: false);
            if (requestStatus != null)
            {
                requestStatus.UpdateProgress();
            }
        }

        /// <summary>
        /// Returns the cached path only when the file exists, the file service allows access and
        /// the tracker records the access; otherwise null. The access check runs on every cache
        /// hit.
        /// </summary>
        public string GetAlreadyDownloadedFile(FileFetcherFileId fileId, string desiredExtension)
        {
            var path = GetDownloadedLocalFileWithDesiredExtension(fileId.FileId, desiredExtension);
            if (File.Exists(path))
            {
                if (this._fileService.IsFileAccessAllowed(fileId)
                    && this.FileAccessTracker.TryAccessFile(path, DateTime.UtcNow))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// The factory runs only for the caller that creates the shared item, which is how
        /// firstRequest is detected. A lambda cannot capture an out parameter, hence the local
        /// copy. Keys join id and extension, e.g. "abc" and ".tdms" give "abc.tdms".
        /// </summary>
        private static IRefCountedDisposable<FileStatus> GetOrCreateRequestStatus(
            FileFetcherFileId fileId,
            string extension,
            out bool firstRequest)
        {
            firstRequest = false;
            bool firstRequestInternal = false;
            var item = DictionaryOfRefCountedDisposableItems<FileStatus>.GetOrCreateItem(
                FileStatus.BuildKey(fileId.FileId, extension), false,
                () =>
                {
                    var value = new FileStatus(fileId.FileId, extension);
                    firstRequestInternal = true;
                    return value;
                });

            firstRequest = firstRequestInternal;
            return item;
        }

        /// <summary>
        /// A cache hit returns at once; anything else, including a denied access check, goes
        /// through the deduplicated download.
        /// </summary>
        public string DownloadOrGetFile(FileFetcherFileId fileId, string desiredExtension)
        {
            var localFile = this.GetAlreadyDownloadedFile(fileId, desiredExtension);

            if (!string.IsNullOrEmpty(localFile))
            {
                return localFile;
            }

            return DownloadFile(fileId, desiredExtension);
        }

        /// <summary>
        /// The first caller for an id and extension downloads while the others wait on the shared
        /// FileStatus and then read the cache. The finally block checks the shared outcome and then
        /// triggers and releases the status, so waiters wake after both success and failure.
        /// </summary>
        private string DownloadFile(FileFetcherFileId fileId, string desiredExtension)
        {
            IRefCountedDisposable<FileStatus> requestIfFirst = null;
            bool toThrow = false;
            try
            {
                bool firstRequest = false;
                requestIfFirst = GetOrCreateRequestStatus(fileId, desiredExtension, out firstRequest);
                FileStatus status = requestIfFirst.Item;

                // Passing null for progress reporting is deliberate; if the shared status shows no
                // progress for a whole five-second slice, TimedOut is set on it and ThrowIfError
                // throws DownloadTimedOut.
                if (!firstRequest)
                {
                    // This is how we wait for the other request
                    WaitForFileCheckProgress(status, status.Wait, null);
                    ThrowIfError(status);

                    // It is now completed--we are done
                    var alreadyDownloaded = this.GetAlreadyDownloadedFile(fileId, desiredExtension);
                    if (!string.IsNullOrEmpty(alreadyDownloaded))
                    {
                        return alreadyDownloaded;
                    }
                    else
                    {
                        // ThrowFileError always throws, so a waiter never goes on to start a
                        // second download.
                        ThrowFileError(fileId);
                    }
                }

                if (this.ForceAmqp)
                {
                    return DownloadFileUsingAmqp(fileId, desiredExtension, status);
                }
                else
                {
                    try
                    {
                        // Any exception from the direct copy falls back to the bus, passing the
                        // same status so that bus packets also count as progress for waiters.
                        var file = CopyFileLocallyDirectlyFromFileService(fileId, desiredExtension);
                        status.Success = true;
                        return file;
                    }
                    catch (Exception)
                    {
                        // if failed use AMQP
                        return DownloadFileUsingAmqp(fileId, desiredExtension, status);
                    }
                }

            }
            catch (SkylineException)
            {
                // Marks an exception already in flight so the finally block does not throw a
                // second one that would replace it.
                toThrow = true;
                throw;
            }
            finally
            {
                try
                {
                    if (!toThrow)
                    {
                        // After a successful path Success is true and nothing is thrown; if
                        // another exception type escapes while Success is still false, the
                        // SkylineException thrown here replaces it. requestIfFirst is null when
                        // the status could not be obtained.
                        ThrowIfError(requestIfFirst?.Item);
                    }
                }
                finally
                {
                    if (requestIfFirst != null)
                    {
                        // The manual-reset event stays set, so every waiter, current or arriving
                        // later, is released; Release then drops this caller's reference.
                        requestIfFirst.Item?.Trigger();
                        requestIfFirst.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Asks the file service for the server path, copies it to a GUID-named temp file so
        /// parallel copies never share a name, and moves that into the cache. IOExceptions become
        /// DownloadFailed; other exceptions propagate, and DownloadFile turns them into a bus
        /// download.
        /// </summary>
        private string CopyFileLocallyDirectlyFromFileService(FileFetcherFileId fileId, string desiredExtension)
        {
            var sourceFileWithPath = this._fileService.FileGetServerPathRequest(fileId);
            var tempDestination = GetTemporaryFileNameDuringDownload(Guid.NewGuid().ToString());

            var destinationFile = GetDownloadedLocalFileWithDesiredExtension(fileId.FileId, desiredExtension);

            try
            {
                // Copy file to a temp file
                FileInfo sourceInfo = new FileInfo(sourceFileWithPath);
                CopyFileAllowingDeleteOfSource(sourceFileWithPath, tempDestination);
                // Atomically move the file to the output destination
                if (!MoveTempFileToDestinationOrVerifyDestination(destinationFile, tempDestination))
                {
                    ThrowFileError(fileId);
                }

                // The source length is reported to the cleaner, which may start a cleanup if the
                // tracked total now exceeds the maximum.
                AddedLocalFile(destinationFile, sourceInfo.Length);
            }
            catch (IOException)
            {
                // Only the temp copy is removed; an existing destination file is left untouched.
                DeleteFile(tempDestination);
                ThrowFileError(fileId);
            }

            return destinationFile;
        }

        /// <summary>
        /// Files reach the tracker only through the cleaner, so this does nothing when no cleaner
        /// has been configured.
        /// </summary>
        public void AddedLocalFile(string path, long size)
        {
            _localFileCacheCleaner?.AddFile(path, size);
        }

        /// <summary>
        /// Reads the size from disk; FileInfo.Length throws FileNotFoundException if the file is
        /// missing.
        /// </summary>
        public void AddedLocalFile(string path)
        {
            FileInfo info = new FileInfo(path);
            this.AddedLocalFile(path, info?.Length ?? 0);
        }

        public void CacheFileAccessed(string path)
        {
            // Records the access time in UTC; the tracker's result is ignored.
            this.FileAccessTracker.TryAccessFile(path, DateTime.UtcNow);
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "srcFile and destFile are disposed only once. This warning is not easy to make disappear.")]

        private static void CopyFileAllowingDeleteOfSource(string source, string destination)
        {
            File.Delete(destination);
            const int MB1 = 1024 * 1024;
            var buffer = new byte[MB1];
            var encoding = System.Text.Encoding.UTF8;
            using (var srcFile = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, MB1))
            using (var src = new BinaryReader(srcFile, encoding, leaveOpen: true))
            using (var destFile = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, MB1))
            using (var dest = new BinaryWriter(destFile, encoding, leaveOpen: true))
            {
                while (true)
                {
                    var count = src.Read(buffer, 0, MB1);
                    if (count == 0)
                    {
                        break;
                    }
                    dest.Write(buffer, 0, count);
                }
            }
        }

        /// <summary>
        /// Returns true when the handle is signaled. Otherwise it checks progress every five
        /// seconds, forwarding it to reportProgress; a slice with no progress sets TimedOut and
        /// returns false. Packets at 1 s and 3 s then nothing keep the first slice alive and time
        /// out at 10 s.
        /// </summary>
        private bool WaitForFileCheckProgress(StatusBase requestStatus, System.Threading.WaitHandle wait, StatusBase reportProgress)
        {
            int progressCount = 0;
            requestStatus.HasLocalProgressOccurred(ref progressCount);

            while (true)
            {
                if (wait.WaitOne(5000))
                {
                    return true;
                }

                if (requestStatus.HasLocalProgressOccurred(ref progressCount))
                {
                    reportProgress?.UpdateProgress();
                }
                else
                {
                    requestStatus.TimedOut = true;
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Registers the status before sending the receive request so completion messages can find
        /// it, waits while forwarding progress to the shared FileStatus, then moves the temp file
        /// into the cache and marks success.
        /// </summary>
        private string DownloadFileUsingAmqp(FileFetcherFileId fileId, string desiredExtension, FileStatus fileStatus)
        {
            string temporaryDownloadLocation;
            using (var asyncRequestStatus = new AmqpRequestStatus(fileId.FileId))
            {
                temporaryDownloadLocation = string.Empty;
                try
                {
                    lock (_lockObj)
                    {
                        _currentlyActiveDownloads.Add(fileId.FileId, asyncRequestStatus);
                    }

                    temporaryDownloadLocation = this._fileService.ReceiveFile(fileId);

                    WaitForFileCheckProgress(asyncRequestStatus, asyncRequestStatus.Wait, fileStatus);
                    // Throws DownloadTimedOut if packets stopped, or DownloadFailed if the
                    // completion reported an error.
                    ThrowIfError(asyncRequestStatus);
                }
                catch
                {
                    // A temp file is deleted only once ReceiveFile has returned; if the request
                    // itself threw, nothing was received and nothing is deleted.
                    if (!string.IsNullOrEmpty(temporaryDownloadLocation))
                    {
                        DeleteFileLogFailure(GetTemporaryFileNameDuringDownload(fileId.FileId));
                    }

                    throw;
                }
                finally
                {
                    // Always removes the entry, so completions arriving after a timeout or failure
                    // are ignored and do not touch the semaphore disposed by the using block.
                    LookupOrRemoveRequestStatus(fileId.FileId, delete: true);
                }
            }

            // Runs after the using block, so the semaphore is already disposed when the file is
            // moved.
            var destinationFile = MoveTempFile(fileId, desiredExtension);
            AddedLocalFile(destinationFile);
            fileStatus.Success = true;
            return destinationFile;
        }

        /// <summary>
        /// A null status is ignored. TimedOut is checked before Success, so a timed-out request
        /// reports DownloadTimedOut rather than DownloadFailed; both are logged.
        /// </summary>
        private void ThrowIfError(StatusBase requestStatus)
        {
            if (requestStatus != null)
            {
                var fileId = requestStatus.FileId;

                if (requestStatus.TimedOut)
                {
                    _traceLogger.Log(_tracePoint, "Didn't get file. Timed out getting: " + fileId);
                    throw new SkylineException(new Error(FileFetcherErrorCodes.DownloadTimedOut, fileId));
                }
                else if (!requestStatus.Success)
                {
                    ThrowFileError(requestStatus.FileId);
                }
            }
        }

        /// <summary>
        /// Always throws after logging, which callers rely on to end their control flow.
        /// </summary>
        private void ThrowFileError(string fileId)
        {
            _traceLogger.Log(_tracePoint, "didn't get complete notification: " + fileId);
            throw new SkylineException(new Error(FileFetcherErrorCodes.DownloadFailed, fileId));
        }

        private void ThrowFileError(FileFetcherFileId fileId)
        {
            ThrowFileError(fileId.FileId);
        }

        /// <summary>
        /// Failed deletes are logged rather than thrown, so cleanup after errors never masks the
        /// original exception.
        /// </summary>
        private void DeleteFileLogFailure(string filePath)
        {
            if (!DeleteFile(filePath))
            {
                _traceLogger.Log(_tracePoint, "Failed to delete: " + filePath);
            }
        }

        /// <summary>
        /// Moves the temp file named after the file id into the cache location, throwing
        /// DownloadFailed when the move fails and the destination cannot be verified.
        /// </summary>
        private string MoveTempFile(FileFetcherFileId fileId, string desiredExtension)
        {
            var destinationFile = GetDownloadedLocalFileWithDesiredExtension(fileId.FileId, desiredExtension);
            var sourceFile = GetTemporaryFileNameDuringDownload(fileId.FileId);
            // Atomically move the download file to the output destination
            if (!MoveTempFileToDestinationOrVerifyDestination(destinationFile, sourceFile))
            {
                throw new SkylineException(new Error(FileFetcherErrorCodes.DownloadFailed, fileId.FileId));
            }

            return destinationFile;
        }

        /// <summary>
        /// Rejects any name that resolves outside the cache folder, throwing DownloadFailed; an
        /// empty cache path means the current directory. With cache C:\cache, "abc" gives
        /// C:\cache\abc, but "..\x" resolves to C:\x and is rejected. The appended separator also
        /// keeps C:\cache2 from matching.
        /// </summary>
        private string GetTemporaryFileNameDuringDownload(string receiveId)
        {
            var cachePath = this.FileAccessTracker.Backing.CachePath;
            var path = Path.Combine(cachePath, receiveId);
            var baseFolder = string.IsNullOrEmpty(cachePath) ? Directory.GetCurrentDirectory() : Path.GetFullPath(cachePath);
            baseFolder = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new SkylineException(new Error(FileFetcherErrorCodes.DownloadFailed, receiveId));
            }
            return path;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Stops the cache cleaner's thread if one was created.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(this._localFileCacheCleaner != null)
            {
                this._localFileCacheCleaner.Dispose();
            }
        }
    }

    /// <summary>
    /// Implements the file service over the message bus: it forwards three incoming message types
    /// to the callback and sends synchronous requests, each limited by the configured timeout.
    /// </summary>
    public class FileIngestionService : IFileService
    {
        /// <summary>
        /// Ids of any other length skip the ownership query in IsFileAccessAllowed.
        /// </summary>
        private const int FileIngestionIdLength = 24;
        private int _timeoutMs;
        private MessageService _messageService;
        private IFileServiceCallback _callback;

        public FileIngestionService(MessageService messageService, int timeoutMs, IFileServiceCallback callback, MessageSubscriber subscriber)
        {
            _timeoutMs = timeoutMs;
            _messageService = messageService;
            _callback = callback;
            // Subscribing in the constructor means messages can arrive immediately, so the
            // callback must already be ready.
            this.Subscribe(subscriber);
        }

        private void Subscribe(MessageSubscriber instanceSubscriber)
        {
            instanceSubscriber.RegisterMessageNameCallback("FileReceivePacketRoutedMessage", this.ReceivePacket);
            instanceSubscriber.RegisterMessageNameCallback("FileReceiveCompleteRoutedMessage", this.ReceiveComplete);
            instanceSubscriber.RegisterMessageNameCallback("FileDeletedBroadcast", this.ReceiveFileDeleted);
        }
        /// <summary>
        /// The packet is written through the callback before any acknowledgment is published, so an
        /// acknowledgment always follows the local write.
        /// </summary>
        private void ReceivePacket(GenericMessage genericMessage)
        {
            var receivePacket = genericMessage.ToFileReceivePacketRoutedMessage();
            _callback.ReceivePacket(receivePacket);
            if (receivePacket.SendAcknowledgment)
            {
                _messageService.PublishRoutedMessage(new FileReceivePacketAcknowledgmentRoutedMessage(receivePacket, receivePacket.ReceiveId, false), true);
            }
        }
        private void ReceiveFileDeleted(GenericMessage genericMessage)
        {
            var received = genericMessage.ToFileDeletedBroadcast();
            this._callback.ReceiveDeleted(received);
        }
        private void ReceiveComplete(GenericMessage genericMessage)
        {
            var receiveComplete = genericMessage.ToFileReceiveCompleteRoutedMessage();
            _callback.ReceiveComplete(receiveComplete);
        }

        /// <summary>
        /// The API key goes in the request header; errors and missing replies are thrown by
        /// PublishSynchronousMessage.
        /// </summary>
        public string FileGetServerPathRequest(FileFetcherFileId fileId)
        {
            FileGetServerPathRequest request = new FileGetServerPathRequest(fileId.FileId);
            request.Header.ApiKey = fileId.ApiKey;
            var result = this.PublishSynchronousMessage(request);
            return result.ToFileGetServerPathResponse().Path;
        }

        /// <summary>
        /// Starts a bus transfer and returns the receive id from the response; the packets then
        /// arrive through ReceivePacket.
        /// </summary>
        public string ReceiveFile(FileFetcherFileId fileId)
        {
            FileReceiveRequest request = new FileReceiveRequest(fileId.FileId, 1024 * 1024);
            request.Header.ApiKey = fileId.ApiKey;
            var response = this.PublishSynchronousMessage(request);
            return response.ToFileReceiveResponse().ReceiveId;
        }

        /// <summary>
        /// Returns true without a query for ids of the wrong length. Otherwise the result decides:
        /// Unauthorized gives false, any other error or a missing reply throws, and success gives
        /// true only when the query finds at least one file.
        /// </summary>
        public bool IsFileAccessAllowed(FileFetcherFileId fileId)
        {
            // this is a way to determine if the user owns the file, by looking it up on File Ingestion 
            // The general version of this is a general atomic file reference that can be used
            // to discern if a user has the right to access it
            if (fileId.FileId.Length != FileIngestionIdLength)
            {
                // It is likely that this isn't an FI file, so instead of crashing, treat it as accessible - maybe mocked file id or legacy or something
                return true;
            }
            var request = new FileQueryAvailableFilesRequest(
                id: new StringQueryEntry { Operation = QueryOperator.Equal, Value = fileId.FileId },
                operationId: null,
                creator: null,
                fileSize: null,
                packetIndex: null,
                creationTimeStampUtc: null,
                extraProperties: null,
                limit: 0,
                start: 1 /* start with one because zero causes the filter to not work */);

            request.Header.ApiKey = fileId.ApiKey;
            // Calls the message service directly instead of the helper so that an Unauthorized
            // error can become false instead of an exception.
            var result = this._messageService.PublishSynchronousMessage(request, _timeoutMs);
            if (result == null)
            {
                throw new SkylineException(new Error(FileFetcherErrorCodes.FileServiceFailed));
            }
            else if (result.HasError)
            {
                // if unauthorized, the file just doesn't exist, otherwise throw error
                if (result.Error.Code.Equals(WebServicesErrorCodes.Unauthorized))
                {
                    return false;
                }
                throw new SkylineException(result.Error);
            }
            else
            {
                var fileMeta = result.ToFileQueryAvailableFilesResponse();
                return fileMeta.TotalCount > 0;
            }
        }

        /// <summary>
        /// Turns a missing reply into FileServiceFailed and a reply error into a SkylineException
        /// carrying that error; only successful replies are returned.
        /// </summary>
        private GenericMessage PublishSynchronousMessage(RequestMessage message)
        {
            var result = this._messageService.PublishSynchronousMessage(message, this._timeoutMs);
            if (result == null)
            {
                throw new SkylineException(new Error(FileFetcherErrorCodes.FileServiceFailed));
            }
            else if (result.HasError)
            {
                throw new SkylineException(result.Error);
            }
            return result;
        }

    }

    /// <summary>
    /// Shared status for every concurrent request for one id and extension; its manual-reset event
    /// stays signaled once triggered.
    /// </summary>
    public class FileStatus : StatusBase, IHasKey
    {
        public string Key { get; private set; }
        /// <summary>
        /// Starts unsignaled; waiters block until the downloading caller calls Trigger.
        /// </summary>
        System.Threading.ManualResetEvent _event = new System.Threading.ManualResetEvent(false);
        public FileStatus(string fileId, string extension)
            : base(fileId)
        {
            this.Wait = _event;
            this.Key = FileStatus.BuildKey(fileId, extension);
        }
        public static string BuildKey(string fileId, string extension)
        {
            return fileId + extension;
        }
        /// <summary>
        /// Safe to call more than once, since setting an already set event has no further effect.
        /// </summary>
        public override void Trigger()
        {
            _event.Set();
        }
    }

    /// <summary>
    /// Runs cleanup passes on a background thread when signaled or when the interval elapses.
    /// Defaults are a 10 GB trigger, an 8 GB stop size, a 15-minute grace period and a 4-hour
    /// interval.
    /// </summary>
    public class LocalFileCacheCleaner : IDisposable
    {
        public static readonly double OneGig = Math.Pow(1024, 3);
        public double MaxGigabytes { get; set; } = 10;
        public double StopDeletingGigabytes { get; set; } = 8;
        /// <summary>
        /// Fifteen minutes expressed as 0.25 hours; files accessed more recently than this are not
        /// deleted.
        /// </summary>
        public double HoursPriorToWhichDoNotDeleteFromCache { get; set; } = new TimeSpan(hours: 0, minutes: 15, seconds: 0).TotalHours;
        public double HourIntervalCacheCleanup { get; set; } = 4;
        System.Threading.Thread _thread;
        bool _shutdown;
        /// <summary>
        /// Auto-reset, so each Set allows one loop pass, and several Sets before the loop waits
        /// collapse into a single pass.
        /// </summary>
        System.Threading.AutoResetEvent _event = new System.Threading.AutoResetEvent(false);

        ITraceLogger _traceLogger;
        TracePoint _tracePoint;
        IFileAccessTracker _fileTracker;
        IFileFetcher _fileFetcher;

        public LocalFileCacheCleaner(ITraceLogger traceLogger, IFileAccessTracker fileTracker, IFileFetcher fileFetcher)
        {
            _traceLogger = traceLogger;
            if (!object.ReferenceEquals(_traceLogger, null))
            {
                _tracePoint = _traceLogger.MakeTracePoint("LocalFileCacheCleaner");
            }
            _fileFetcher = fileFetcher;
            _fileTracker = fileTracker;
        }

        /// <summary>
        /// Starts the thread lazily under a lock so only one is ever created, then signals it; the
        /// pass runs on that thread, not the caller's.
        /// </summary>
        public void Cleanup()
        {
            lock (this)
            {
                if (_thread == null)
                {
                    _thread = new System.Threading.Thread(this.BackgroundCleanupLoop);
                    _thread.Start();
                }
            }
            _traceLogger.Log(_tracePoint, "Initiating background local file cache cleanup on: " + _fileTracker.Backing.CachePath);
            _event.Set();
        }

        /// <summary>
        /// Shutdown is checked again after waking, so the signal from Dispose exits without a
        /// cleanup pass. The interval is converted to milliseconds, e.g. 4 hours gives 14,400,000;
        /// Convert.ToInt32 throws OverflowException above about 596 hours.
        /// </summary>
        private void BackgroundCleanupLoop()
        {
            while (!_shutdown)
            {
                _event.WaitOne(Convert.ToInt32(HourIntervalCacheCleanup * 60 * 60 * 1000));

                if (this._shutdown)
                {
                    break;
                }

                this.DoBackgroundCleanup();
            }
        }
        /// <summary>
        /// Cutoff time: with 0.25 hours it is now minus 15 minutes, and only files last accessed
        /// before it may be deleted.
        /// </summary>
        public DateTime GetOldDateUtcFromNow()
        {
            return DateTime.UtcNow.AddHours(-this.HoursPriorToWhichDoNotDeleteFromCache);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I want protection against exceptions")]
        internal void DoBackgroundCleanup()
        {
            try
            {
                _traceLogger.Log(_tracePoint, "Starting local file cache cleanup in background on: " + _fileTracker.Backing.CachePath);
                var newestAccessedTime = GetOldDateUtcFromNow();
                long highThresholdBytes = (long)(this.MaxGigabytes * OneGig);
                long lowThresholdBytes = (long)(this.StopDeletingGigabytes * OneGig);
                _fileTracker.DeleteItemsToThreshold(newestAccessedTime, highThresholdBytes, lowThresholdBytes);
            }
            catch (Exception ex)
            {
                _traceLogger.Error("Cache cleanup failure: " + ex.ToString());
            }
        }

        /// <summary>
        /// Records the file and, if the tracked total now exceeds the maximum, signals a cleanup
        /// pass without waiting for it.
        /// </summary>
        public void AddFile(string file, long size)
        {
            _fileTracker.AddFile(file, size);
            if (_fileTracker.TotalSize() > this.MaxGigabytes * OneGig)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Sets the shutdown flag and wakes the loop, gives it up to one second to exit before
        /// calling Abort, and disposes the event last.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _shutdown = true;
            _event.Set();
            if(_thread != null)
            {
                _thread.Join(1000);
            }
            if (_thread != null)
            {
                _thread.Abort();
            }

            _event.Dispose();
        }
    }

    /// <summary>
    /// Bus download status whose semaphore starts at zero with a maximum of one; a second Release
    /// would throw SemaphoreFullException, which ReceiveComplete avoids by removing the entry
    /// before it triggers.
    /// </summary>
    public class AmqpRequestStatus : StatusBase
    {
        System.Threading.Semaphore _semaphore = new System.Threading.Semaphore(0, 1);
        public AmqpRequestStatus(string fileId) : base(fileId)
        {
            this.Wait = _semaphore;
        }

        public override void Trigger()
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Holds the wait handle, outcome flags and progress counter shared between the download code
    /// and the message callbacks; disposing it disposes the handle.
    /// </summary>
    public abstract class StatusBase : IDisposable
    {
        public abstract void Trigger();
        public System.Threading.WaitHandle Wait { get; protected set; }
        public string FileId { get; protected set; }
        public bool Success { get; set; }
        public bool TimedOut { get; set; }

        /// <summary>
        /// Increased atomically by UpdateProgress and read without a lock by the waiting thread.
        /// </summary>
        private int _progressCount = 0;
        public int ProgressOccurred { get { return _progressCount; } }

        protected StatusBase(string fileId)
        {
            FileId = fileId;
        }
        public void UpdateProgress()
        {
            System.Threading.Interlocked.Increment(ref _progressCount);
        }
        /// <summary>
        /// Compares against the caller's snapshot and updates it: a snapshot of 3 with the counter
        /// at 5 returns true and becomes 5, and the next call with no new packets returns false.
        /// </summary>
        public bool HasLocalProgressOccurred(ref int progressCount)
        {
            if (_progressCount == progressCount)
            {
                return false;
            }
            else
            {
                progressCount = _progressCount;
                return true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Clears Wait after disposing it so a second Dispose does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(this.Wait != null)
            {
                this.Wait.Dispose();
            }
            this.Wait = null;
        }
    }

    /// <summary>
    /// Cache bookkeeping used by both the server and the cleaner: the cache location, recording
    /// files and accesses, and deleting down to a size threshold.
    /// </summary>
    public interface IFileAccessTracker
    {
        IFileFetcherBacking Backing { get; }
        void AddFile(string path, long size);
        bool TryAccessFile(string path, DateTime accessed);
        IEnumerable<FileSystemInfo> ListItemsToDelete(DateTime newestAccessedTime);
        void DeleteItemsToThreshold(DateTime newestAccessedTime, long highThresholdBytes, long lowThresholdBytes);
        bool TryDeleteItem(string cacheItemFolder, DateTime expectedAccessed, ref long bytesDeleted);
        Error TrySetConfiguration(Dictionary<string, string> section);
        long TotalSize();
    }

    /// <summary>
    /// Remote operations the server needs; a custom one can be passed to the server's constructor
    /// instead of the bus-backed default.
    /// </summary>
    public interface IFileService
    {
        string FileGetServerPathRequest(FileFetcherFileId fileId);
        string ReceiveFile(FileFetcherFileId fileId);
        bool IsFileAccessAllowed(FileFetcherFileId fileId);
    }
    /// <summary>
    /// Implemented by FileFetcherServer; FileIngestionService forwards converted bus messages to
    /// these methods.
    /// </summary>
    public interface IFileServiceCallback
    {
        void ReceivePacket(FileReceivePacketRoutedMessage message);
        void ReceiveComplete(FileReceiveCompleteRoutedMessage message);
        void ReceiveDeleted(FileDeletedBroadcast message);
    }
}
