/*
 * Decides which cached items to evict by their last-write time and deletes them until the cache
 * falls below a size threshold, while keeping a running byte total. AddFile grows the total as
 * files arrive; ListItemsToDelete scans the cache, measures its real size and reconciles the total
 * with it; DeleteItemsToThreshold consumes that listing and removes items. Reads stamp an item's
 * folder time through TryAccessFile. A '.willbedeleted' marker file next to a folder, written
 * under the same lock, lets a read and a deletion of the same item detect each other. The shared
 * state is the total, guarded by lock(this).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.FileFetcherUtilities;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.FileFetcher
{
    /// <summary>
    /// A file access tracker which uses the access time as specified in the file system backing
    /// </summary>
    public class FileAccessTrackerFolders : IFileAccessTracker
    {
        private readonly ITraceLogger _traceLogger;

        private readonly TracePoint _tracePoint;
        private readonly TracePoint _tracePointVerbose;
        private readonly IFileFetcherBacking _backing;

        /// <summary>
        /// Running estimate of the cache size in bytes: raised by AddFile, replaced by a measured
        /// or recomputed size in UpdateSize, and read by TotalSize; it is only touched under
        /// lock(this).
        /// </summary>
        private long _knownSize;

        /// <summary>
        /// Gets the backing object for lifetimes of files
        /// </summary>
        public IFileFetcherBacking Backing { get; private set; }

        /// <summary>
        /// Makes a new FileAccessTrackerFolders
        /// </summary>
        public FileAccessTrackerFolders(ITraceLogger traceLogger, IFileFetcherBacking backing)
        {
            _traceLogger = traceLogger;
            _backing = backing;
            _tracePoint = _traceLogger.MakeTracePoint("FileAccessTrackerFolders");
            _tracePointVerbose = _traceLogger.MakeTracePoint("FileAccessTrackerFoldersVerbose");
            Backing = backing;
        }

        /// <inheritdoc />
        public void AddFile(string path, long size)
        {
            long knownSize;
            // The total is copied inside the lock so the log line reports a consistent value
            // without logging while the lock is held.
            lock (this)
            {
                _knownSize += size;
                knownSize = _knownSize;
            }

            _traceLogger.Log(_tracePointVerbose, "Added '{0}', {1} bytes, total size: {2} bytes", path, size, knownSize);
        }

        /// <summary>
        /// A file's cache item is the folder that directly contains it; for a/b/c/file.dat this is
        /// a/b/c.
        /// </summary>
        private string GetFolderForCacheItem(string fileInCachedFolder)
        {
            return Path.GetDirectoryName(fileInCachedFolder);
        }

        /// <inheritdoc />
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public IEnumerable<FileSystemInfo> ListItemsToDelete(DateTime newestAccessedTime)
        {
            var filesToRemove = new List<FileInfo>();
            var oldItems = new List<DirectoryInfo>();
            // The cache is two levels deep: folders under CachePath group the cache items, and
            // each item is a folder one level lower. Loose files directly under CachePath are
            // treated separately as stray files.
            var cacheInfo = new DirectoryInfo(_backing.CachePath);

            long sizeAtStart;
            long sizeOnDiskInBytes = 0;

            DirectoryInfo[] grandparentFolders;
            lock (this)
            {
                // The total is snapshotted before the slow scan, so AddFile calls made during the
                // scan show up later as the difference between the total and this snapshot.
                sizeAtStart = _knownSize;
                grandparentFolders = cacheInfo.GetDirectories();
            }

            _traceLogger.Log(_tracePointVerbose, "DeleteItemsToThreshold: '{0}', estimated known size: {1}", newestAccessedTime.ToString(), sizeAtStart);

            foreach (var grandparentFolder in grandparentFolders)
            {
                DirectoryInfo[] folders;
                lock (this)
                {
                    folders = grandparentFolder.GetDirectories();
                }

                foreach (var cachedItem in folders)
                {
                    long cachedFolderSize = GetDirectorySize(cachedItem);
                    sizeOnDiskInBytes += cachedFolderSize;

                    // An item counts as old when its folder's last write time is at or before the
                    // cutoff. TryAccessFile moves that time forward on each read, so recently read
                    // items are kept.
                    var old = ItemIsOld(cachedItem, newestAccessedTime);
                    if (old)
                        oldItems.Add(cachedItem);

                    _traceLogger.Log(_tracePointVerbose, "Item: '{0}', size: {1}, old: {2}", cachedItem.FullName, cachedFolderSize, old);
                }
            }

            // Only top-level files are listed here; files inside item folders were already counted
            // by GetDirectorySize.
            foreach (var file in cacheInfo.EnumerateFiles("*"))
            {
                sizeOnDiskInBytes += file.Length;
                if (ItemIsOld(file, newestAccessedTime))
                {
                    filesToRemove.Add(file);
                    _traceLogger.Log(_tracePointVerbose, "Stray old file: '{0}', size: {1}", file.FullName, file.Length);
                }
            }

            // The estimate is reconciled with the measured disk size before anything is yielded. A
            // caller reading TotalSize after receiving the first item therefore sees the measured
            // figure plus any bytes added during the scan.
            var changeDuringDelete = UpdateSize(ref sizeAtStart, ref sizeOnDiskInBytes);
            _traceLogger.Log(_tracePoint, "Total actual cache size prior to clean: {0}, changed during clean: {1}", sizeAtStart, changeDuringDelete);

            // This is an iterator, so none of the scan above runs until the caller first asks for
            // an item. Stray files are offered first, then old folders.
            foreach (var fileToRemove in filesToRemove)
            {
                yield return fileToRemove;
            }

            // Oldest folders come first, so a caller that stops once enough space is freed removes
            // the least recently used items.
            oldItems.Sort((x, y) => x.LastWriteTimeUtc.CompareTo(y.LastWriteTimeUtc));
            foreach (var oldItemToRemove in oldItems)
            {
                yield return oldItemToRemove;
            }
        }
        
        /// <inheritdoc />
        public void DeleteItemsToThreshold(DateTime newestAccessedTime, long highThresholdBytes, long lowThresholdBytes)
        {
            // The size is read lazily, on the first item, after the iterator has finished its scan
            // and updated the total. If nothing is listed, the size is never read and nothing is
            // deleted.
            bool needToQueryEstimatedCacheSize = true;
            int cacheItemsCleaned = 0;
            long sizeAtStart = 0;
            long sizeOnDiskInBytes = 0;

            try
            {
                foreach (var item in ListItemsToDelete(newestAccessedTime))
                {
                    if (needToQueryEstimatedCacheSize)
                    {
                        needToQueryEstimatedCacheSize = false;
                        sizeOnDiskInBytes = TotalSize();
                        sizeAtStart = sizeOnDiskInBytes;

                        // Cleaning starts only once the cache has reached the high threshold, and
                        // then continues until the size drops below the low one. For example, with
                        // high 1000 and low 600, a 1100-byte cache is trimmed item by item until
                        // it is under 600, while a 900-byte cache is left untouched.
                        if (sizeOnDiskInBytes < highThresholdBytes)
                            return;
                    }

                    if (sizeOnDiskInBytes < lowThresholdBytes)
                        return;

                    var fileItem = item as FileInfo;
                    if (fileItem != null)
                    {
                        // delete it
                        var deleted = fileItem.FullName.DeleteFile();
                        if (deleted)
                        {
                            cacheItemsCleaned++;
                            sizeOnDiskInBytes -= fileItem.Length;
                        }

                        continue;
                    }

                    // Any item that is not a file is a folder from the listing. Its listed
                    // last-write time is passed on so that the deletion is abandoned if the item
                    // was read since it was listed.
                    var folderItem = item as DirectoryInfo;
                    _traceLogger.Log(_tracePointVerbose, "Trying to delete: '{0}', expected age: '{1}'", folderItem.FullName, folderItem.LastWriteTimeUtc );
                    long bytesDeleted = 0;
                    if (TryDeleteItem(folderItem.FullName, folderItem.LastWriteTimeUtc, ref bytesDeleted))
                    {
                        cacheItemsCleaned++;
                        sizeOnDiskInBytes -= bytesDeleted;
                    }
                }
            }
            finally
            {
                // Runs even on an early return or an exception. Growth from AddFile during the
                // deletions is added to the locally tracked size, and the result is stored as the
                // new total. Example: start at 1000, delete 400 bytes, and 50 are added meanwhile,
                // so the total becomes 600 + 50 = 650.
                UpdateSize(ref sizeAtStart, ref sizeOnDiskInBytes);

                _traceLogger.Log(_tracePoint,
                    "Clean complete. {3} items cleaned. New cache size: {0}, low: {1}, high: {2}",  sizeAtStart, lowThresholdBytes, highThresholdBytes, cacheItemsCleaned);
            }
        }

        /// <summary>
        /// Folds concurrent AddFile growth into a locally computed size. The change is the current
        /// total minus the snapshot; it is added to the local size, and the result becomes both the
        /// new total and the new snapshot. The method returns that change.
        /// </summary>
        private long UpdateSize(ref long sizeAtStart, ref long sizeOnDiskInBytes)
        {
            lock (this)
            {
                var changeDuringOperation = _knownSize - sizeAtStart;
                sizeOnDiskInBytes += changeDuringOperation;

                _knownSize = sizeOnDiskInBytes;
                sizeAtStart = _knownSize;

                return changeDuringOperation;
            }

        }

        private static bool ItemIsOld(FileSystemInfo info, DateTime old)
        {
            return info.LastWriteTimeUtc <= old;
        }

        /// <inheritdoc />
        public long TotalSize()
        {
            lock (this)
            {
                return _knownSize;
            }
        }
        
        /// <inheritdoc />
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want protection against exceptions")]
        public bool TryAccessFile(string path, DateTime accessed)
        {
            bool accessWasSuccessful = false;
            try
            {
                if (!File.Exists(path))
                    return accessWasSuccessful;

                var cacheItemFolder = GetFolderForCacheItem(path);
                var markedForDeleteFile = GetDownloadedLocalFileWithDeleteMarker(cacheItemFolder);
                // The folder time is touched before the marker is checked. A concurrent
                // TryDeleteItem therefore either sees the new time and gives up, or has already
                // written the marker, in which case this read reports failure.
                MarkFileAsUsed(path, accessed);

                if (File.Exists(markedForDeleteFile))
                    return accessWasSuccessful;

                // The file is checked again because a deletion may have moved the item away
                // between the first check and now.
                accessWasSuccessful = File.Exists(path);
            }
            catch
            {
                // Any exception reports the file as not accessible instead of propagating to the
                // caller.
                accessWasSuccessful = false;
            }
            finally
            {
                _traceLogger.Log(_tracePointVerbose, "TryAccessFile: '{0}': {1}", path, accessWasSuccessful);
            }
            return accessWasSuccessful;
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want protection against exceptions")]
        public bool TryDeleteItem(string cacheItemFolder, DateTime expectedAccessed, ref long bytesDeleted)
        {
            bool deleted = false;

            // We might get an exception during delete that leaves the file in a bit of a weird state.
            var itemMarkedForDeletion = GetDownloadedLocalFileWithDeleteMarker(cacheItemFolder);
            try
            {
                // needs to check accessed time at the moment of deletion, not find out size outside of the lock.
                DirectoryInfo info;

                // The marker is written under the same lock that MarkFileAsUsed takes. A read's
                // time update therefore happens either wholly before the marker exists or after
                // it.
                lock (this)
                {
                    // First, mark the item to be deleted as being deleted, so that files inside it won't be accessed
                    //  If file server happens to try to access a file inside a file marked for deletion, it should know to try again once downloaded anew.
                    File.WriteAllText(itemMarkedForDeletion, " ");

                    info = new DirectoryInfo(cacheItemFolder);
                }

                if (info != null)
                {
                    var accessedTimeNow = info.LastWriteTimeUtc;
                    // If the time differs from the one seen at listing, the item was read since
                    // then. It is kept, and the method returns false with bytesDeleted unchanged.
                    if (!accessedTimeNow.Equals(expectedAccessed))
                    {
                        // protect against another thread messing with the cache
                        deleted = false;
                        return deleted;
                    }
                }

                // The folder is first renamed to a unique '.del' name beside it, so the item's own
                // path disappears in one step before the slower recursive delete.
                var tempFolderName = Guid.NewGuid().ToString();
                var tempUniqueFolder = Path.Combine(Path.GetDirectoryName(cacheItemFolder), tempFolderName + ".del");
                Directory.Move(cacheItemFolder, tempUniqueFolder);
                itemMarkedForDeletion.DeleteFile();
                // Size is measured after the move and before the delete, so it counts what this
                // call is about to remove.
                var sizeBeforeRecursiveDelete = GetDirectorySize(new DirectoryInfo(tempUniqueFolder));

                tempUniqueFolder.DeleteFolder();

                // bytesDeleted grows only after the recursive delete has returned. Any earlier
                // exception leaves it unchanged and makes the method return false.
                bytesDeleted += sizeBeforeRecursiveDelete;

                deleted = true;
            }
            catch (Exception exc)
            {
                deleted = false;
                _traceLogger.Log(_tracePoint, "Could not delete cache file: " + cacheItemFolder + ", " + exc);
            }
            finally
            {
                // If the file-marked-for-deletion is still around, remove it.
                // (if the other file was successfully removed, or delete failed)
                itemMarkedForDeletion.DeleteFile();
            }

            return deleted;
        }

        /// <summary>
        /// Sums the lengths of every file at any depth below the folder; an empty folder gives 0.
        /// </summary>
        private long GetDirectorySize(DirectoryInfo folder)
        {
            lock (this)
            {
                return folder.EnumerateFiles("*", SearchOption.AllDirectories).Select(x => x.Length).Sum();
            }
        }

        private static string GetDownloadedLocalFileWithDeleteMarker(string path)
        {
            // The marker is a sibling of the item folder; for example, folder x/y gives
            // x/y.willbedeleted.
            return path + ".willbedeleted";
        }
        
        /// <inheritdoc/>
        public Error TrySetConfiguration(Dictionary<string, string> section)
        {
            // Takes no settings: it accepts any section without reading it and returns null.
            return null;
        }
        
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to be tolerant of all exceptions while trying to access file.")]
        private void MarkFileAsUsed(string cacheFile, DateTime timeUtc)
        {
            var cacheItemFolder = GetFolderForCacheItem(cacheFile);

            try
            {
                // don't remove this lock - prevents another thread from trying to delete the folder while we're trying to mark it as used.
                lock (this)
                {
                    // The folder's write time is the access stamp that ListItemsToDelete and
                    // TryDeleteItem compare against. Failures are ignored, including the case
                    // where the folder has already been moved away by a deletion.
                    Directory.SetLastWriteTimeUtc(cacheItemFolder, timeUtc);
                }
            }
            catch
            {
                // We might want to retry if we fail to set log write on the item, but ignore if the item doesn't exist.
            }
        }
    }
}
