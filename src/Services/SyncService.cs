/*
 * Keeps a directory in step with a signed remote manifest. FetchManifestAsync downloads the
 * manifest and its detached signature, verifies them and deserializes the file list, and SyncAsync
 * then reconciles the directory against that list. SyncAsync picks the active files from enabled
 * packages and compares local files with the state file saved by the previous run. It then
 * downloads stale files in parallel through resumable, size- and hash-checked transfers, deletes
 * files earlier runs wrote that are no longer listed plus any retired paths, and rewrites the
 * state file. That state file is what lets later runs skip hashing unchanged files and tell user
 * edits apart from synced content, while one static HTTP client carries all traffic and
 * ShouldReport throttles progress from parallel workers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using ZenviVo.Models;
namespace ZenviVo.Services
{
    /// <summary>
    /// Only FetchManifestAsync and SyncAsync are instance methods; everything else, including the
    /// HTTP client and the key override, is static and shared.
    /// </summary>
    public class SyncService
    {
        /// <summary>
        /// Name of the state file that LoadState reads and SaveState writes, stored directly in the
        /// sync root; it holds each synced file's path, hash, size and write time.
        /// </summary>
        private const string StateFileName = ".ralvorio_manifest.json";
        /// <summary>
        /// 131072 bytes (128 KiB), used for file stream buffers and for the copy buffers in hashing
        /// and downloading.
        /// </summary>
        private const int BufferSize = 131072;
        /// <summary>
        /// Total tries per file in DownloadAsync, counting the first, so a file is retried at most
        /// twice.
        /// </summary>
        private const int MaxDownloadAttempts = 3;
        /// <summary>
        /// Caps concurrent file downloads; the client allows twice this many connections per
        /// server.
        /// </summary>
        private const int MaxParallelDownloads = 4;
        /// <summary>
        /// Minimum gap between progress reports, enforced by ShouldReport across all worker
        /// threads.
        /// </summary>
        private const int ProgressIntervalMs = 50;

        /// <summary>
        /// One deadline for the whole of FetchManifestAsync, covering the manifest and the
        /// signature requests together.
        /// </summary>
        private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(20);
        // Maximum time to wait for any single read or the response headers while
        // downloading a manifest file. The deadline is reset on each chunk so
        // slow-but-working downloads are not cut off.
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// One client for every request in the class so connections are pooled; pooled connections
        /// are re-established after five minutes.
        /// </summary>
        private static readonly HttpClient HttpClient = new(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = MaxParallelDownloads * 2,
            ConnectTimeout = TimeSpan.FromSeconds(15)
        })
        {
            // No client-wide timeout: each caller sets its own deadline through cancellation
            // tokens, so large downloads are not cut off by their total duration.
            Timeout = Timeout.InfiniteTimeSpan
        };

        /// <summary>
        /// 8 MiB (8388608 bytes) cap on the manifest body, enforced by ReadLimitedAsync.
        /// </summary>
        private const int MaxManifestBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Built-in verification key, used unless ManifestPublicKeyOverride is set.
        /// </summary>
        private const string ManifestPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmGFfTrDt4zYVSicNyNszGaIKXv3zF/EKOqyXNMt3jCiblYAWd3vuK61V5+m09V+ud6puB+s91+8LtW7Cl9NNvA==";

        // Optional override (base64 of the DER X.509 public key), e.g. for staging manifests.
        public static string? ManifestPublicKeyOverride { get; set; }

        /// <summary>
        /// Reads a response body into memory and throws InvalidDataException once it exceeds limit
        /// bytes; what only fills the message. A declared Content-Length over the limit fails
        /// before anything is read. The header may be absent or wrong, so the running total is also
        /// checked after each chunk, and at most one 64 KiB chunk past the limit is ever buffered.
        /// </summary>
        internal static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int limit, string what, CancellationToken cancellationToken)
        {
            // A missing Content-Length makes this comparison false, so such bodies are limited
            // only by the loop below.
            if (response.Content.Headers.ContentLength > limit)
                throw new InvalidDataException($"The {what} is larger than expected.");
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var buffer = new MemoryStream();
            var chunk = new byte[64 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
            {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > limit)
                    throw new InvalidDataException($"The {what} is larger than expected.");
            }
            // A body of exactly limit bytes is accepted; one byte more throws.
            return buffer.ToArray();
        }
        /// <summary>
        /// Fetches the manifest, then manifestUrl with ".sig" appended, and verifies the signature
        /// over the exact raw bytes before any JSON is parsed, so an unverified body is never
        /// deserialized. A failed manifest request surfaces as HttpRequestException; size,
        /// signature and content problems surface as InvalidDataException.
        /// </summary>
        public async Task<LauncherManifest> FetchManifestAsync(string manifestUrl, CancellationToken cancellationToken = default)
        {
            // Linked to the caller's token so either the caller or the 20 second deadline can
            // cancel; both requests and both body reads share this one budget.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(ManifestTimeout);

            try
            {
                // ResponseHeadersRead returns once the headers arrive, so ReadLimitedAsync can
                // enforce the size cap while streaming instead of the whole body being buffered
                // first.
                using var response = await HttpClient.GetAsync(manifestUrl, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
                response.EnsureSuccessStatusCode();
                var manifestBytes = await ReadLimitedAsync(response, MaxManifestBytes, "manifest", timeoutCts.Token);

                using var sigResponse = await HttpClient.GetAsync(manifestUrl + ".sig", HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
                if (!sigResponse.IsSuccessStatusCode)
                    throw new InvalidDataException("The mod server did not provide a manifest signature.");
                // The signature body is capped at 1024 bytes and decoded as ASCII text before
                // verification.
                var signature = System.Text.Encoding.ASCII.GetString(await ReadLimitedAsync(sigResponse, 1024, "manifest signature", timeoutCts.Token));
                // When the override is set it replaces the built-in key entirely rather than being
                // tried alongside it.
                if (!ManifestSignature.Verify(manifestBytes, signature, ManifestPublicKeyOverride ?? ManifestPublicKey))
                    throw new InvalidDataException("The manifest signature is invalid. The mod server may have been tampered with; nothing was downloaded.");
                var manifest = JsonSerializer.Deserialize(manifestBytes, LauncherJsonContext.Default.LauncherManifest)
                    ?? throw new InvalidDataException("The mod server returned an empty manifest.");
                // A manifest whose file list is absent is treated as empty and rejected just
                // below.
                manifest.Files ??= [];

                if (manifest.Files.Count == 0)
                    throw new InvalidDataException("The mod server returned a manifest with no files.");

                return manifest;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the deadline fired and the caller did not cancel; a
                // cancellation by the caller propagates unchanged as OperationCanceledException.
                throw new TimeoutException("The mod server did not respond in time.");
            }
        }

        /// <summary>
        /// Runs the steps in a fixed order: choose active files, find the stale ones, download
        /// them, delete leftovers and retired paths, then save state. Cleanup and state saving
        /// depend on the set of active local paths built first, and the state must describe files
        /// after downloading. A manifest path that resolves outside gtaDirectory throws before
        /// anything is downloaded or deleted. A failed download ends the sync before cleanup,
        /// leaving the previous state file in place.
        /// </summary>
        public async Task SyncAsync(
            string gtaDirectory,
            string manifestUrl,
            LauncherManifest manifest,
            IReadOnlySet<string> disabledPackages,
            bool forceVerify,
            IProgress<SyncProgressReport>? progress = null,
            CancellationToken cancellationToken = default,
            IReadOnlySet<string>? enabledOptionalPackages = null)
        {
            // An empty list would make Cleanup treat every previously synced, non-kept file as
            // obsolete and delete it.
            if (manifest.Files.Count == 0)
                throw new InvalidDataException("Refusing to sync against a manifest with no files.");

            // Pairs each manifest entry with its resolved absolute path; seenPaths doubles as the
            // set of active local paths for Cleanup and RemoveRetired.
            var activeFiles = new List<(ManifestFile File, string LocalPath)>();
            // Case-insensitive, so two manifest paths that differ only in letter case map to one
            // file; the first one listed wins, and regular files come before optional ones.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                // Files in no package get an empty key and are always synced; only files of a
                // disabled package are skipped.
                var packageKey = GetPackageKey(file.Path, manifest.Packages);
                if (packageKey.Length > 0 && disabledPackages.Contains(packageKey))
                    continue;
                var localPath = ResolveSafePath(gtaDirectory, file.Path);
                if (seenPaths.Add(localPath))
                    activeFiles.Add((file, localPath));
            }

            // Optional packages only take part when the user switched them on, and are otherwise
            // kept off disk — same treatment as a package that has since been removed.
            foreach (var file in manifest.OptionalFiles ?? [])
            {
                // Unlike regular files, an optional file outside every optional package is
                // skipped, and a null enabledOptionalPackages enables none.
                var packageKey = GetPackageKey(file.Path, manifest.OptionalPackages ?? []);
                if (packageKey.Length == 0
                    || enabledOptionalPackages?.Contains(packageKey) != true)
                    continue;
                var localPath = ResolveSafePath(gtaDirectory, file.Path);
                if (seenPaths.Add(localPath))
                    activeFiles.Add((file, localPath));
            }

            // A missing or unreadable state file yields an empty state, so every existing file is
            // hashed below and Cleanup deletes nothing.
            var previousState = LoadState(gtaDirectory);
            var previous = new Dictionary<string, SyncStateEntry>(StringComparer.OrdinalIgnoreCase);
            // Keys are normalized as in ShouldUpdateKeptFileAsync and FindOutOfDateAsync, so a
            // state path with backslashes or a leading slash still matches its manifest entry; for
            // duplicate paths the later entry wins.
            foreach (var entry in previousState.Files)
                previous[NormalizeRelative(entry.Path)] = entry;

            // Files that are kept rather than overwritten record the state they were
            // last synced at, so later runs can tell whether the user changed them.
            var keptEntries = new ConcurrentDictionary<string, SyncStateEntry>(StringComparer.OrdinalIgnoreCase);
            // Hashing runs on parallel workers that also write keptEntries, which is why it is a
            // concurrent dictionary.
            var outOfDate = await FindOutOfDateAsync(activeFiles, previous, forceVerify, keptEntries, progress, cancellationToken);

            // Sizes come from the manifest, so the MB figure is the full size of the files to
            // fetch, not what resumed downloads will actually transfer.
            Log.Info($"Sync: {activeFiles.Count} active files, {outOfDate.Count} to download ({outOfDate.Sum(f => f.File.Size) / 1048576.0:F1} MB), forceVerify={forceVerify}");
            if (outOfDate.Count > 0)
            {
                var downloadStopwatch = Stopwatch.StartNew();
                await DownloadAsync(manifestUrl, manifest, outOfDate, progress, cancellationToken);
                Log.Info($"Sync: downloads finished in {downloadStopwatch.ElapsedMilliseconds} ms");
            }

            // Runs only after all downloads succeeded; Cleanup and RemoveRetired both skip any
            // path in seenPaths, so nothing the current manifest provides is deleted.
            Cleanup(gtaDirectory, previousState, seenPaths);
            RemoveRetired(gtaDirectory, manifest.Retired, seenPaths);
            // Files downloaded in this run get fresh state entries even when they are kept files,
            // since their content now matches the manifest.
            SaveState(gtaDirectory, activeFiles, keptEntries, outOfDate.Select(f => f.LocalPath).ToHashSet(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Decides whether a kept (non-overwrite) file is replaced. If its recorded hash equals the
        /// manifest's, nothing changes. If the manifest hash differs, a matching size and write
        /// time count as unmodified; otherwise the file is hashed and replaced only while it still
        /// equals the recorded hash, so a file whose timestamp changed but whose content did not is
        /// still updated.
        /// </summary>
        private static async Task<bool> ShouldUpdateKeptFileAsync(
            ManifestFile file,
            FileInfo info,
            Dictionary<string, SyncStateEntry> previous,
            ConcurrentDictionary<string, SyncStateEntry> keptEntries,
            CancellationToken cancellationToken)
        {
            var key = NormalizeRelative(file.Path);
            if (previous.TryGetValue(key, out var state) && state.Hash.Length > 0)
            {
                // Mutates the record shared with previous; the same object goes into keptEntries,
                // so SaveState writes it back as it stands.
                state.Keep = true;
                keptEntries[key] = state;
                if (string.Equals(state.Hash, file.Hash, StringComparison.OrdinalIgnoreCase))
                    return false;

                // The manifest changed the file: replace it only if the local copy is
                // still the one the last sync wrote.
                if (state.Size == info.Length && state.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks)
                    return true;

                return string.Equals(
                    await ComputeSha256Async(info.FullName, cancellationToken),
                    state.Hash,
                    StringComparison.OrdinalIgnoreCase);
            }

            // No record: build it once from a full check so later runs can rely on it
            // instead of re-hashing the file every time.
            if (string.Equals(
                await ComputeSha256Async(info.FullName, cancellationToken),
                file.Hash,
                StringComparison.OrdinalIgnoreCase))
            {
                // A record is created only when the file already matches the manifest. A file with
                // no record is never replaced whatever its content, and one that differs stays
                // unrecorded, so it is hashed again on the next run.
                keptEntries[key] = new SyncStateEntry
                {
                    Path = key,
                    Hash = file.Hash,
                    Size = info.Length,
                    LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                    Keep = true
                };
            }

            return false;
        }

        /// <summary>
        /// Returns the files that must be downloaded, checking them in parallel; missing files
        /// always qualify. The result order is unspecified, and DownloadAsync re-sorts it by size.
        /// </summary>
        private static async Task<List<(ManifestFile File, string LocalPath)>> FindOutOfDateAsync(
            List<(ManifestFile File, string LocalPath)> files,
            Dictionary<string, SyncStateEntry> previous,
            bool forceVerify,
            ConcurrentDictionary<string, SyncStateEntry> keptEntries,
            IProgress<SyncProgressReport>? progress,
            CancellationToken cancellationToken)
        {
            var outOfDate = new ConcurrentBag<(ManifestFile File, string LocalPath)>();
            var total = files.Count;
            // done is incremented atomically by the workers; lastReport is the throttle timestamp
            // shared through ShouldReport.
            var done = 0;
            long lastReport = 0;
            // Example of the clamp: 16 logical processors give 8 workers, and a single processor
            // gives 2.
            var options = new ParallelOptions
            {
                // Hash verification is disk-bound; a handful of workers saturate a typical
                // SSD without hammering spinning drives.
                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8),
                CancellationToken = cancellationToken
            };

            await Parallel.ForEachAsync(files, options, async (entry, ct) =>
            {
                var (file, localPath) = entry;
                var info = new FileInfo(localPath);

                if (!info.Exists)
                {
                    outOfDate.Add(entry);
                }
                else if (!file.Overwrite)
                {
                    // Kept files are only replaced when the manifest changed them and the
                    // local copy has not been modified since the last sync.
                    if (await ShouldUpdateKeptFileAsync(file, info, previous, keptEntries, ct))
                        outOfDate.Add(entry);
                }
                else
                {
                    // The hash in the manifest is the source of truth; a size check alone cannot
                    // detect a file overwritten with different contents of the same size.
                    // Files whose size and timestamp match the last recorded state are trusted
                    // without hashing, keeping incremental syncs fast on large installs.
                    var stateEntry = previous.GetValueOrDefault(NormalizeRelative(file.Path));
                    // A missing state entry makes the pattern match, so files with no record, or a
                    // record without a hash, get a full check. The size comparison comes first, so
                    // a wrong-sized file is flagged without being hashed.
                    if (forceVerify || stateEntry?.Hash.Length is null or 0)
                    {
                        if (info.Length != file.Size || !string.Equals(await ComputeSha256Async(localPath, ct), file.Hash, StringComparison.OrdinalIgnoreCase))
                            outOfDate.Add(entry);
                    }
                    else if (!string.Equals(stateEntry.Hash, file.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        // The server changed this file since the last sync: just download.
                        outOfDate.Add(entry);
                    }
                    else if (stateEntry.Size != info.Length || stateEntry.LastWriteUtcTicks != info.LastWriteTimeUtc.Ticks)
                    {
                        // Size or write time changed since the record, so the file is fully
                        // verified; if it still matches the manifest it stays, and SaveState
                        // records its new size and time.
                        if (info.Length != file.Size || !string.Equals(await ComputeSha256Async(localPath, ct), file.Hash, StringComparison.OrdinalIgnoreCase))
                            outOfDate.Add(entry);
                    }
                }

                // current == total forces a final report even when the throttle would drop it;
                // with 200 files the 50th completion shows 25 percent.
                var current = Interlocked.Increment(ref done);
                if (ShouldReport(ref lastReport) || current == total)
                    progress?.Report(new SyncProgressReport($"Verifying {current} / {total}", (double)current / total * 100));
            });

            return [.. outOfDate];
        }

        /// <summary>
        /// Downloads the stale files, up to four at once and largest first, so the longest
        /// transfers start early. Each file gets up to three attempts. Only network, I/O, timeout
        /// and verification errors are retried, and never after cancellation. When the last attempt
        /// fails, the exception escapes and Parallel.ForEachAsync stops starting new files and
        /// rethrows it.
        /// </summary>
        private static async Task DownloadAsync(
            string manifestUrl,
            LauncherManifest manifest,
            List<(ManifestFile File, string LocalPath)> files,
            IProgress<SyncProgressReport>? progress,
            CancellationToken cancellationToken)
        {
            var baseUri = GetBaseUri(manifestUrl, manifest);
            // One progress callback shared by all workers, sized to the total bytes of every file
            // to download.
            var report = DownloadProgress(files.Sum(f => f.File.Size), progress);

            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxParallelDownloads,
                CancellationToken = cancellationToken
            };

            async ValueTask DownloadEntryAsync((ManifestFile File, string LocalPath) entry, CancellationToken ct)
            {
                var (file, localPath) = entry;
                for (var attempt = 1; ; attempt++)
                {
                    // Counts everything this attempt reported, including bytes already on disk
                    // that were reported at resume, so a failure can subtract exactly that amount.
                    var attemptBytes = 0L;
                    try
                    {
                        await DownloadFileAsync(baseUri, file, localPath, delta =>
                        {
                            attemptBytes += delta;
                            report(delta);
                        }, ct);
                        return;
                    }
                    catch (Exception ex) when (attempt < MaxDownloadAttempts && !ct.IsCancellationRequested
                                               && ex is HttpRequestException or IOException or TimeoutException or InvalidDataException)
                    {
                        // The failed attempt's bytes are taken back off the bar. A partial file that
                        // failed verification was deleted, so the next attempt starts from zero.
                        report(-attemptBytes);
                        Log.Warn($"Download attempt {attempt} of {file.Path} failed: {ex.Message}");
                    }
                }
            }

            await Parallel.ForEachAsync(files.OrderByDescending(f => f.File.Size), options, DownloadEntryAsync);
        }

        // Reports "Downloading x / y MB" as bytes arrive, throttled like the other progress reports.
        internal static Action<long> DownloadProgress(long totalBytes, IProgress<SyncProgressReport>? progress)
        {
            // A zero total, as when every file has size 0, is raised to 1 to avoid dividing by
            // zero, and the percentage is capped at 100 in case the running total passes the
            // planned size. Example: 26214400 of 52428800 bytes shows 25.0 / 50.0 MB at 50
            // percent.
            totalBytes = Math.Max(1L, totalBytes);
            long downloaded = 0, lastReport = 0;
            return delta =>
            {
                // Interlocked.Add because workers call this at the same time; a delta is negative
                // when a failed attempt is taken back.
                var done = Interlocked.Add(ref downloaded, delta);
                if (ShouldReport(ref lastReport) || done >= totalBytes)
                    progress?.Report(new SyncProgressReport($"Downloading {done / 1048576.0:F1} / {totalBytes / 1048576.0:F1} MB", Math.Min(100, (double)done / totalBytes * 100)));
            };
        }

        /// <summary>
        /// Builds the file URL and passes it to DownloadToAsync. Each path segment is escaped
        /// separately, so separators stay '/' while characters such as spaces are percent-encoded,
        /// turning a/b c.txt into a/b%20c.txt. baseUri ends in '/', so the relative path is
        /// appended beneath it.
        /// </summary>
        internal static Task DownloadFileAsync(
            Uri baseUri,
            ManifestFile file,
            string localPath,
            Action<long> onBytes,
            CancellationToken cancellationToken)
        {
            var escapedPath = string.Join('/', NormalizeRelative(file.Path)
                .Split('/').Select(Uri.EscapeDataString));
            return DownloadToAsync(
                new Uri(baseUri, escapedPath),
                file.Path,
                file.Size,
                file.Hash,
                localPath,
                onBytes,
                cancellationToken);
        }

        // Resumable download: partial data lives in a hidden `<file>.download` sibling until
        // it has verified byte-exact against the expected size and hash. A partial file left
        // behind by an interrupted run is resumed with a range request.
        internal static async Task DownloadToAsync(
            Uri fileUri,
            string displayName,
            long expectedSize,
            string expectedHash,
            string localPath,
            Action<long> onBytes,
            CancellationToken cancellationToken)
        {
            // The partial file sits beside the target, so the final File.Move stays within one
            // directory; the target's directory is created first because the manifest can
            // introduce new folders.
            string tempPath = localPath + ".download";
            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

            // Aborts a download whose connection has stalled - no bytes, or not even response
            // headers, for StallTimeout. The deadline is pushed back before every read.
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                // Resume only from a partial download that is plausibly this release. A
                // file at or past the target size cannot be part of this release.
                long resumeFrom = 0;
                var partialInfo = new FileInfo(tempPath);
                if (partialInfo.Exists)
                {
                    // Example with expectedSize 1000: a 400-byte partial resumes from byte 400,
                    // while a 0-byte partial or one of 1000 bytes or more is deleted and the
                    // download starts over.
                    if (partialInfo.Length > 0 && partialInfo.Length < expectedSize)
                        resumeFrom = partialInfo.Length;
                    else
                        TryDelete(tempPath);
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, fileUri);
                // Requests the bytes from resumeFrom to the end; a server may still answer 200
                // with the whole file, which is handled below.
                if (resumeFrom > 0)
                    request.Headers.Range = new RangeHeaderValue(resumeFrom, null);

                // Starts the stall deadline for the response headers; the read loop restarts it
                // before each body read.
                stallCts.CancelAfter(StallTimeout);
                using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stallCts.Token);

                // 416 means the server will not serve that range; deleting the partial file and
                // throwing a retryable IOException makes the next attempt start from byte zero.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    TryDelete(tempPath);
                    throw new IOException($"The server rejected resuming {displayName}; restarting the download.");
                }

                response.EnsureSuccessStatusCode();

                // Only a 206 Partial Content reply continues the partial file; a 200 reply carries
                // the whole file, so the file is recreated and the old bytes are discarded.
                var append = resumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long written = 0;

                // The existing partial bytes are hashed first so the hash covers the whole file,
                // and they are reported as progress because they count toward the total.
                if (append)
                {
                    await using var existing = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    var existingBuffer = new byte[BufferSize];
                    int read;
                    while ((read = await existing.ReadAsync(existingBuffer, cancellationToken)) > 0)
                    {
                        hasher.AppendData(existingBuffer, 0, read);
                        written += read;
                    }
                    Log.Info($"Resuming {displayName} from {written / 1048576.0:F1} MB");
                    onBytes(written);
                }

                await using var contentStream = await response.Content.ReadAsStreamAsync(stallCts.Token);
                await using var output = new FileStream(
                    tempPath,
                    append ? FileMode.Append : FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);

                var buffer = new byte[BufferSize];
                while (true)
                {
                    // CancelAfter on a source that is already running replaces its timer, so each
                    // read gets a fresh 30 seconds.
                    stallCts.CancelAfter(StallTimeout);
                    var bytesRead = await contentStream.ReadAsync(buffer, stallCts.Token);
                    if (bytesRead == 0)
                        break;

                    hasher.AppendData(buffer, 0, bytesRead);
                    await output.WriteAsync(buffer.AsMemory(0, bytesRead), stallCts.Token);
                    written += bytesRead;
                    // Reported per chunk, before verification; if verification fails,
                    // DownloadAsync subtracts them again on retry.
                    onBytes(bytesRead);
                }

                // Closed explicitly before verification so the partial file can be deleted or
                // renamed; the automatic dispose at scope end then has nothing left to do.
                await output.DisposeAsync();

                // ToHexString yields uppercase hex, which is why hash comparisons throughout
                // ignore case.
                var hash = Convert.ToHexString(hasher.GetHashAndReset());
                // written includes resumed bytes, so the size check covers the whole file against
                // the manifest size.
                if (written != expectedSize || !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(tempPath);
                    throw new InvalidDataException($"Downloaded file failed verification: {displayName}");
                }

                // Clears a read-only attribute on an existing target before replacing it, as
                // Cleanup does before deleting.
                if (File.Exists(localPath))
                    File.SetAttributes(localPath, FileAttributes.Normal);
                File.Move(tempPath, localPath, overwrite: true);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation the caller did not request can only come from the stall deadline,
                // and it becomes a retryable TimeoutException; the partial file is kept, so the
                // retry can resume from it.
                throw new TimeoutException($"Download stalled: {displayName}");
            }
            catch (OperationCanceledException)
            {
                // A download cancelled by the user is discarded.
                TryDelete(tempPath);
                throw;
            }
        }

        /// <summary>
        /// Uses the manifest's BaseDownloadUrl when it parses as an absolute http or https URI,
        /// forcing a trailing slash so file paths are appended instead of replacing its last
        /// segment. Otherwise, resolving "." against the manifest URL drops the manifest's file
        /// name and keeps its directory.
        /// </summary>
        internal static Uri GetBaseUri(string manifestUrl, LauncherManifest manifest)
        {
            if (!string.IsNullOrWhiteSpace(manifest.BaseDownloadUrl)
                && Uri.TryCreate(manifest.BaseDownloadUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
                && (baseUri.Scheme is "http" or "https"))
            {
                return baseUri;
            }
            return new Uri(new Uri(manifestUrl), ".");
        }
        // Maps a manifest-relative file path to the package key whose declared
        // files/folders contain it; empty when it belongs to no package.
        public static string GetPackageKey(string relPath, IEnumerable<ModPackage> packages)
        {
            // Packages are checked in order and the first match wins, so a path covered by two
            // packages belongs to the earlier one; packages with an empty key are ignored.
            var normalized = NormalizeRelative(relPath);
            foreach (var package in packages)
            {
                if (package.Key.Length == 0)
                    continue;
                // A package folder covers everything under modloader/<Folder>/; a folder named
                // cars matches modloader/cars/x.txt but not modloader/carsX/x.txt.
                if (package.Folder.Length > 0
                    && normalized.StartsWith("modloader/" + package.Folder + "/", StringComparison.OrdinalIgnoreCase))
                    return package.Key;
                foreach (var pattern in package.Files)
                {
                    if (PathMatches(NormalizeRelative(pattern), normalized))
                        return package.Key;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A pattern ending in '/' matches any path under that directory and any other pattern
        /// matches only the exact path, both ignoring case; an empty pattern matches nothing, so it
        /// cannot act as a prefix of every path.
        /// </summary>
        private static bool PathMatches(string pattern, string relPath)
        {
            if (pattern.Length == 0)
                return false;
            return pattern.EndsWith('/')
                ? relPath.StartsWith(pattern, StringComparison.OrdinalIgnoreCase)
                : relPath.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns backslashes into slashes and strips leading slashes, so \mods\a.txt and
        /// /mods/a.txt both become mods/a.txt; '..' segments are left as they are.
        /// </summary>
        internal static string NormalizeRelative(string relPath) => relPath.Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// Maps a manifest path to an absolute path inside root, throwing InvalidDataException for
        /// empty, rooted or colon-containing paths and for anything that resolves outside root.
        /// </summary>
        private static string ResolveSafePath(string root, string relPath)
        {
            // The trailing separator makes the prefix check exact: with root C:\Games, the path
            // C:\Games2\x fails because it does not start with C:\Games\.
            var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Normalise both separator styles to '/' first, then convert to the OS separator.
            var relative = NormalizeRelative(relPath).Replace('/', Path.DirectorySeparatorChar);

            // Rooted paths and drive-relative forms such as `C:foo.txt` are rejected outright.
            if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.Contains(':'))
                throw new InvalidDataException($"Manifest contains an invalid path: {relPath}");

            // GetFullPath collapses '..' segments, so a path such as mods/../../x is caught by the
            // prefix check after resolution.
            var fullPath = Path.GetFullPath(Path.Combine(normalizedRoot, relative));
            if (!fullPath.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Manifest path escapes the GTA directory: {relPath}");
            return fullPath;
        }

        /// <summary>
        /// Lets at most one caller through per 50 ms window: the compare-exchange succeeds only for
        /// the thread that still sees the old timestamp, and the other threads skip their report.
        /// </summary>
        private static bool ShouldReport(ref long lastReport)
        {
            var now = Environment.TickCount64;
            var previous = Interlocked.Read(ref lastReport);
            return now - previous >= ProgressIntervalMs
                && Interlocked.CompareExchange(ref lastReport, now, previous) == previous;
        }

        /// <summary>
        /// Hashes the whole file and returns uppercase hex, the same format DownloadToAsync
        /// produces; FileShare.Read leaves other readers unblocked.
        /// </summary>
        internal static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
        {
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Accepts two shapes: a bare JSON array of path strings, loaded as entries carrying only
        /// their path, or the full state object. Any failure, including an unreadable file or
        /// malformed JSON, returns an empty state rather than failing the sync.
        /// </summary>
        private static SyncState LoadState(string gtaDirectory)
        {
            try
            {
                var stateFilePath = Path.Combine(gtaDirectory, StateFileName);
                if (!File.Exists(stateFilePath))
                    return new SyncState();

                var json = File.ReadAllText(stateFilePath);
                using var document = JsonDocument.Parse(json);
                // The root kind is checked first because the two shapes need different
                // deserializers.
                if (document.RootElement.ValueKind == JsonValueKind.Array)
                {
                    var list = JsonSerializer.Deserialize(json, LauncherJsonContext.Default.ListString) ?? [];
                    return new SyncState { Files = list.Select(p => new SyncStateEntry { Path = p }).ToList() };
                }

                var state = JsonSerializer.Deserialize(json, LauncherJsonContext.Default.SyncState) ?? new SyncState();
                state.Files ??= [];
                return state;
            }
            catch
            {
                return new SyncState();
            }
        }

        /// <summary>
        /// Deletes files recorded in the previous state that the current sync no longer provides,
        /// then removes directories the deletes left empty. Entries marked Keep, active paths and
        /// files already gone are all skipped.
        /// </summary>
        private static void Cleanup(string gtaDirectory, SyncState previousState, HashSet<string> activeLocalPaths)
        {
            // Trimmed so its length equals that of the root path itself for the length comparison
            // below.
            var normalizedRoot = Path.GetFullPath(gtaDirectory).TrimEnd(Path.DirectorySeparatorChar);

            foreach (var entry in previousState.Files)
            {
                try
                {
                    var localPath = ResolveSafePath(gtaDirectory, entry.Path);
                    if (entry.Keep || activeLocalPaths.Contains(localPath) || !File.Exists(localPath))
                        continue;

                    // Clear a read-only bit so the delete succeeds.
                    File.SetAttributes(localPath, FileAttributes.Normal);
                    File.Delete(localPath);
                    // Walks up from the file's folder, deleting empty directories, and stops at
                    // the first non-empty one; the length check never lets it delete the root.
                    var directory = Path.GetDirectoryName(localPath);
                    while (!string.IsNullOrEmpty(directory)
                        && directory.Length > normalizedRoot.Length
                        && !Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                        directory = Path.GetDirectoryName(directory);
                    }
                }
                catch
                {
                    // A locked or already-removed file is not worth failing the sync.
                }
            }
        }

        // Removes the files and folders the manifest lists as retired, except for files
        // the current manifest still provides, then collapses the empty folders left behind.
        private static void RemoveRetired(string gtaDirectory, List<string>? retired, HashSet<string> activeLocalPaths)
        {
            // A manifest without a retired list removes nothing.
            if (retired == null)
                return;

            var normalizedRoot = Path.GetFullPath(gtaDirectory).TrimEnd(Path.DirectorySeparatorChar);
            foreach (var raw in retired)
            {
                try
                {
                    // Trimming lets a directory compare by length with the root; a retired entry
                    // of "." resolves to the root itself and is refused below.
                    var localPath = ResolveSafePath(gtaDirectory, raw).TrimEnd(Path.DirectorySeparatorChar);
                    // Refuse to ever retire the GTA directory or one of its ancestors.
                    if (localPath.Length <= normalizedRoot.Length)
                    {
                        Log.Warn("Retired path ignored: " + raw);
                        continue;
                    }

                    // A retired entry names either a folder, whose files are removed recursively,
                    // or a single file; a path that exists as neither yields no files, and only
                    // the directory collapse below runs.
                    var isFolder = Directory.Exists(localPath);
                    var files = isFolder
                        ? Directory.EnumerateFiles(localPath, "*", SearchOption.AllDirectories).ToList()
                        : (File.Exists(localPath) ? [localPath] : []);
                    foreach (var file in files)
                    {
                        // Never delete a file the current manifest still provides.
                        if (activeLocalPaths.Contains(file))
                            continue;
                        // Each file is handled on its own, so one locked file does not stop the
                        // rest of the entry.
                        try
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                            Log.Info("Removed retired file: " + file);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            Log.Warn("Could not remove retired file " + file + ": " + ex.Message);
                        }
                    }

                    // Ordering by path length puts children before their parents, so a parent is
                    // emptied before it is tested; folders still holding active files survive.
                    if (isFolder)
                    {
                        // Deepest directories first so nested empty folders collapse upwards.
                        foreach (var directory in Directory.EnumerateDirectories(localPath, "*", SearchOption.AllDirectories)
                                     .OrderByDescending(d => d.Length))
                        {
                            if (!Directory.EnumerateFileSystemEntries(directory).Any())
                                Directory.Delete(directory);
                        }
                    }

                    // Collapse now-empty directories left behind beneath the GTA directory.
                    var candidate = isFolder ? localPath : Path.GetDirectoryName(localPath);
                    // Starts at the retired folder itself, or at the parent of a retired file, and
                    // climbs while directories are empty without ever reaching the root.
                    while (!string.IsNullOrEmpty(candidate) && candidate.Length > normalizedRoot.Length
                        && Directory.Exists(candidate) && !Directory.EnumerateFileSystemEntries(candidate).Any())
                    {
                        Directory.Delete(candidate);
                        candidate = Path.GetDirectoryName(candidate);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    Log.Warn("Could not process retired path " + raw + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Rebuilds the state file from the active files that exist on disk after downloading;
        /// files that are missing are left out. A kept file that was not downloaded is recorded
        /// only if keptEntries holds an entry for it. Any failure leaves the previous state file as
        /// it was.
        /// </summary>
        private static void SaveState(
            string gtaDirectory,
            List<(ManifestFile File, string LocalPath)> activeFiles,
            ConcurrentDictionary<string, SyncStateEntry> keptEntries,
            HashSet<string> downloadedPaths)
        {
            try
            {
                var state = new SyncState();
                foreach (var (file, localPath) in activeFiles)
                {
                    var info = new FileInfo(localPath);
                    if (!info.Exists)
                        continue;

                    if (!file.Overwrite && !downloadedPaths.Contains(localPath))
                    {
                        // Written by an earlier sync and still on disk: re-record the
                        // state produced then instead of pretending the current manifest
                        // content is what the file holds.
                        if (keptEntries.TryGetValue(NormalizeRelative(file.Path), out var kept))
                            state.Files.Add(kept);
                        continue;
                    }

                    // Records the manifest hash with the file's current size and write time, which
                    // is what lets the next run trust this file without hashing it.
                    state.Files.Add(new SyncStateEntry
                    {
                        Path = NormalizeRelative(file.Path),
                        Hash = file.Hash,
                        Size = info.Length,
                        LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                        Keep = !file.Overwrite
                    });
                }

                var statePath = Path.Combine(gtaDirectory, StateFileName);
                // Write-then-rename so an interrupted save cannot corrupt the state file.
                var tempStatePath = statePath + ".tmp";
                File.WriteAllText(tempStatePath, JsonSerializer.Serialize(state, LauncherJsonContext.Default.SyncState));
                File.Move(tempStatePath, statePath, overwrite: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes a file and ignores any error, so removing a partial download never adds an
        /// exception of its own to the download path.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch { }
        }
    }
}
