/*
 * Records a verified installation in a state directory so a later run can confirm it cheaply
 * instead of re-checking every file. Save writes the signed release envelope as a receipt, then a
 * small JSON record. That record binds the game root, game, release and executable to hashes of
 * the envelope bytes as received and of the stored receipt. TryUse reloads both, re-verifies the
 * signature against the trust store, and checks the executable's size and the version marker's
 * hash. TryBaseline returns the stored manifest with looser matching and no disk checks.
 * Invalidate deletes the record, so both lookups fail until Save runs again.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text.Json;

namespace Ran.Patching;

/// <summary>
/// Settings for one run. TryUse compares the expected manifest hash, release and executable exactly
/// with the saved record, so a null expectation never matches a saved non-empty value.
/// </summary>
public sealed record InstallOptions(
    string ManifestLocation,
    string GameRoot,
    string StateRoot,
    string GameId,
    TrustStore Trust,
    bool VerifyOnly = false,
    int DownloadLimitKBps = 0,
    string? ManifestSha256 = null,
    string? ExpectedRelease = null,
    string? ExpectedExecutable = null,
    bool CheckInstalledRelease = false,
    bool TrustInstalled = false);

internal static class InstalledReleaseCheck
{
    private const string FileName = "checked-installation.json";

    /// <summary>
    /// Only the check record is removed, and that is enough. TryUse and TryBaseline both require
    /// it, while the receipt stays in place.
    /// </summary>
    public static void Invalidate(string state)
    {
        var path = Paths.Under(state, FileName);
        if (File.Exists(path)) File.Delete(path);
    }

    public static bool TryUse(
        InstallOptions options,
        string game,
        string state)
    {
        var checkedPath = Paths.Under(state, FileName);
        var installedPath = Paths.Under(state, "installed-release.json");
        if (!File.Exists(checkedPath) || !File.Exists(installedPath)) return false;
        try
        {
            // Caps memory before whole-file reads: 8 KiB for the record and 32 MiB for the
            // receipt. A larger file counts as no usable record.
            if (new FileInfo(checkedPath).Length > 8192 || new FileInfo(installedPath).Length > 32 * 1024 * 1024) return false;
            var check = Format.Read<CheckedInstallation>(File.ReadAllBytes(checkedPath));
            // Every bound value must equal the current run's. The game root is compared
            // case-insensitively and the rest ordinally.
            if (check.Schema != 1 ||
                check.GameId != options.GameId ||
                check.ReleaseId != options.ExpectedRelease ||
                check.ManifestSha256 != options.ManifestSha256 ||
                check.Executable != options.ExpectedExecutable ||
                !StringComparer.OrdinalIgnoreCase.Equals(check.GameRoot, game)) return false;
            var installedBytes = File.ReadAllBytes(installedPath);
            // The receipt bytes must hash to the value Save stored, so any later edit to
            // installed-release.json is rejected.
            if (Format.Hash(installedBytes) != check.InstalledReceiptSha256) return false;
            var envelope = Format.Read<SignedRelease>(installedBytes);
            // Verify re-checks the signature and runs Validate. A signer removed from the trust
            // store therefore stops this shortcut, and a thrown error becomes false only if it is
            // one of the caught types.
            var manifest = envelope.Verify(options.Trust);
            if (manifest.GameId != options.GameId ||
                manifest.ReleaseId != options.ExpectedRelease ||
                manifest.Executable != options.ExpectedExecutable) return false;

            var executablePath = Paths.Under(game, manifest.Executable);
            // Single throws when the executable is listed zero or several times. That
            // InvalidOperationException is caught below and turns into false.
            var execEntry = manifest.Files.Single(file => file.Path == manifest.Executable);
            // The executable is checked by existence and size only. Its hash is not computed here.
            if (!File.Exists(executablePath) || new FileInfo(executablePath).Length != execEntry.Size) return false;
            var markerEntry = manifest.Files.Single(file => file.Path == "version.dat");
            var markerPath = Paths.Under(game, markerEntry.Path);
            // The version marker is at most 64 bytes, so it is fully hashed and compared with the
            // signed hash.
            return markerEntry.Size <= 64 && File.Exists(markerPath) &&
                new FileInfo(markerPath).Length == markerEntry.Size &&
                Format.HashFile(markerPath) == markerEntry.Sha256;
        }
        catch (Exception error) when (error is IOException or JsonException or CryptographicException or ArgumentException or InvalidOperationException or FormatException or NullReferenceException)
        {
            return false;
        }
    }

    /// <summary>
    /// The caller need not know the release, executable or manifest hash. These only have to agree
    /// between the record and the signed receipt, and no game files are inspected.
    /// </summary>
    public static ReleaseManifest? TryBaseline(
        TrustStore trust,
        string gameId,
        string game,
        string state)
    {
        var checkedPath = Paths.Under(state, FileName);
        var installedPath = Paths.Under(state, "installed-release.json");
        if (!File.Exists(checkedPath) || !File.Exists(installedPath)) return null;
        try
        {
            if (new FileInfo(checkedPath).Length > 8192 || new FileInfo(installedPath).Length > 32 * 1024 * 1024) return null;
            var check = Format.Read<CheckedInstallation>(File.ReadAllBytes(checkedPath));
            if (check.Schema != 1 || check.GameId != gameId || !StringComparer.OrdinalIgnoreCase.Equals(check.GameRoot, game)) return null;
            var installedBytes = File.ReadAllBytes(installedPath);
            if (Format.Hash(installedBytes) != check.InstalledReceiptSha256) return null;
            var manifest = Format.Read<SignedRelease>(installedBytes).Verify(trust);
            return manifest.GameId == gameId && manifest.ReleaseId == check.ReleaseId && manifest.Executable == check.Executable ? manifest : null;
        }
        catch (Exception error) when (error is IOException or JsonException or CryptographicException or ArgumentException or InvalidOperationException or FormatException or NullReferenceException)
        {
            return null;
        }
    }

    /// <summary>
    /// The receipt is written before the record. If the run stops in between, the old record's
    /// receipt hash no longer matches the new receipt bytes, so TryUse fails.
    /// </summary>
    public static void Save(
        string game,
        string state,
        byte[] envelopeBytes,
        SignedRelease envelope,
        ReleaseManifest manifest)
    {
        // The envelope is re-serialized here, so the receipt hash covers these bytes.
        // ManifestSha256 instead covers envelopeBytes exactly as received.
        var installedBytes = Format.Bytes(envelope);
        Format.AtomicWrite(Paths.Under(state, "installed-release.json"), installedBytes);
        var check = new CheckedInstallation
        {
            GameRoot = game,
            GameId = manifest.GameId,
            ReleaseId = manifest.ReleaseId,
            Executable = manifest.Executable,
            ManifestSha256 = Format.Hash(envelopeBytes),
            InstalledReceiptSha256 = Format.Hash(installedBytes)
        };
        Format.AtomicWrite(Paths.Under(state, FileName), Format.Bytes(check));
    }

    /// <summary>
    /// Schema defaults to 1, and both readers reject any other value.
    /// </summary>
    private sealed class CheckedInstallation
    {
        public int Schema { get; set; } = 1;
        public string GameRoot { get; set; } = "";
        public string GameId { get; set; } = "";
        public string ReleaseId { get; set; } = "";
        public string Executable { get; set; } = "";
        public string ManifestSha256 { get; set; } = "";
        public string InstalledReceiptSha256 { get; set; } = "";
    }
}
