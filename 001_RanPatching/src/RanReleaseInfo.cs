/*
 * Reads and checks the public release metadata of a RAN client artifact, and fetches its manifest
 * and pack byte ranges from a local directory or an HTTPS host. FromArtifact checks the artifact's
 * format tag and deserializes its "ranRelease" object. Validate then checks the identity and
 * digest fields, requires four inventory files to carry the recorded hashes, and rejects loose
 * metadata paths. ReleaseSource reads a manifest of at most 32 MiB, or exactly the requested span
 * of a pack, under timeouts. When its Throttle field is set, each chunk of a remote range is
 * reported to it, and TransferThrottle.Account has a matching signature.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ran.Patching;

/// <summary>Public provenance for a RAN artifact. The ranpack is the runtime identity;
/// deployment topology and server-only metadata intentionally live elsewhere.</summary>
public sealed class RanReleaseInfo
{
    /// <summary>
    /// FromArtifact compares the artifact's "format" property against this value.
    /// </summary>
    public const string ArtifactFormat = "ran-unity-client-v1";

    /// <summary>
    /// The defaults match the identity Validate demands, except ServiceId, which must equal the
    /// game argument passed to Validate.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string ProductId { get; set; } = "ran-unity";
    public string ServiceId { get; set; } = "";
    public string Platform { get; set; } = "StandaloneWindows64";
    public string Role { get; set; } = "client";
    public int PackRuntime { get; set; } = 1;
    /// <summary>
    /// Each of these three ids must be 1 to 128 characters drawn from letters, digits, dot,
    /// underscore and hyphen.
    /// </summary>
    public string ContentReleaseId { get; set; } = "";
    public string ContentId { get; set; } = "";
    public string PairSetId { get; set; } = "";
    /// <summary>
    /// All seven digests must pass Format.IsHash, but only the last four are compared against
    /// inventory entries.
    /// </summary>
    public string RuntimeSourceSha256 { get; set; } = "";
    public string SourceCatalogSha256 { get; set; } = "";
    public string ServerReceiptSha256 { get; set; } = "";
    public string PublicRuntimeSha256 { get; set; } = "";
    public string ContentDatSha256 { get; set; } = "";
    public string GameDataSha256 { get; set; } = "";
    public string ClientConfigSha256 { get; set; } = "";

    /// <summary>
    /// For example, "Client_Data/StreamingAssets/GameData.ranpack" matches by suffix, while
    /// "bundles/content.dat" matches only as that exact path, ignoring case.
    /// </summary>
    public static bool IsPackedPath(string path) =>
        path.Equals("bundles/content.dat", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".ranpack", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in order (identity, ids, digest format, inventory hashes, loose files), and the
    /// first Format.Require that does not hold ends validation.
    /// </summary>
    public void Validate(IEnumerable<ReleaseFile> files, string game)
    {
        Format.Require(Schema == 1 && ProductId == "ran-unity" && Role == "client" &&
                       ServiceId == game && Platform == "StandaloneWindows64" && PackRuntime == 1,
            "Unsupported RAN release identity");
        foreach (var id in new[] { ContentReleaseId, ContentId, PairSetId })
            Format.Require(!string.IsNullOrEmpty(id) && id.Length <= 128 &&
                           System.Text.RegularExpressions.Regex.IsMatch(id, "^[a-zA-Z0-9._-]+$"),
                "Invalid RAN content identity");
        foreach (var digest in new[] {
            RuntimeSourceSha256, SourceCatalogSha256, ServerReceiptSha256,
            PublicRuntimeSha256, ContentDatSha256, GameDataSha256, ClientConfigSha256 })
            Format.Require(Format.IsHash(digest), "Invalid RAN integrity field");

        // ToDictionary throws on two files with the same Path. Lookups are ordinal and
        // case-sensitive, unlike IsLooseMetadata, which ignores case.
        var byPath = files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var required = new Dictionary<string, string> {
            ["public-runtime.json"] = PublicRuntimeSha256,
            ["bundles/content.dat"] = ContentDatSha256,
            ["Client_Data/StreamingAssets/GameData.ranpack"] = GameDataSha256,
            ["client.ranpack"] = ClientConfigSha256
        };
        // Each required path must be present and its Sha256 string must equal the recorded digest
        // exactly.
        foreach (var item in required)
            Format.Require(byPath.TryGetValue(item.Key, out var file) && file.Sha256 == item.Value,
                "RAN pack/receipt differs from signed inventory: " + item.Key);
        // A single flagged path rejects the whole release.
        Format.Require(!byPath.Keys.Any(IsLooseMetadata), "RAN Client contains loose metadata or private/build-only files");
    }

    /// <summary>
    /// For example, "bundles/notes.txt" and "Game.pdb" are flagged, but "bundles/content.dat" is
    /// not.
    /// </summary>
    public static bool IsLooseMetadata(string path) =>
        path.Equals("network-config.json", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("Client_Data/StreamingAssets/GameData/", StringComparison.OrdinalIgnoreCase) ||
        (path.StartsWith("bundles/", StringComparison.OrdinalIgnoreCase) &&
            (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
             path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))) ||
        path.Contains("DontShip", StringComparison.OrdinalIgnoreCase) ||
        path.Contains("DoNotShip", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This only extracts the metadata, and callers still need Validate. A JSON null for
    /// "ranRelease" deserializes to null and is turned into InvalidDataException.
    /// </summary>
    internal static RanReleaseInfo FromArtifact(JsonElement root)
    {
        Format.Require(root.GetProperty("format").GetString() == ArtifactFormat, "Unsupported RAN artifact");
        return JsonSerializer.Deserialize<RanReleaseInfo>(
            root.GetProperty("ranRelease").GetRawText(), Format.Json) ??
            throw new InvalidDataException("Missing RAN release metadata");
    }
}

public sealed class ReleaseSource : IDisposable
{
    /// <summary>
    /// Only remote Range reads use this. It is called after each received chunk with that chunk's
    /// byte count.
    /// </summary>
    internal Func<int, CancellationToken, Task>? Throttle;
    private readonly string? local;
    private readonly Uri? remote;
    private readonly HttpClient http;

    public bool IsRemote => remote != null;
    public ReleaseSource(string manifestLocation)
    {
        // With redirects disabled, a 3xx reply fails the status checks. Decompression is turned
        // off, so the received bytes and Content-Length are the raw stored bytes that ranges
        // address.
        http = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None
        })
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
        // Only absolute http or https URIs are remote, and any other location is treated as a
        // local file path.
        if (Uri.TryCreate(manifestLocation, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https")
        {
            Format.Require(uri.Scheme == "https" || uri.IsLoopback,
                "Plain HTTP is only allowed for loopback test hosts");
            // A manifest URL must carry no credentials, query or fragment.
            Format.Require(string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Fragment) &&
                           string.IsNullOrEmpty(uri.Query), "Invalid immutable manifest URL");
            remote = uri;
        }
        else
        {
            local = Path.GetFullPath(manifestLocation);
            Paths.NoLinks(local);
        }
    }

    public async Task<byte[]> Manifest(CancellationToken token)
    {
        // This 30-second deadline covers the whole local read, or a remote fetch until headers
        // arrive. After that, ReadBounded's per-read idle limit governs.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        token = timeout.Token;
        if (local != null)
        {
            // 32 MiB is 33,554,432 bytes, and the file size is checked before anything is read.
            Format.Require(new FileInfo(local).Length <= 32 * 1024 * 1024, "Manifest too large");
            return await File.ReadAllBytesAsync(local, token);
        }
        using var response = await http.GetAsync(
            remote!, HttpCompletionOption.ResponseHeadersRead, token);
        timeout.CancelAfter(Timeout.InfiniteTimeSpan);
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new HttpRequestException("Manifest HTTP status: " + (int)response.StatusCode,
                null, response.StatusCode);
        using var input = await response.Content.ReadAsStreamAsync(token);
        return await ReadBounded(input, 32 * 1024 * 1024, null, token);
    }

    public async Task<byte[]> Range(string pack, long offset, int count, long total, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        token = timeout.Token;
        Paths.ValidateRelative(pack);
        // Writing the bound as offset <= total - count avoids overflow in offset + count. For
        // example, with total 100 and count 40, offsets 0 to 60 are allowed.
        Format.Require(offset >= 0 && count > 0 && offset <= total - count, "Invalid requested range");
        if (local != null)
        {
            // A local pack is resolved under the manifest's directory.
            var path = Paths.Under(Path.GetDirectoryName(local)!, pack);
            using var input = File.OpenRead(path);
            // The file must be exactly the size the caller expects, so a replaced pack fails
            // before any bytes are returned.
            Format.Require(input.Length == total, "Local pack size mismatch");
            input.Position = offset;
            var bytes = new byte[count];
            await input.ReadExactlyAsync(bytes, token);
            return bytes;
        }
        // The pack name resolves against the manifest URL, replacing its last path segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(remote!, pack));
        // The range end is inclusive: offset 1000 and count 500 send bytes=1000-1499.
        request.Headers.Range = new(offset, offset + count - 1);
        request.Headers.AcceptEncoding.ParseAdd("identity");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // Once headers arrive the request deadline is lifted, and slow bodies are bounded by
        // ReadBounded's idle timeout instead.
        timeout.CancelAfter(Timeout.InfiniteTimeSpan);
        Format.Require(response.StatusCode == System.Net.HttpStatusCode.PartialContent,
            "Pack host must honor HTTP Range (206), got " + (int)response.StatusCode);
        var range = response.Content.Headers.ContentRange;
        // Content-Range must repeat exactly the requested span and report the full pack size as
        // total.
        Format.Require(range is { Unit: "bytes" } && range.From == offset && range.To == offset + count - 1 &&
                       range.Length == total, "Content-Range mismatch");
        Format.Require(response.Content.Headers.ContentLength == count &&
                       response.Content.Headers.ContentEncoding.Count == 0,
            "Pack transfer length/encoding mismatch");
        using var stream = await response.Content.ReadAsStreamAsync(token);
        // Passing count as both limit and exact length means the body must be exactly count bytes.
        return await ReadBounded(stream, count, count, token, Throttle);
    }

    /// <summary>
    /// Each read must finish within 30 seconds. The size limit is checked before writing, so no
    /// more than limit bytes are ever buffered.
    /// </summary>
    private static async Task<byte[]> ReadBounded(Stream input, int limit, int? exact, CancellationToken token,
        Func<int, CancellationToken, Task>? throttle = null)
    {
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            int read;
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                idle.CancelAfter(TimeSpan.FromSeconds(30));
                read = await input.ReadAsync(buffer, idle.Token);
            }
            if (read == 0) break;
            Format.Require(output.Length + read <= limit, "Response exceeds expected size");
            output.Write(buffer, 0, read);
            // The throttle receives the outer token, so pacing delays do not count toward the
            // 30-second idle window.
            if (throttle != null) await throttle(read, token);
        }
        if (exact.HasValue) Format.Require(output.Length == exact.Value, "Truncated response");
        return output.ToArray();
    }

    public void Dispose() => http.Dispose();
}

// Applies bytes/second account smoothing across overlapping pack transfers.
internal sealed class TransferThrottle
{
    /// <summary>
    /// This supplies the limit in KiB per second and is re-read for every slice, so a changed limit
    /// takes effect within a chunk.
    /// </summary>
    private Func<int> rate;
    /// <summary>
    /// A single-slot semaphore makes concurrent Account calls wait in turn, so overlapping
    /// transfers share one budget.
    /// </summary>
    private readonly SemaphoreSlim serial;
    public TransferThrottle(Func<int> limit) { rate = limit; serial = new(1); }
    public async Task Account(int count, CancellationToken token)
    {
        await serial.WaitAsync(token);
        try
        {
            double remaining = count;
            while (remaining > 0)
            {
                int kib = rate();
                // A zero or negative rate means unlimited, and the remaining bytes are not
                // delayed.
                if (kib <= 0) break;
                // Each slice is at most 0.2 seconds' worth of bytes. At 100 KiB/s, 65,536 bytes
                // become slices of 20,480, 20,480, 20,480 and 4,096, which wait 0.64 seconds in
                // total.
                var slice = Math.Min(remaining, kib * 1024.0 * .2);
                await Task.Delay(TimeSpan.FromSeconds(slice / (kib * 1024.0)), token);
                remaining -= slice;
            }
        }
        finally { serial.Release(); }
    }
}
