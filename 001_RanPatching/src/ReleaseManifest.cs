/*
 * Defines a release manifest, its chunk and pack records, and the RSA-PSS envelope that carries
 * it. Each file is rebuilt from chunks, and each chunk is a byte range inside a compressed pack.
 * Validate enforces identity formats, size limits and path rules, and checks that every
 * file-to-chunk and chunk-to-pack reference resolves within bounds. Sign validates and serializes
 * a manifest, then signs those bytes with SHA-256. Verify checks the signer against a TrustStore
 * and verifies the signature before parsing, then validates what it parsed, so it only returns a
 * signed, valid manifest.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Ran.Patching;

/// <summary>Staged update description.</summary>
public sealed class ReleaseManifest
{
    /// <summary>Signed format family.</summary>
    public int Protocol { get; set; } = 1;
    /// <summary>
    /// Validate accepts only 1 or 2 here.
    /// </summary>
    public int RequiredPatcherVersion { get; set; } = 2;
    /// <summary>
    /// Validate requires at least 11.
    /// </summary>
    public int MinimumLauncherVersion { get; set; } = 11;
    public string GameId { get; set; } = "";
    public string ReleaseId { get; set; } = "";
    public int GameVersion { get; set; }
    public string Executable { get; set; } = "";
    /// <summary>
    /// Only "gear-v1" and "fixed64-v1" pass Validate.
    /// </summary>
    public string Chunking { get; set; } = "gear-v1";
    public string? SourceCommit { get; set; }
    /// <summary>
    /// When SharedDataFingerprint is set, Validate requires this to be positive. A version without
    /// a fingerprint is allowed.
    /// </summary>
    public int? NetworkCompatibilityVersion { get; set; }
    public string? SharedDataFingerprint { get; set; }
    /// <summary>Authenticated Ran product facts; null preserves existing signed form.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public RanReleaseInfo? RanRelease { get; set; }
    public List<ReleaseFile> Files { get; set; } = [];
    /// <summary>
    /// Keys are chunk hashes; each chunk names its pack by that pack's key here.
    /// </summary>
    public Dictionary<string, ReleaseChunk> Chunks { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys must be "packs/" plus the pack's own hash plus ".bin".
    /// </summary>
    public Dictionary<string, ReleasePack> Packs { get; set; } = new(StringComparer.Ordinal);

    public void Validate()
    {
        Format.Require(Protocol == 1 && RequiredPatcherVersion is > 0 and <= 2, "Unsupported patch protocol/helper version");
        Format.Require(MinimumLauncherVersion >= 11 && GameVersion > 0, "Invalid version requirements");
        Format.Require(Regex.IsMatch(GameId, "^[a-zA-Z0-9][a-zA-Z0-9_-]{0,79}$") && Regex.IsMatch(ReleaseId, "^[a-zA-Z0-9][a-zA-Z0-9._-]{0,119}$"), "Invalid game/release identity");
        Format.Require(Chunking is "gear-v1" or "fixed64-v1", "Unknown chunking algorithm");
        Paths.ValidateRelative(Executable); Format.Require(Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase), "Expected game executable");
        Format.Require(Files.Count is > 0 and <= 100_000 && Chunks.Count <= 1_000_000 && Packs.Count <= 100_000, "Release limits exceeded");
        // Both sets compare case-insensitively, so "A.dat" and "a.dat" count as duplicate files.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            Paths.ValidateRelative(file.Path); Format.Require(!Paths.IsPlayerFile(file.Path) && names.Add(file.Path), "Duplicate or player-owned path: " + file.Path);
            Format.Require(Format.IsHash(file.Sha256) && file.Size is >= 0 and <= 9_007_199_254_740_991, "Invalid file integrity data");
            // The summed chunk sizes must equal the file size, and checked addition throws on
            // overflow. For example, chunks of 524288 and 1000 bytes fit a 525288-byte file. An
            // empty chunk list only fits size 0.
            long total = 0; foreach (var id in file.Chunks) { Format.Require(Chunks.ContainsKey(id), "Unknown file chunk"); total = checked(total + Chunks[id].Size); } Format.Require(total == file.Size, "File chunk lengths do not match");
            // Collects every ancestor directory with '/' separators. For example, "a/b/c.txt" adds
            // "a/b" and "a".
            for (var directory = Path.GetDirectoryName(file.Path)?.Replace('\\', '/'); directory is { Length: > 0 }; directory = Path.GetDirectoryName(directory)?.Replace('\\', '/')) directories.Add(directory);
        }
        // A file path may not also be another file's directory, as with "data" alongside
        // "data/x.bin".
        Format.Require(!names.Overlaps(directories) && names.Contains(Executable) && names.Contains("version.dat"), "Conflicting paths or missing executable/version marker");
        foreach (var pack in Packs)
        {
            Paths.ValidateRelative(pack.Key);
            // A pack's name is derived from its hash, so its location is content-addressed, and
            // its size is capped at 64 MiB.
            Format.Require(pack.Key == "packs/" + pack.Value.Sha256 + ".bin" && Format.IsHash(pack.Value.Sha256) && pack.Value.Size is > 0 and <= 64 * 1024 * 1024, "Invalid pack");
        }
        foreach (var chunk in Chunks)
        {
            // Chunks decompress to at most 512 KiB. The compressed size may be up to 4096 bytes
            // larger than that, for data that does not shrink.
            var value = chunk.Value; Format.Require(Format.IsHash(chunk.Key) && value.Size is > 0 and <= 512 * 1024 && value.CompressedSize is > 0 and <= 512 * 1024 + 4096, "Invalid chunk");
            // Keeps the whole compressed range inside its pack. A 1000-byte pack with a 300-byte
            // chunk allows offsets 0 through 700.
            Format.Require(Packs.TryGetValue(value.Pack, out var pack) && value.Offset >= 0 && value.Offset <= pack.Size - value.CompressedSize, "Invalid chunk range");
        }
        if (SharedDataFingerprint is not null) Format.Require(Format.IsHash(SharedDataFingerprint) && NetworkCompatibilityVersion is > 0, "Invalid network compatibility record");
        // RanRelease must be present exactly when at least one file is a packed path.
        Format.Require(Files.Any(file => RanReleaseInfo.IsPackedPath(file.Path)) == (RanRelease is not null), "Packed RAN content requires its signed product receipt");
        RanRelease?.Validate(Files, GameId);
    }
}

/// <summary>One materialized file, including the chunk IDs needed for independent rebuild.</summary>
public sealed class ReleaseFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public List<string> Chunks { get; set; } = [];
}

/// <summary>Range within an immutable compressed pack.</summary>
public sealed class ReleaseChunk
{
    public string Pack { get; set; } = "";
    public long Offset { get; set; }
    public int CompressedSize { get; set; }
    public int Size { get; set; }
}

/// <summary>Whole-pack verification metadata.</summary>
public sealed class ReleasePack
{
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

/// <summary>Canonical RSA-PSS envelope; payload bytes are the signed manifest.</summary>
public sealed class SignedRelease
{
    public int Schema { get; set; } = 1;
    public string KeyId { get; set; } = "";
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";

    public static SignedRelease Sign(ReleaseManifest manifest, RSA key)
    {
        // Validation runs before serialization, so an invalid manifest is never signed.
        manifest.Validate(); var payload = Format.Bytes(manifest);
        return new SignedRelease { KeyId = KeyName(key), Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) };
    }

    public ReleaseManifest Verify(TrustStore trust)
    {
        // The base64 length limit matches 32 MiB of decoded payload and is checked before
        // decoding. The key id lookup is ordinal.
        Format.Require(Schema == 1 && Payload.Length <= 32L * 1024 * 1024 * 4 / 3 && trust.Keys.ContainsKey(KeyId), "Untrusted release signer/schema");
        // Recomputing KeyName rejects a trust entry whose id is not the fingerprint of its own PEM
        // key.
        using var rsa = RSA.Create(); rsa.ImportFromPem(trust.Keys[KeyId]); Format.Require(rsa.KeySize >= 3072 && KeyName(rsa) == KeyId, "Invalid trusted key");
        var payload = Convert.FromBase64String(Payload);
        // The signature is checked over the decoded bytes, and the JSON is parsed only after it
        // passes.
        Format.Require(rsa.VerifyData(payload, Convert.FromBase64String(Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss), "Release signature mismatch");
        var manifest = Format.Read<ReleaseManifest>(payload); manifest.Validate(); return manifest;
    }

    /// <summary>
    /// The id is the first 24 characters of Format.Hash over the DER SubjectPublicKeyInfo.
    /// </summary>
    public static string KeyName(RSA key) => Format.Hash(key.ExportSubjectPublicKeyInfo())[..24];
}

/// <summary>Public keys embedded in the launcher/helper.</summary>
public sealed class TrustStore
{
    /// <summary>
    /// Maps key id to PEM public key, with ordinal lookup.
    /// </summary>
    public Dictionary<string, string> Keys { get; set; } = new(StringComparer.Ordinal);
}
