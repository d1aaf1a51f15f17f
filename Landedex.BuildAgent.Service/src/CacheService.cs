/*
 * Restores and saves a build's cache entries against remote cache storage; each entry is a
 * configured path with an optional list of dependencies. RestoreCache and SaveCache both call
 * LoadBuildCacheItems first, which parses the configured entries once and fetches the remote item
 * list once through the SignalR client. Both lists stay in fields and are shared by later calls,
 * as is any dependency checksum computed during restore. Restore matches remote items to entries
 * by path-hash prefix, job-name hash and platform, drops items whose dependency checksum changed,
 * and downloads and unpacks the rest with 7-Zip. Save archives each existing entry into volumes,
 * uploads them when the checksum differs, and deletes remote items that no entry claims. Once
 * either method finishes, a build-state flag stops it from running again.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.BuildAgent.Api;
using Landedex.BuildAgent.Models;
using Landedex.Utilities;

namespace Landedex.BuildAgent.Service
{
    public class CacheService : ICacheService
    {
        /// <summary>
        /// Remote items for this job, filled once by LoadBuildCacheItems; RestoreCache removes
        /// invalidated items from it so later lookups in the same service no longer see them.
        /// </summary>
        private IList<BuildCacheItem> _buildCacheItems;
        /// <summary>
        /// Parsed job cache entries, built once from the job configuration; SaveCache reuses the
        /// DependenciesCrc32 values that RestoreCache stored on these objects.
        /// </summary>
        private IList<CacheEntry> _cacheEntries;
        private IBuildContextService _contextService;
        private IRemoteConsole _console;
        private IBuildState _buildState;
        private IShellService _shell;
        /// <summary>
        /// The client and the build context are created on first use, not in the constructor, so
        /// building the service does not fetch the context or open a client.
        /// </summary>
        private readonly Lazy<ISignalrClient> _signalrClient;
        private readonly Lazy<BuildContext> _lazyBuildContext;

        private ISignalrClient SignalrClient => _signalrClient.Value;
        private BuildContext Context => _lazyBuildContext.Value;

        public CacheService(IBuildContextService contextService, IRemoteConsole console, IBuildState buildState, IShellService shell, ISignalrClientFactory signalrClientFactory)
        {
            _contextService = contextService;
            _console = console;
            _buildState = buildState;
            _shell = shell;

            _signalrClient = new Lazy<ISignalrClient>(signalrClientFactory.GetClient);
            _lazyBuildContext = new Lazy<BuildContext>(_contextService.GetBuildContext);
        }

        public async Task RestoreCache()
        {
            // Nothing to do when no entries are configured, or when the "CacheRestored" flag was
            // already set by an earlier completed restore.
            if (Context.JobConfiguration.CacheEntries == null || Context.JobConfiguration.CacheEntries.Count == 0 || _buildState.GetValue("CacheRestored") != null)
                return;

            if (Context.BuildCacheType == null)
            {
                _console.WriteLine("Build cache is not configured for the build environment.", foregroundColor: ConsoleColor.Yellow);
                return;
            }

            // Only the text "true", in any letter case, skips the restore; the default "false" and
            // any other value let it proceed.
            if (_contextService.GetTweakEnvironmentVariable("LANDEDEX_CACHE_SKIP_RESTORE", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                _console.WriteLine("LANDEDEX_CACHE_SKIP_RESTORE is set to 'true' - skipping cache restore", foregroundColor: ConsoleColor.Yellow);
                return;
            }

            // Lets the "Restoring build cache" header print once, and only when at least one entry
            // has matching remote items.
            bool restoringPrinted = false;
            string jobNameHash = GetJobNameHash();
            string platform = GetPlatformName();

            await LoadBuildCacheItems();

            foreach (var cacheEntry in _cacheEntries)
            {
                // Remote volumes are stored under names such as "<hash>.001" and "<hash>.002", so
                // a prefix match on the entry's path hash collects every volume of one archive.
                // ToList takes a copy, because the invalidation loop below removes items from
                // _buildCacheItems while it iterates.
                var items = _buildCacheItems.Where(b => b.PathHash.StartsWith(cacheEntry.ItemPathHash) && b.JobNameHash == jobNameHash && b.Platform == platform).ToList();

                if (items.Count() > 0)
                {
                    if (!restoringPrinted)
                    {
                        _console.WriteLine("Restoring build cache", foregroundColor: ConsoleColor.Cyan);
                        restoringPrinted = true;
                    }

                    if (cacheEntry.Dependencies != null && cacheEntry.Dependencies.Length > 0)
                    {
                        try
                        {
                            // The leading carriage return sends the cursor back to the start of
                            // the console line, so each status message for an entry overwrites the
                            // previous one.
                            _console.Write($"\rCache '{cacheEntry.ItemPath}' - Calculating dependencies checksum...");
                            // The checksum is kept on the entry object, so a later SaveCache in
                            // the same service skips recomputing it; the saved archive is then
                            // tagged with the dependency checksum taken before the build ran.
                            cacheEntry.DependenciesCrc32 = GetDependenciesCrc32(cacheEntry.Dependencies);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Error calculating dependencies CRC: {0}", ex.ToString());
                            _console.WriteLine($"Error calculating dependencies CRC: {ex.Message}", foregroundColor: ConsoleColor.White, backgroundColor: ConsoleColor.Red);
                            // A failed checksum skips both the invalidation and the restore for
                            // this entry.
                            continue;
                        }

                        // Every volume of one upload carries the same Crc32, because SaveCacheItem
                        // passes one crc to each volume, so checking the first item covers them
                        // all.
                        if (items.First().Crc32 != cacheEntry.DependenciesCrc32)
                        {
                            try
                            {
                                _console.Write($"\rCache '{cacheEntry.ItemPath}' - ");
                                _console.WriteLine($"Invalidated as some dependencies ({String.Join(", ", cacheEntry.Dependencies)}) have changed", foregroundColor: ConsoleColor.Yellow);
                                // All volumes of the stale archive are deleted remotely and
                                // dropped from the in-memory list, and the continue below skips
                                // the restore, so the build starts without this cache entry.
                                foreach (var item in items)
                                {
                                    bool isMultiCloudProvider = Context.BuildCacheType == "Rackspace" ||
                                                                Context.BuildCacheType == "Landedex";

                                    await WebTransferUtility.DeleteResource(item.DeleteUrl, isMultiCloudProvider);

                                    _buildCacheItems.Remove(item);
                                }
                                continue;
                            }
                            catch (Exception ex)
                            {
                                _console.WriteLine($"Error deleting invalidated cache entry \"{items.First().OriginalPath}\": {ex.Message}", foregroundColor: ConsoleColor.White, backgroundColor: ConsoleColor.Red);
                            }
                        }
                    }

                    try
                    {
                        // The whole volume list is passed so RestoreCacheItem can download every
                        // part before extracting from the first.
                        await RestoreCacheItem(items, cacheEntry.ItemAbsolutePath);
                        _console.Write($"\rCache '{cacheEntry.ItemPath}' - ");
                        _console.WriteLine("Restored", foregroundColor: ConsoleColor.Green);
                    }
                    catch (Exception ex)
                    {
                        _console.WriteLine(ex.Message, foregroundColor: ConsoleColor.White, backgroundColor: ConsoleColor.Red);
                    }
                }
            }

            // The flag is set even when single entries failed, so per-entry errors never cause a
            // second restore attempt.
            _buildState.SetValue("CacheRestored", "true");
        }

        public async Task SaveCache()
        {
            // Besides the same checks as restore, a pull-request build (non-empty PullRequestId)
            // saves only when SaveBuildCacheInPullRequests allows it.
            if (Context.JobConfiguration.CacheEntries == null || Context.JobConfiguration.CacheEntries.Count == 0 || _buildState.GetValue("CacheUpdated") != null ||
                (!string.IsNullOrEmpty(Context.PullRequestId) && !Context.SaveBuildCacheInPullRequests))
                return;

            if (Context.BuildCacheType == null)
            {
                _console.WriteLine("Build cache is not configured for the build environment.", foregroundColor: ConsoleColor.Yellow);
                return;
            }

            if (_contextService.GetTweakEnvironmentVariable("LANDEDEX_CACHE_SKIP_SAVE", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                _console.WriteLine("LANDEDEX_CACHE_SKIP_SAVE is set to 'true' - skipping cache save", foregroundColor: ConsoleColor.Yellow);
                return;
            }

            _console.WriteLine("Updating build cache...", foregroundColor: ConsoleColor.Cyan);

            string jobNameHash = GetJobNameHash();
            string platform = GetPlatformName();

            await LoadBuildCacheItems();

            foreach (var cacheEntry in _cacheEntries)
            {
                // The configured path may be a file or a directory; when neither exists, only a
                // warning is printed and remote items stay untouched.
                if (File.Exists(cacheEntry.ItemAbsolutePath) || Directory.Exists(cacheEntry.ItemAbsolutePath))
                {
                    // Computed here only when dependencies are configured and RestoreCache did not
                    // already store a value.
                    if (cacheEntry.Dependencies != null && cacheEntry.Dependencies.Length > 0 &&  cacheEntry.DependenciesCrc32 == null)
                    {
                        try
                        {
                            _console.Write($"\rCache '{cacheEntry.ItemPath}' - Calculating dependencies checksum...");
                            // Task.Run moves the file work off the calling thread; the await keeps
                            // entries processed one at a time.
                            await Task.Run(() => cacheEntry.DependenciesCrc32 = GetDependenciesCrc32(cacheEntry.Dependencies));
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Error calculating dependencies CRC for {0}: {1}", cacheEntry.ItemPath, ex.ToString());
                            _console.WriteLine($"Error calculating dependencies CRC for {cacheEntry.ItemPath}: {ex.Message}", foregroundColor: ConsoleColor.White, backgroundColor: ConsoleColor.Red);
                            continue;
                        }
                    }

                    // With dependencies, the checksum covers the dependency paths; without them,
                    // it is computed over the cached item itself.
                    string crc = cacheEntry.DependenciesCrc32;

                    if (crc == null)
                    {
                        try
                        {
                            _console.Write($"\rCache '{cacheEntry.ItemPath}' - Calculating checksum...");
                            await Task.Run(() => crc = new CRC32().ComputeHash(cacheEntry.ItemAbsolutePath).ByteArrayToString());
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Error calculating CRC for {0}: {1}", cacheEntry.ItemPath, ex.ToString());
                            _console.WriteLine(ex.Message, foregroundColor: ConsoleColor.White, backgroundColor: ConsoleColor.Red);
                            continue;
                        }
                    }

                    bool isDirectory = Directory.Exists(cacheEntry.ItemAbsolutePath);

                    // This query is deferred and is re-run for Count, First and the foreach below;
                    // nothing changes _buildCacheItems in between, so each run sees the same
                    // items.
                    var existingItems = _buildCacheItems.Where(b => b.PathHash.StartsWith(cacheEntry.ItemPathHash) && b.JobNameHash == jobNameHash && b.Platform == platform);

                    // Upload when nothing is stored yet or when the stored Crc32 differs; for
                    // example, stored "1a2b" against a new "3c4d" replaces the archive, while
                    // equal values print "Up to date".
                    if (existingItems.Count() == 0 || existingItems.First().Crc32 != crc)
                    {
                        try
                        {
                            // Old volumes are deleted before the new upload, so a volume left over
                            // from a larger previous archive, such as a .003 when the new archive
                            // has two volumes, does not remain under the same prefix.
                            foreach (var existingItem in existingItems)
                            {
                                bool isMultiCloudProvider = Context.BuildCacheType == "Rackspace" ||
                                                            Context.BuildCacheType == "Landedex";

                                await WebTransferUtility.DeleteResource(existingItem.DeleteUrl, isMultiCloudProvider);
                            }

                            await SaveCacheItem(jobNameHash, cacheEntry.ItemPathHash, cacheEntry.ItemPath, cacheEntry.ItemAbsolutePath, isDirectory, crc);
                            _console.Write($"\rCache '{cacheEntry.ItemPath}' - ");
                            _console.WriteLine("Updated", foregroundColor: ConsoleColor.Green);
                        }
                        catch (Exception ex)
                        {
                            _console.WriteLine(ex.Message, foregroundColor: ConsoleColor.White, backgroundColor: ConsoleColor.Red);
                        }
                    }
                    else
                    {
                        _console.Write($"\rCache '{cacheEntry.ItemPath}' - ");
                        _console.WriteLine("Up to date", foregroundColor: ConsoleColor.Gray);
                    }
                }
                else
                {
                    _console.WriteLine($"Cache entry not found: {cacheEntry.ItemAbsolutePath}", foregroundColor: ConsoleColor.Yellow);
                }
            }

            // Cleanup pass: items for this job and platform whose path hash no configured entry
            // prefixes belong to entries that were removed from the configuration.
            var removedItems = new List<BuildCacheItem>();
    
            foreach (var item in _buildCacheItems.Where(i => i.JobNameHash == jobNameHash && i.Platform == platform))
            {
                if (!_cacheEntries.Any(entry => item.PathHash.StartsWith(entry.ItemPathHash)))
                    removedItems.Add(item);
            }
    
            // Grouping by OriginalPath deletes all volumes of one archive together and reports the
            // entry once.
            foreach (var group in removedItems.GroupBy(i => i.OriginalPath))
            {
                _console.Write($"\rCache '{group.Key}' - Deleting...");

                try
                {
                    foreach (var groupItem in group)
                    {
                        bool isMultiCloudProvider = Context.BuildCacheType == "Rackspace" ||
                                                    Context.BuildCacheType == "Landedex";

                        await WebTransferUtility.DeleteResource(groupItem.DeleteUrl, isMultiCloudProvider);
                    }
                    _console.Write($"\rCache '{group.Key}' - ");
                    _console.WriteLine("Deleted", foregroundColor: ConsoleColor.Gray);
                }
                catch (Exception ex)
                {
                    _console.WriteLine($"Error deleting invalidated cache entry \"{group.Key}\": {ex.Message}", foregroundColor: ConsoleColor.White, backgroundColor: ConsoleColor.Red);
                }
            }

            // Set after the cleanup pass, whatever individual entries reported, so a completed
            // save is not repeated.
            _buildState.SetValue("CacheUpdated", "true");
        }

        /// <summary>
        /// Builds one list of dependency paths and hashes it with CRC32. Plain relative paths
        /// become absolute under the build folder, fully qualified ones are kept, and wildcard
        /// patterns are resolved by scanning the build folder.
        /// </summary>
        private string GetDependenciesCrc32(string[] dependencies)
        {
            var dependencyPaths = new List<string>();
            var wildCardDependencies = new List<string>();

            foreach (var dependency in dependencies)
            {
                // Leading and trailing slashes are trimmed so wildcards compare against scanner
                // paths relative to the build folder. A fully qualified path keeps its leading
                // slash.
                var trimmedDependency = dependency.Trim('/', '\\');

                if (trimmedDependency.IndexOfAny(new [] {'?', '*'}) == -1)
                {
                    // The original string is tested, because trimming would strip the leading
                    // slash of a rooted path; for example "src/app.csproj/" becomes the absolute
                    // path of "src/app.csproj" under the build folder.
                    if (!Path.IsPathFullyQualified(dependency))
                        dependencyPaths.Add(Context.BuildFolder.GetAbsolutePath(trimmedDependency));
                    else 
                        dependencyPaths.Add(dependency.TrimEnd('/', '\\'));
                }
                else
                {
                    wildCardDependencies.Add(trimmedDependency);
                }
            }

            if (wildCardDependencies.Count > 0)
            {
                FileSystemUtility.FastScan(Context.BuildFolder, item =>
                {
                    foreach (var wildcard in wildCardDependencies)
                    {
                        // An exact case-insensitive match on the relative path is tried first,
                        // then a glob match; each matching scanned item's full path joins the
                        // list.
                        if (item.RelativePath.Equals(wildcard, StringComparison.OrdinalIgnoreCase) || new FileGlob(wildcard).IsMatch(item.RelativePath))
                        {
                            dependencyPaths.Add(item.FullPath);
                        }
                    }
                });
            }

            // The hex string that comes from the CRC32 bytes is the value compared with a stored
            // item's Crc32.
            return new CRC32().ComputeHash(dependencyPaths.ToArray()).ByteArrayToString();
        }

        /// <summary>
        /// Both lists are loaded only while their fields are null, so restore and save in the same
        /// service share one parse and one remote fetch.
        /// </summary>
        private async Task LoadBuildCacheItems()
        {
            if (_cacheEntries == null)
            {
                _cacheEntries = new List<CacheEntry>();

                foreach (var item in Context.JobConfiguration.CacheEntries)
                {
                    // Environment variables are substituted before parsing, so they may appear in
                    // the path and in the dependency list.
                    var cacheEntry = new CacheEntry { ItemPath = item.Value.SubstituteEnvironmentVariables(Context.EnvironmentVariables) };
                    _cacheEntries.Add(cacheEntry);

                    // The "->" separator splits the path from its dependencies; for example
                    // "node_modules -> package.json; yarn.lock, .npmrc" yields the path
                    // "node_modules" and three trimmed dependencies, since both ';' and ','
                    // separate them and empty parts are dropped.
                    int separatorIndex = cacheEntry.ItemPath.IndexOf("->");
                    if (separatorIndex != -1)
                    {
                        cacheEntry.Dependencies = cacheEntry.ItemPath.Substring(separatorIndex + 2)
                            .Trim()
                            .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(d => d.Trim())
                            .ToArray();
                        cacheEntry.ItemPath = cacheEntry.ItemPath.Substring(0, separatorIndex).Trim();
                    }

                    // The hash is taken from the sanitized path, and that hash is the prefix used
                    // to match remote items in restore, save and cleanup.
                    cacheEntry.ItemPath = FileSystemUtility.SanitizeAbsolutePath(cacheEntry.ItemPath);
                    cacheEntry.ItemPathHash = cacheEntry.ItemPath.ComputeHash();
                    // Relative paths are resolved against the build folder, while absolute paths
                    // stay as they are.
                    cacheEntry.ItemAbsolutePath = cacheEntry.ItemPath.IsRelativePath() ? Context.BuildFolder.GetAbsolutePath(cacheEntry.ItemPath) : cacheEntry.ItemPath;
                }
            }

            if (_buildCacheItems == null)
            {
                _buildCacheItems = new List<BuildCacheItem>();

                var stopwatch = new Stopwatch();
                stopwatch.Restart();

                // One request per service returns all cache items for the job; the elapsed time is
                // only traced.
                foreach (var buildCacheItem in await SignalrClient.GetBuildCacheItems(Context.JobId))
                    _buildCacheItems.Add(buildCacheItem);

                stopwatch.Stop();
                Trace.TraceInformation("Read cache items list from blob container: {0}", stopwatch.Elapsed);
            }
        }

        /// <summary>
        /// Downloads every volume into a fresh temp folder, then extracts from the first volume
        /// into the parent of destinationPath. Any download failure deletes the temp folder and
        /// throws, so the caller prints the message and moves on to the next entry.
        /// </summary>
        private async Task RestoreCacheItem(IList<BuildCacheItem> items, string destinationPath)
        {
            // Download
            var stopwatch = new Stopwatch();
            stopwatch.Restart();

            string archiveTempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(archiveTempDirectory);
            
            long totalDownloadedBytes = 0;
            // totalSize is the sum of all volume sizes, and totalDownloadedBytes is the offset of
            // the volumes already done, so progress runs across the whole archive; for example,
            // with volumes of 100 and 50 bytes, the second starts at offset 100 of 150.
            long totalSize = 0;

            foreach (var item in items)
                totalSize += item.Size;

            string firstVolume = null;
            
            foreach (var item in items)
            {
                string tempDestinationPath = Path.Combine(archiveTempDirectory, item.PathHash);
                // 7-Zip numbers split volumes ".001", ".002" and so on; extraction starts from the
                // ".001" file.
                if (tempDestinationPath.EndsWith(".001"))
                    firstVolume = tempDestinationPath;

                try
                {
                    var requestHeaders = new Dictionary<string, string>();
                    if (Context.BuildCacheType == "Rackspace")
                        requestHeaders["X-Landedex-Buffer-Size"] = EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_UPLOAD_DOWNLOAD_BUFFER", 64).ToString();

                    Action<long, long, int> progressCallback = (totalBytes, downloadedBytes, percentCompleted) =>
                                       {
                                           string text = $"\rCache '{item.OriginalPath}' - Downloading ({totalBytes.ToString("N0")} bytes)...{percentCompleted}%";
                                           _console.Write(text);
                                       };

                    bool isMultiCloudProvider = Context.BuildCacheType == "Rackspace" ||
                                                Context.BuildCacheType == "Landedex";

                    // The timeout is read in seconds and multiplied by 1000; the default of 10*60
                    // seconds gives 600,000 ms per volume.
                    await WebTransferUtility.DownloadWithProgress(item.GetUrl, item.Size, tempDestinationPath, 
                        EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_CACHE_ENTRY_UPLOAD_DOWNLOAD_TIMEOUT", 10*60)*1000,
                        requestHeaders,
                        progressCallback,
                        isMultiCloudProvider, totalSize, totalDownloadedBytes);

                    totalDownloadedBytes += item.Size;

                    stopwatch.Stop();
                    Trace.TraceInformation("Downloading cache item from {0}: {1}", item.GetUrl, stopwatch.Elapsed);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error downloading cache item: {0}", ex.ToString());
                    Directory.Delete(archiveTempDirectory, true);
                    throw new Exception($"Error downloading cache item: {ex.Message}", ex);
                }
            }

            // Extract
            stopwatch.Restart();

            var firstItem = items.First();
            // The 7-Zip log is kept outside the temp folder, which is deleted in the finally
            // block, so the path named in the error message still exists afterwards.
            string logFile = Path.Combine(Path.GetTempPath(), "build-cache-logs", $"{firstItem.PathHash}.log");
            
            try
            {
                _console.Write($"\rCache '{firstItem.OriginalPath}' - Unzipping...");
                string unzipArgs = (_contextService.GetEnvironmentVariable("LANDEDEX_CACHE_ENTRY_UNZIP_ARGS") ?? "") + " -y";
                // Extraction goes to the parent folder, because the archive is extracted into the
                // folder that contains destinationPath. A user value in
                // LANDEDEX_CACHE_ENTRY_UNZIP_ARGS is kept, and " -y" is appended so 7-Zip answers
                // yes to its prompts.
                await ZipUtility.UnzipWith7Zip(firstVolume, Path.GetDirectoryName(destinationPath), unzipArgs, logFile);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error uncompressing cache item: {0}. Check {1} for details.", ex.ToString(), logFile);
                throw new Exception($"Error uncompressing cache item: {ex.Message}. Check {logFile} for details.", ex);
            }
            finally
            {
                try
                {
                    // Cleanup errors are only traced, so they never hide the result or exception
                    // of the extraction.
                    Directory.Delete(archiveTempDirectory, true);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error deleting temp cache directory {0}: {1}", archiveTempDirectory, ex.ToString());
                }
            }

            stopwatch.Stop();
            Trace.TraceInformation("Unpacking blob to {0}: {1}", destinationPath, stopwatch.Elapsed);
        }

        /// <summary>
        /// Archives an item into split volumes in a temp folder, checks the compressed total
        /// against the account limit, then requests an upload URL and uploads each volume with
        /// provider-specific metadata headers.
        /// </summary>
        private async Task SaveCacheItem(string jobNameHash, string pathHash, string originalPath, string itemAbsolutePath, bool isDirectory, string crc)
        {
            // Zip
            var stopwatch = new Stopwatch();
            stopwatch.Restart();

            string archiveTempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string archiveTempPath = Path.Combine(archiveTempDirectory, pathHash);
            string logFile = Path.Combine(Path.GetTempPath(), "build-cache-logs", $"{pathHash}.log");

            try
            {
                _console.Write($"\rCache '{originalPath}' - Zipping...");
                // An unset variable gives "-tzip -mx=1", a zip archive at the fastest compression
                // level; " -v1g" is always appended, so any archive is split into 1 GB volumes and
                // user arguments cannot turn the split off.
                string zipArgs = (_contextService.GetEnvironmentVariable("LANDEDEX_CACHE_ENTRY_ZIP_ARGS") ?? "-tzip -mx=1") + " -v1g";
                await ZipUtility.ZipWith7Zip(archiveTempPath, itemAbsolutePath, zipArgs, logFile);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error compressing cache item: {0}. Check {1} for details.", ex.ToString(), logFile);
                throw new Exception($"Error compressing cache item: {ex.Message}. Check {logFile} for details.", ex);
            }

            stopwatch.Stop();
            Trace.TraceInformation("Archiving {0}: {1}", itemAbsolutePath, stopwatch.Elapsed);

            // Every volume shares the archive name plus a numbered extension, so the pattern
            // "<pathHash>.*" finds them all, for example "<pathHash>.001" and "<pathHash>.002".
            string[] volumePaths = Directory.GetFiles(Path.GetDirectoryName(archiveTempPath), Path.GetFileName(archiveTempPath) + ".*");

            long totalSize = 0;
            foreach (string volumePath in volumePaths)
                totalSize += FileSystemUtility.GetFileSize(volumePath);

            // BuildCacheSize is in megabytes; 1024 becomes 1,073,741,824 bytes. The check runs
            // before any upload, so an archive that is too large leaves the stored items
            // untouched.
            long maxBuildCacheSize = Context.BuildCacheSize * 1024L * 1024L;

            if (totalSize > maxBuildCacheSize)
                throw new Exception($"Compressed cache item cannot exceed {maxBuildCacheSize.ToString("N0")} bytes.");

            // Upload
            stopwatch.Restart();

            string storageName = "Cloud Files";   
            string platform = GetPlatformName();
            long totalUploadedBytes = 0;

            foreach (string volumePath in volumePaths)
            {
                long volumeSize = FileSystemUtility.GetFileSize(volumePath);

                // Each volume is registered with its own file name as PathHash, such as
                // "<pathHash>.001", and with the same crc, platform and original path; that naming
                // is what the prefix matches in restore and cleanup rely on.
                string uploadUrl = await SignalrClient.GetBuildCacheItemUploadUrl(Context.JobId, new BuildCacheItem { JobNameHash = jobNameHash, PathHash = Path.GetFileName(volumePath), Size = volumeSize, Crc32 = crc, OriginalPath = originalPath, IsDirectory = isDirectory, Platform = platform });

                Trace.TraceInformation("Cache item volume upload URL: {0}", uploadUrl);

                try
                {
                    var requestHeaders = new Dictionary<string, string>();
                    // Each storage type takes the same four metadata values under its own header
                    // names; Rackspace and Landedex also get the buffer-size header.
                    if (Context.BuildCacheType == "Google")
                    {
                        requestHeaders["x-goog-meta-crc32"] = crc;
                        requestHeaders["x-goog-meta-original-path"] = originalPath;
                        requestHeaders["x-goog-meta-is-directory"] = isDirectory.ToString();
                        requestHeaders["x-goog-meta-platform"] = platform;
                    }
                    else if (Context.BuildCacheType == "Azure")
                    {
                        requestHeaders["x-ms-meta-CRC32"] = crc;
                        requestHeaders["x-ms-meta-OriginalPath"] = originalPath;
                        requestHeaders["x-ms-meta-IsDirectory"] = isDirectory.ToString();
                        requestHeaders["x-ms-meta-Platform"] = platform;
                    }
                    else if (Context.BuildCacheType == "Rackspace")
                    {
                        requestHeaders["X-Object-Meta-Crc32"] = crc;
                        requestHeaders["X-Object-Meta-OriginalPath"] = originalPath;
                        requestHeaders["X-Object-Meta-IsDirectory"] = isDirectory.ToString();
                        requestHeaders["X-Object-Meta-Platform"] = platform;
                        requestHeaders["X-Landedex-Buffer-Size"] = EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_UPLOAD_DOWNLOAD_BUFFER", 64).ToString();
                    }
                    else if (Context.BuildCacheType == "Landedex")
                    {
                        requestHeaders["X-Object-Meta-Crc32"] = crc;
                        requestHeaders["X-Object-Meta-OriginalPath"] = originalPath;
                        requestHeaders["X-Object-Meta-IsDirectory"] = isDirectory.ToString();
                        requestHeaders["X-Object-Meta-Platform"] = platform;
                        requestHeaders["X-Landedex-Buffer-Size"] = EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_UPLOAD_DOWNLOAD_BUFFER", 64).ToString();
                    }
                    else if (Context.BuildCacheType == "AmazonS3")
                    {
                        requestHeaders["x-amz-meta-crc32"] = crc;
                        requestHeaders["x-amz-meta-original-path"] = originalPath;
                        requestHeaders["x-amz-meta-is-directory"] = isDirectory.ToString();
                        requestHeaders["x-amz-meta-platform"] = platform;
                    }

                    Action<long, long, int> progressCallback = (totalBytes, uploadedBytes, percentCompleted) =>
                    {
                        string text = $"\rCache '{originalPath}' - Uploading ({totalBytes.ToString("N0")} bytes)...{percentCompleted}%";
                        _console.Write(text);
                    };

                    // Azure uses its own upload routine, without the multi-cloud flag; all other
                    // types share UploadWithProgress.
                    if (Context.BuildCacheType == "Azure")
                    {
                        await WebTransferUtility.UploadWithProgressAzure(volumePath, uploadUrl,
                            EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_CACHE_ENTRY_UPLOAD_DOWNLOAD_TIMEOUT", 10*60)*1000, 
                            requestHeaders,
                            progressCallback, totalSize, totalUploadedBytes);
                    }
                    else
                    {
                        bool isMultiCloudProvider = Context.BuildCacheType == "Rackspace" ||
                                                    Context.BuildCacheType == "Landedex";

                        await WebTransferUtility.UploadWithProgress(volumePath, uploadUrl, 
                            EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_CACHE_ENTRY_UPLOAD_DOWNLOAD_TIMEOUT", 10*60)*1000, 
                            requestHeaders,
                            progressCallback, isMultiCloudProvider, totalSize, totalUploadedBytes);
                    }

                    // Advances the offset, so the next volume's progress continues from the bytes
                    // already uploaded.
                    totalUploadedBytes += volumeSize;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error uploading cache entry to {0} cache storage: {1}", storageName, ex.ToString());

                    string message = ex.Message;
                    // This stream error text is shown to the user as the account cache size being
                    // exceeded, with the limit in MB.
                    if (message.Contains("The stream does not support concurrent IO read or write operations."))
                        message = $"The maximum account cache size of {Context.BuildCacheSize:N0} MB will be exceeded.";

                    throw new Exception($"Error uploading cache entry to the cache storage: {message}", ex);
                }
                stopwatch.Stop();
                Trace.TraceInformation("Uploading cache item to {0} ({1} bytes): {2}", uploadUrl, totalSize, stopwatch.Elapsed);
            }

            try
            {
                // Reached only after every volume uploaded; deletion errors are only traced.
                Directory.Delete(archiveTempDirectory, true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error deleting temp cache directory {0}: {1}", archiveTempDirectory, ex.ToString());
            }
        }

        private string GetJobNameHash()
        {
            // On Windows the hash covers the job name alone; elsewhere the platform name is
            // appended first, so "MyJob" on Linux hashes "MyJobLinux".
            return (RuntimeInfo.IsWindows ? Context.JobName : Context.JobName + GetPlatformName()).ComputeHash();
        }

        private string GetPlatformName()
        {
            if (RuntimeInfo.IsWindows) return "Windows";
            if (RuntimeInfo.IsLinux) return "Linux";
            if (RuntimeInfo.IsMac) return "OSX";
            // Any runtime that is not Windows, Linux or Mac is reported as FreeBSD, and that name
            // goes into item metadata and the job-name hash.
            return "FreeBSD";
        }
    }
}
