/*
 * Installs a signed game release transactionally, keeping its working files in a state folder:
 * `chunks`, `staging`, `backups`, `transaction.json` and `installed-release.json`. Run first
 * resolves any leftover journal with Recover and verifies the signed manifest. It then gathers
 * chunks from the cache, the installed files or ranged downloads, assembles each file in staging,
 * and hands changed and removed files to Commit. Commit writes a journal before moving any file.
 * On failure it calls Recover, which rolls back from backups, or it finishes a journal already
 * marked committed. Paths confines every release-relative path to its root and rejects reparse
 * points.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ran.Patching;

/// <summary>
/// Journal persisted as `transaction.json`. Committed stays false until every entry has been moved.
/// Previous is the raw installed receipt at commit time, or null on a first install; Recover
/// verifies both releases again before acting on them.
/// </summary>
public sealed class Transaction
{
    public bool Committed { get; set; }
    public SignedRelease? Previous { get; set; }
    public string Id { get; set; } = "";
    public string GameId { get; set; } = "";
    public SignedRelease Target { get; set; } = new();
    public List<TransactionEntry> Entries { get; set; } = new();
}

/// <summary>
/// OriginalHash is null when no file existed at the path when the journal was written. TargetHash
/// is null for removals; Recover compares both against the files on disk and the signed releases.
/// </summary>
public sealed class TransactionEntry
{
    public string? OriginalHash { get; set; }
    public string? TargetHash { get; set; }
    public bool Remove { get; set; }
    public string Path { get; set; } = "";
}

public sealed class Installer
{
    /// <summary>
    /// Receives anonymous objects whose `type` is progress, plan, ready or recovered.
    /// </summary>
    private readonly Action<object>? report;
    /// <summary>
    /// Called by Commit with a stage name ("before", "backup", "installed", "committed") and the
    /// entry index, or the entry count for "committed".
    /// </summary>
    internal Action<string, int>? FaultHook;
    /// <summary>
    /// When set, it replaces options.DownloadLimitKBps as the limit read by the throttle and by the
    /// concurrency choice.
    /// </summary>
    public Func<int>? DownloadLimit;

    public Installer(Action<object>? report = null) => this.report = report;

    public async Task<InstallResult> Run(InstallOptions options, CancellationToken token = default)
    {
        Format.Require(Format.IsSafeName(options.GameId), "Invalid game id");
        // Full paths make the prefix checks in Paths.Under compare absolute strings.
        string game = Path.GetFullPath(options.GameRoot), state = Path.GetFullPath(options.StateRoot);
        Directory.CreateDirectory(game);

        using var gameLock = Node.AcquireCooperativeLock(game);
        using var stateLock = Node.AcquireCooperativeLock(state);
        // An interrupted transaction is resolved, or causes a throw, before any planning reads the
        // game folder.
        Recover(game, state, options.Trust, options.GameId);
        // check may take the record of the last full check, which only the version marker's hash
        // and the executable's length confirm.
        if (options.CheckInstalledRelease && InstalledReleaseCheck.TryUse(options, game, state))
            return new InstallResult(options.ExpectedRelease!, 0, 0, 0, 0, true, UsedInstalledReceipt: true, InspectedBytes: new FileInfo(Paths.Under(game, "version.dat")).Length);
        // Recover either deletes the journal or throws, so here this normally clears the chunk
        // cache, staging and backups left by earlier runs.
        PurgeTransientState(state);
        report?.Invoke(new { type = "progress", phase = "metadata", completed = 1, total = 5 });
        using var source = new ReleaseSource(options.ManifestLocation);
        var limit = DownloadLimit ?? (() => options.DownloadLimitKBps);
        source.Throttle = new TransferThrottle(limit).Account;
        // The signed manifest is capped at 32 MiB.
        byte[] raw = await source.Manifest(token);
        var envelope = Format.Read<SignedRelease>(raw);
        // The verified manifest drives all content decisions. The raw bytes are kept for the
        // pinned hash and for InstalledReleaseCheck.Save.
        var manifest = envelope.Verify(options.Trust);
        Format.Require(manifest.GameId == options.GameId, "Signed release belongs to another game");
        // The pin is checked against the exact downloaded bytes, not the parsed manifest.
        Format.Require(options.ManifestSha256 == null || Format.Hash(raw) == options.ManifestSha256, "Manifest differs from the pinned hash");
        Format.Require((options.ExpectedRelease == null || manifest.ReleaseId == options.ExpectedRelease) && (options.ExpectedExecutable == null || manifest.Executable == options.ExpectedExecutable), "Signed release differs from the pinned release or executable");
        token.ThrowIfCancellationRequested();

        Paths.NoLinks(game);
        // With TrustInstalled, a file that the last checked release lists with the same path and
        // hash counts as intact when its length matches, without hashing it.
        var trusted = options.TrustInstalled ? InstalledReleaseCheck.TryBaseline(options.Trust, options.GameId, game, state)?.Files.Select(f => (f.Path, f.Sha256)).ToHashSet() : null;
        long inspected = 0;
        // Checks the length first and skips hashing for trusted entries; only hashed bytes add to
        // inspected. Example: three 10 MiB files with matching lengths, one trusted, add 20 MiB.
        bool Intact(ReleaseFile file)
        {
            string path = Paths.Under(game, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
            if (trusted?.Contains((file.Path, file.Sha256)) == true) return true;
            inspected += file.Size;
            return Format.HashFile(path) == file.Sha256;
        }
        if (options.VerifyOnly)
        {
            // Nothing is downloaded, staged or committed; a damaged game loses the record so a later
            // check cannot take the fast path over it.
            int damaged = manifest.Files.Count(file => !Intact(file));
            if (damaged == 0) InstalledReleaseCheck.Save(game, state, raw, envelope, manifest);
            else InstalledReleaseCheck.Invalidate(state);
            return new InstallResult(manifest.ReleaseId, damaged, 0, 0, 0, damaged == 0, TrustedInstalled: trusted != null, InspectedBytes: inspected);
        }
        // This is the verified receipt of what is installed, or null on a first install; it drives
        // chunk reuse and removals.
        var installed = ReadInstalled(state, options.Trust, options.GameId);
        // Chunk ids are the content hashes of their data (see the check during assembly), so
        // ordinal comparison is used.
        var needed = new HashSet<string>(manifest.Files.SelectMany(f => f.Chunks), StringComparer.Ordinal);
        var targetNames = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        string cache = Paths.Under(state, "chunks");
        Directory.CreateDirectory(cache);
        // A cached chunk counts only if both its size and its hash match.
        var cached = needed.Where(id => Matches(Paths.Under(cache, id + ".bin"), manifest.Chunks[id].Size, id))
            .ToHashSet(StringComparer.Ordinal);
        var local = new Dictionary<string, LocalChunk>(StringComparer.Ordinal);
        if (installed != null) ReuseFromBaseline(game, installed, needed, cached, local, token);
        // Example: needed chunks A (4 bytes) and B (6 bytes), with A cached and B found locally,
        // give total 10 and reused 10, since Distinct counts a chunk found both ways once.
        long total = needed.Sum(x => (long)manifest.Chunks[x].Size), reused = needed.Where(cached.Contains).Concat(local.Keys).Distinct().Sum(x => (long)manifest.Chunks[x].Size);
        report?.Invoke(new { type = "plan", target = manifest.ReleaseId, files = manifest.Files.Count, totalBytes = total, reusedBytes = reused });

        var missing = needed.Where(id => !cached.Contains(id) && !local.ContainsKey(id)).ToList();
        // The limit is read once here to choose how many ranges run at once; the throttle reads it
        // on each call, so a later change sets the rate of this download.
        long downloaded = await Download(source, manifest, missing, cache, limit(), token);
        report?.Invoke(new { type = "progress", phase = "assemble", completed = 0, total = manifest.Files.Count });
        // The staging folder is keyed by release id; Commit looks up staged files under the same
        // path.
        string staging = Path.Combine(state, "staging", manifest.ReleaseId);
        Directory.CreateDirectory(staging);
        int assembled = 0;
        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            string p = Paths.Under(staging, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            using (var output = File.Open(p, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                foreach (string id in file.Chunks)
                {
                    // Each chunk is read fully and rehashed before it is written. A cache entry or
                    // installed file that changed after planning then fails the install instead of
                    // producing a bad staged file.
                    var data = new byte[manifest.Chunks[id].Size];
                    if (local.TryGetValue(id, out var reuse))
                    {
                        using var sourceStream = File.OpenRead(reuse.Path);
                        // The offset was recorded by ReuseFromBaseline as the sum of the sizes of
                        // the preceding chunks in that installed file.
                        sourceStream.Position = reuse.Offset;
                        sourceStream.ReadExactly(data);
                    }
                    else
                    {
                        string cachedPath = Paths.Under(cache, id + ".bin");
                        using var sourceStream = File.OpenRead(cachedPath);
                        sourceStream.ReadExactly(data);
                    }
                    if (Format.Hash(data) != id) throw new InvalidDataException("Chunk hash mismatch");
                    output.Write(data);
                }
                // The file is flushed to disk before the whole-file hash check and before Commit
                // moves it.
                output.Flush(true);
            }
            if (!Matches(p, file.Size, file.Sha256)) throw new InvalidDataException("File verification failed: " + file.Path);
            assembled++;
            report?.Invoke(new { type = "progress", phase = "assemble", path = file.Path, completed = assembled, total = manifest.Files.Count });
        }

        // This calls Intact a second time, so inspected can grow by the hashed files again.
        var changed = manifest.Files.Where(x => !Intact(x)).ToList();
        // Removal candidates come only from the installed receipt; files no receipt lists are
        // never touched.
        var removedNames = installed?.Files.Where(x => !targetNames.Contains(x.Path)) ?? Enumerable.Empty<ReleaseFile>();
        // An old file is removed only if it is absent from the target, its path compared ignoring
        // case as release paths are, is not a player file, and still matches the old receipt.
        // Edited files stay.
        var removed = removedNames.Where(x => !Paths.IsPlayerFile(x.Path) && Matches(Paths.Under(game, x.Path), x.Size, x.Sha256)).ToList();
        long installBytes = changed.Concat(removed).Where(x => x.Path != "version.dat").Sum(x => x.Size);
        // Requires twice the changed and removed bytes plus 64 MiB. Example: 100 MiB of install
        // bytes needs 264 MiB free.
        Format.Require(new DriveInfo(Path.GetPathRoot(game)!).AvailableFreeSpace >= installBytes * 2 + (64L << 20), "Not enough disk space for transactional install");
        // The game that may be running from this folder is the installed release, or the target on a
        // first install.
        EnsureGameClosed(game, (installed ?? manifest).Executable);
        report?.Invoke(new { type = "ready", target = manifest.ReleaseId, changedFiles = changed.Count, removedFiles = removed.Count, installBytes });
        // The record is saved only after Commit returns, so a failed commit leaves no fast-path
        // record for this release.
        Commit(game, state, manifest, envelope, changed, removed, installed, options.Trust);
        InstalledReleaseCheck.Save(game, state, raw, envelope, manifest);
        return new InstallResult(manifest.ReleaseId, changed.Count, removed.Count, downloaded, reused, true, TrustedInstalled: trusted != null, InspectedBytes: inspected);
    }

    /// <summary>
    /// While a journal exists, Recover still needs the backups and Commit the staged files, so
    /// nothing is deleted.
    /// </summary>
    private static void PurgeTransientState(string state)
    {
        if (HasPendingTransaction(state)) return;
        foreach (string name in new[] { "chunks", "staging", "backups" })
            DeleteQuietly(Path.Combine(state, name));
    }

    /// <summary>
    /// Refuses when the directory or any ancestor is a reparse point. A failed check or delete is
    /// swallowed and leaves the folder in place.
    /// </summary>
    private static void DeleteQuietly(string directory)
    {
        if (!Directory.Exists(directory)) return;
        try { Paths.NoLinks(directory); Directory.Delete(directory, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    /// <summary>
    /// Makes two passes. The first picks installed files whose length matches and lists their
    /// still-needed, uncached chunks with offsets. The second reads and hashes them, adding only
    /// chunks that match to local. A read error abandons the rest of that file. The return value
    /// counts bytes read, matched or not.
    /// </summary>
    private long ReuseFromBaseline(string game, ReleaseManifest baseline, HashSet<string> needed,
        HashSet<string> cached, Dictionary<string, LocalChunk> local, CancellationToken token)
    {
        var files = new List<(string Path, string Relative, List<(string Id, long Offset, int Size)> Chunks)>();
        var candidate = new HashSet<string>(StringComparer.Ordinal);
        long required = 0, reused = 0;
        foreach (var file in baseline.Files)
        {
            string path = Paths.Under(game, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size) continue;
            List<(string Id, long Offset, int Size)>? selected = null;
            long offset = 0;
            foreach (string id in file.Chunks)
            {
                // Offsets accumulate from baseline chunk sizes. Example: chunks of 4, 6 and 2
                // bytes sit at offsets 0, 4 and 10.
                int size = baseline.Chunks[id].Size;
                if (needed.Contains(id) && !cached.Contains(id))
                {
                    (selected ??= []).Add((id, offset, size));
                    // Each candidate id adds to the progress total once, even when several files
                    // hold it.
                    if (candidate.Add(id)) required += size;
                }
                offset += size;
            }
            if (selected != null) files.Add((path, file.Path, selected));
        }
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            // Skips a file whose wanted chunks were all found in an earlier file.
            if (file.Chunks.All(x => local.ContainsKey(x.Id))) continue;
            try
            {
                using var stream = File.OpenRead(file.Path);
                foreach (var chunk in file.Chunks)
                {
                    token.ThrowIfCancellationRequested();
                    if (local.ContainsKey(chunk.Id)) continue;
                    var data = new byte[chunk.Size];
                    stream.Position = chunk.Offset;
                    stream.ReadExactly(data);
                    // Counted before the hash check, so reused can exceed required; the progress
                    // report clamps it with Math.Min.
                    reused += chunk.Size;
                    if (Format.Hash(data) == chunk.Id) local.Add(chunk.Id, new(file.Path, chunk.Offset, chunk.Size));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            report?.Invoke(new { type = "progress", phase = "reuse", path = file.Relative, completed = Math.Min(reused, required), total = required });
        }
        return reused;
    }

    /// <summary>
    /// Groups missing chunks by pack and sorts them by offset. Nearby chunks are merged into
    /// batches, and each batch becomes one range request. Each chunk in the response is gunzipped,
    /// hash-checked and written to the cache. Returns the sum of the batch spans, including the gap
    /// bytes between chunks.
    /// </summary>
    private async Task<long> Download(ReleaseSource source, ReleaseManifest manifest, List<string> missing, string cache, int limitKBps, CancellationToken token)
    {
        var batches = new List<List<string>>();
        foreach (var group in missing.GroupBy(id => manifest.Chunks[id].Pack))
        {
            List<string>? batch = null;
            long batchStart = 0, batchEnd = 0;
            foreach (string id in group.OrderBy(id => manifest.Chunks[id].Offset))
            {
                var chunk = manifest.Chunks[id];
                // A new batch starts when the span from the batch start would exceed 4 MiB, or
                // when the gap after the previous chunk exceeds 128 KiB. Example: a chunk ending
                // at 1 MiB followed by one starting 100 KiB later joins the same batch; the gap
                // bytes are downloaded and ignored.
                if (batch == null || chunk.Offset + chunk.CompressedSize - batchStart > 4L << 20 || chunk.Offset - batchEnd > 128L << 10)
                {
                    batch = []; batches.Add(batch); batchStart = chunk.Offset;
                }
                batch.Add(id);
                batchEnd = chunk.Offset + chunk.CompressedSize;
            }
        }
        long total = batches.Sum(b => manifest.Chunks[b[^1]].Offset + manifest.Chunks[b[^1]].CompressedSize - manifest.Chunks[b[0]].Offset), completed = 0;
        // One range runs at a time when a positive limit is set, two otherwise.
        using var concurrent = new SemaphoreSlim(limitKBps > 0 ? 1 : 2);
        var watch = Stopwatch.StartNew();

        async Task Fetch(List<string> ids)
        {
            await concurrent.WaitAsync(token);
            try
            {
                var chunk = manifest.Chunks[ids[0]];
                // The checked cast throws OverflowException for a span over int.MaxValue. Merged
                // batches stay within 4 MiB, so this can only happen with a single oversized
                // chunk.
                int length = checked((int)(manifest.Chunks[ids[^1]].Offset + manifest.Chunks[ids[^1]].CompressedSize - chunk.Offset));
                byte[] response = await source.Range(chunk.Pack, chunk.Offset, length, manifest.Packs[chunk.Pack].Size, token);
                if (response.Length != length) throw new IOException("Range response length mismatch");
                foreach (string id in ids)
                {
                    var item = manifest.Chunks[id];
                    var data = new byte[item.Size];
                    // Each chunk is sliced from the response at its offset relative to the first
                    // chunk of the batch.
                    using (var stream = new MemoryStream(response, (int)(item.Offset - chunk.Offset),
                        checked((int)item.CompressedSize), false))
                    using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
                        await gzip.ReadExactlyAsync(data, token);
                    if (Format.Hash(data) != id) throw new InvalidDataException("Chunk hash mismatch");
                    Format.AtomicWrite(Paths.Under(cache, id + ".bin"), data);
                }
            }
            finally { concurrent.Release(); }
            // Only batches that fully succeed add to completed.
            long after = Interlocked.Add(ref completed, manifest.Chunks[ids[^1]].Offset + manifest.Chunks[ids[^1]].CompressedSize - manifest.Chunks[ids[0]].Offset);
            // Rate in MiB/s; Math.Max avoids a zero divisor at the start. Example: 10 MiB after 5
            // seconds gives 2.
            double rate = after / Math.Max(.001, watch.Elapsed.TotalSeconds * 1024 * 1024);
            // ETA is the remaining MiB divided by the rate. Example: 20 MiB left at 2 MiB/s gives
            // 10 seconds.
            report?.Invoke(new { type = "progress", phase = "download", completed = after, total, mibPerSecond = Math.Round(rate, 2), etaSeconds = rate <= 0 || token.IsCancellationRequested ? 0 : (int)((total - after) / 1048576 / rate) });
        }
        // All batches start at once; the semaphore limits how many ranges are in flight.
        await Task.WhenAll(batches.Select(Fetch));
        return completed;
    }

    private static bool Inside(string parent, string child) => child.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The hash is computed only when the file exists and its length matches.
    /// </summary>
    private static bool Matches(string path, long size, string hash) => File.Exists(path) && new FileInfo(path).Length == size && Format.HashFile(path) == hash;

    /// <summary>
    /// Returns the verified receipt; throws if it belongs to another game or fails verification.
    /// </summary>
    private static ReleaseManifest? ReadInstalled(string state, TrustStore trust, string gameId)
    {
        string p = Path.Combine(state, "installed-release.json");
        if (!File.Exists(p)) return null;
        var m = Format.Read<SignedRelease>(File.ReadAllBytes(p)).Verify(trust);
        Format.Require(m.GameId == gameId, "Installed receipt belongs to another game");
        return m;
    }

    public static bool HasPendingTransaction(string state) => File.Exists(Path.Combine(state, "transaction.json"));

    /// <summary>
    /// Deletes only files listed in the signed receipt that still match it and are not player
    /// files. Edited files stay.
    /// </summary>
    public void Uninstall(string game, string state, TrustStore trust, string gameId)
    {
        var manifest = ReadInstalled(state, trust, gameId);
        Format.Require(manifest != null, "No signed ownership receipt; refusing to remove unknown files");
        EnsureGameClosed(game, manifest!.Executable);
        // The record is dropped before deleting, so a partly removed game cannot take the fast
        // path.
        InstalledReleaseCheck.Invalidate(state);
        // The version marker is deleted last.
        foreach (var file in manifest.Files.OrderBy(x => x.Path == "version.dat" ? 1 : 0))
        {
            string p = Paths.Under(game, file.Path);
            if (!Paths.IsPlayerFile(file.Path) && Matches(p, file.Size, file.Sha256)) File.Delete(p);
        }
        File.Delete(Paths.Under(state, "installed-release.json"));
        PurgeTransientState(state);
    }

    /// <summary>
    /// Checks only on Windows. Processes are matched by name, then by full main-module path, so a
    /// same-named program elsewhere is ignored. A process whose module cannot be read aborts with
    /// IOException.
    /// </summary>
    private static void EnsureGameClosed(string game, string executable)
    {
        if (!OperatingSystem.IsWindows()) return;
        string expected = Paths.Under(game, executable);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        using (process)
        {
            string? actual;
            try { actual = process.MainModule?.FileName; }
            catch (InvalidOperationException) { continue; } // Process exited between enumeration and inspection.
            catch (System.ComponentModel.Win32Exception) { throw new IOException("Cannot determine whether the game is running; close game processes before patching"); }
            Format.Require(!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase), "Close the game before installing an update");
        }
    }

    /// <summary>
    /// The journal is made durable before the first move. Each entry moves the original into
    /// backups and then the staged file into place. Committed is set only after every entry
    /// succeeds, and then Finish runs. Any exception rolls back through Recover and rethrows.
    /// </summary>
    private void Commit(string game, string state, ReleaseManifest manifest, SignedRelease envelope, List<ReleaseFile> changed, List<ReleaseFile> removed, ReleaseManifest? previous, TrustStore trust)
    {
        string id = Guid.NewGuid().ToString("N");
        var journal = new Transaction { Id = id, GameId = manifest.GameId, Target = envelope, Previous = File.Exists(Path.Combine(state, "installed-release.json")) ? Format.Read<SignedRelease>(File.ReadAllBytes(Path.Combine(state, "installed-release.json"))) : null };
        // Changed files come first with the version marker last among them, then removals.
        foreach (var f in changed.OrderBy(x => x.Path == "version.dat" ? 1 : 0).Concat(removed))
        {
            string target = Paths.Under(game, f.Path);
            bool exists = File.Exists(target);
            // OriginalHash is taken from disk now; the move loop requires the file to still match
            // it.
            journal.Entries.Add(new() { Path = f.Path, Remove = removed.Contains(f), OriginalHash = exists ? Format.HashFile(target) : null, TargetHash = removed.Contains(f) ? null : f.Sha256 });
        }
        string transaction = Path.Combine(state, "transaction.json");
        // Written before any move, so a crash at any later point leaves a journal Recover can act
        // on.
        Format.AtomicWrite(transaction, Format.Bytes(journal));
        try
        {
            int index = 0;
            foreach (var e in journal.Entries)
            {
                string target = Paths.Under(game, e.Path), backup = Paths.Under(Path.Combine(state, "backups", id), e.Path);
                FaultHook?.Invoke("before", index);
                if (e.OriginalHash != null)
                {
                    Format.Require(File.Exists(target) && Format.HashFile(target) == e.OriginalHash, "Managed file changed during commit");
                    // Backups go under `backups/<journal id>/<path>`, which is where Recover looks
                    // for them.
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!); File.Move(target, backup);
                }
                FaultHook?.Invoke("backup", index);
                if (!e.Remove)
                {
                    string staged = Paths.Under(Path.Combine(state, "staging", manifest.ReleaseId), e.Path);
                    // The staged file is rehashed against the journal's TargetHash right before
                    // the move.
                    Format.Require(File.Exists(staged) && Format.HashFile(staged) == e.TargetHash, "Staged file changed before commit");
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Move(staged, target);
                }
                FaultHook?.Invoke("installed", index);
                index++;
                report?.Invoke(new { type = "progress", phase = "install", path = e.Path, completed = index, total = journal.Entries.Count });
            }
            journal.Committed = true;
            // If a crash happens before this write, Committed is still false and Recover rolls
            // back; after it, Recover checks the game and finishes.
            Format.AtomicWrite(transaction, Format.Bytes(journal));
            FaultHook?.Invoke("committed", journal.Entries.Count);
            Finish(state, journal);
        }
        catch
        {
            // If Recover itself throws here, its exception propagates instead of the original one.
            Recover(game, state, trust, manifest.GameId);
            throw;
        }
    }

    /// <summary>
    /// Does nothing without a journal. It checks every entry against the signed target and previous
    /// releases. A committed journal is finished once all target files match. Otherwise entries are
    /// undone in reverse order, and every check must pass before the journal is deleted.
    /// </summary>
    public void Recover(string game, string state, TrustStore trust, string gameId)
    {
        string transaction = Path.Combine(state, "transaction.json");
        if (!File.Exists(transaction)) return;
        // Invalidated first, so no fast path can trust the game while a journal is pending.
        InstalledReleaseCheck.Invalidate(state);
        Paths.NoLinks(transaction);
        var journal = Format.Read<Transaction>(File.ReadAllBytes(transaction));
        // The id must be 32 lowercase hex digits, as Guid "N" produces, because it names a backups
        // folder.
        Format.Require(journal.GameId == gameId && Regex.IsMatch(journal.Id, "^[a-f0-9]{32}$"), "Invalid transaction identity");
        var targetRelease = journal.Target.Verify(trust);
        var previous = journal.Previous?.Verify(trust);
        Format.Require(targetRelease.GameId == gameId && (previous == null || previous.GameId == gameId), "Transaction release mismatch");
        EnsureGameClosed(game, targetRelease.Executable);
        // Paths are compared ignoring case; ToDictionary throws if a release lists two paths
        // differing only in case.
        var targetFiles = targetRelease.Files.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
        var previousFiles = previous?.Files.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase) ?? [];
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in journal.Entries)
        {
            Paths.ValidateRelative(e.Path);
            Format.Require(paths.Add(e.Path) && !Paths.IsPlayerFile(e.Path), "Invalid transaction path");
            Format.Require(e.OriginalHash == null || Format.IsHash(e.OriginalHash), "Invalid original hash");
            // A removal must be listed in the previous release, absent from the target, and carry
            // no target hash. Any other entry must carry the signed target hash.
            Format.Require(e.Remove ? previousFiles.ContainsKey(e.Path) && !targetFiles.ContainsKey(e.Path) && e.TargetHash == null
                : targetFiles.TryGetValue(e.Path, out var f) && f.Sha256 == e.TargetHash, "Transaction differs from signed release");
        }
        if (journal.Committed)
        {
            // One mismatch throws and keeps the journal, so the next run retries this check.
            foreach (var f in targetRelease.Files) Format.Require(Matches(Paths.Under(game, f.Path), f.Size, f.Sha256), "Committed game needs repair; receipt not accepted");
            Finish(state, journal);
            return;
        }
        // Reverse order undoes later moves first.
        foreach (var e in journal.Entries.AsEnumerable().Reverse())
        {
            string target = Paths.Under(game, e.Path), backup = Paths.Under(Path.Combine(state, "backups", journal.Id), e.Path);
            // There are three cases. With a backup, the original was moved aside: the new file, if
            // present, must match the target before it is replaced. With no original, the file was
            // new and is deleted if it matches the target. Otherwise the original was never moved
            // and must still match.
            if (File.Exists(backup))
            {
                Format.Require(e.OriginalHash != null && Format.HashFile(backup) == e.OriginalHash, "Rollback backup is corrupt");
                if (File.Exists(target))
                {
                    Format.Require(e.TargetHash != null && Format.HashFile(target) == e.TargetHash, "Rollback refuses to overwrite an unexpected file");
                    File.Delete(target);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Move(backup, target);
            }
            else if (e.OriginalHash == null)
            {
                if (File.Exists(target))
                {
                    Format.Require(e.TargetHash != null && Format.HashFile(target) == e.TargetHash, "Rollback refuses to remove an unexpected file");
                    File.Delete(target);
                }
            }
            else Format.Require(File.Exists(target) && Format.HashFile(target) == e.OriginalHash, "Rollback cannot find the original file");
        }
        // Validate every reverse operation before deleting the durable recovery record.
        File.Delete(transaction);
        DeleteQuietly(Path.Combine(state, "backups", journal.Id));
        report?.Invoke(new { type = "recovered", gameId, action = "rollback" });
    }

    /// <summary>
    /// The receipt is written before the journal is deleted. A crash between the two leaves a
    /// committed journal, which Recover rechecks and finishes again.
    /// </summary>
    private static void Finish(string state, Transaction journal)
    {
        Format.AtomicWrite(Path.Combine(state, "installed-release.json"), Format.Bytes(journal.Target));
        File.Delete(Path.Combine(state, "transaction.json"));
        DeleteQuietly(Path.Combine(state, "backups", journal.Id));
    }
}

/// <summary>
/// Validates release-relative paths, which use forward slashes, and maps them under a root.
/// </summary>
public static class Paths
{
    /// <summary>
    /// Player files are never deleted by uninstall, removal or recovery; the listed paths and
    /// prefixes are compared ignoring case.
    /// </summary>
    public static bool IsPlayerFile(string path) => path.Equals("cfg/favourites.cfg", StringComparison.OrdinalIgnoreCase)
        || path.Equals("cfg/history.cfg", StringComparison.OrdinalIgnoreCase)
        || path.Equals("launcher_settings.ini", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(".patch", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(".ranpack-stage-", StringComparison.OrdinalIgnoreCase)
        || new[] { "logs/", "screenshots/", "OfflineSaves/" }.Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    public static void ValidateRelative(string path)
    {
        // Paths must be non-blank, at most 220 characters, forward-slash only, and relative.
        Format.Require(!string.IsNullOrWhiteSpace(path) && path.Length <= 220 && !path.Contains('\\') && !path.StartsWith('/') && !Path.IsPathRooted(path), "Invalid relative path");
        foreach (string part in path.Split('/'))
        {
            // Rejects empty, "." and ".." segments, trailing dots or spaces, control characters
            // and characters invalid in Windows names.
            Format.Require(part is not ("" or "." or "..") && !part.EndsWith('.') && !part.EndsWith(' ') && !part.Any(c => c < ' ' || ":*?\"<>|".Contains(c)), "Unsafe path: " + path);
            // Only the text before the first dot is tested. Example: "nul.txt" is rejected, while
            // "console.txt" passes because "console" does not match the whole pattern.
            Format.Require(!Regex.IsMatch(part.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Reserved path: " + path);
        }
    }

    public static string Under(string root, string relative)
    {
        ValidateRelative(relative);
        root = Path.GetFullPath(root);
        string result = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The appended separator stops a sibling such as "game2" from passing as inside "game".
        Format.Require(result.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Path escapes root");
        NoLinks(root);
        NoLinks(result);
        return result;
    }

    /// <summary>
    /// Walks from the path up through each ancestor to the volume root; parts that do not exist yet
    /// are skipped.
    /// </summary>
    public static void NoLinks(string path)
    {
        string full = Path.GetFullPath(path);
        for (string? cur = full; cur != null; cur = Path.GetDirectoryName(cur))
        {
            try { Format.Require((File.GetAttributes(cur) & FileAttributes.ReparsePoint) == 0, "Links/reparse points are not permitted: " + cur); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Yields files recursively in ordinal order, checking every entry for reparse points before
    /// descending into it or returning it.
    /// </summary>
    public static IEnumerable<string> Files(string root)
    {
        NoLinks(root);
        foreach (string entry in Directory.EnumerateFileSystemEntries(root).Order(StringComparer.Ordinal))
        {
            NoLinks(entry);
            if (Directory.Exists(entry)) foreach (var f in Files(entry)) yield return f;
            else yield return entry;
        }
    }
}
