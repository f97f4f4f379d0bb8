// Release publisher stand-in. Building and signing releases is the publisher's job, outside this
// project; this small tool makes releases for the README and the tests. It cuts each file of a
// source folder into fixed 64 KiB chunks, gzips the release's chunks into one pack
// packs/<sha>.bin, signs the manifest with an RSA 3072 key that it creates once and keeps in the
// release folder (release-key.pem), and writes <release id>.json and trusted-keys.json beside it.
// It makes no packed-content product receipt, so a source folder holding bundles/content.dat or
// *.ranpack files is refused by Validate.
using System.IO.Compression;
using System.Security.Cryptography;
using Ran.Patching;

public static class ReleasePublisher
{
    private const int ChunkSize = 64 * 1024;

    public static int Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.Error.WriteLine("Usage: ReleasePublisher <source folder> <release folder> <game id> <release id> <game version> <executable>");
            return 1;
        }
        Console.WriteLine(Publish(args[0], args[1], args[2], args[3], int.Parse(args[4]), args[5]));
        return 0;
    }

    /// <summary>Publishes one release and returns the path of its signed manifest.</summary>
    public static string Publish(string source, string releases, string gameId, string releaseId, int gameVersion, string executable)
    {
        source = Path.GetFullPath(source);
        Directory.CreateDirectory(Path.Combine(releases, "packs"));
        using var key = LoadKey(releases);
        var manifest = new ReleaseManifest { GameId = gameId, ReleaseId = releaseId, GameVersion = gameVersion, Executable = executable, Chunking = "fixed64-v1" };
        using var pack = new MemoryStream();
        var chunks = new List<ReleaseChunk>();
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            byte[] bytes = File.ReadAllBytes(file);
            var entry = new ReleaseFile { Path = Path.GetRelativePath(source, file).Replace('\\', '/'), Size = bytes.Length, Sha256 = Format.Hash(bytes) };
            for (int offset = 0; offset < bytes.Length; offset += ChunkSize)
            {
                byte[] data = bytes[offset..Math.Min(bytes.Length, offset + ChunkSize)];
                string id = Format.Hash(data);
                entry.Chunks.Add(id);
                // A chunk that repeats within the release is packed once.
                if (manifest.Chunks.ContainsKey(id)) continue;
                byte[] compressed = Gzip(data);
                var chunk = new ReleaseChunk { Offset = pack.Length, CompressedSize = compressed.Length, Size = data.Length };
                manifest.Chunks.Add(id, chunk); chunks.Add(chunk);
                pack.Write(compressed);
            }
            manifest.Files.Add(entry);
        }
        // A release of empty files only has no chunks, and so no pack.
        if (pack.Length > 0)
        {
            byte[] packed = pack.ToArray();
            string sha = Format.Hash(packed), name = "packs/" + sha + ".bin";
            File.WriteAllBytes(Path.Combine(releases, "packs", sha + ".bin"), packed);
            manifest.Packs.Add(name, new ReleasePack { Sha256 = sha, Size = pack.Length });
            foreach (var chunk in chunks) chunk.Pack = name;
        }
        string path = Path.Combine(releases, releaseId + ".json");
        File.WriteAllBytes(path, Format.Bytes(SignedRelease.Sign(manifest, key)));
        var trust = new TrustStore();
        trust.Keys.Add(SignedRelease.KeyName(key), key.ExportSubjectPublicKeyInfoPem());
        File.WriteAllBytes(Path.Combine(releases, "trusted-keys.json"), Format.Bytes(trust));
        return path;
    }

    // The key is made on the first release and kept, so later releases in the folder share it.
    private static RSA LoadKey(string releases)
    {
        string path = Path.Combine(releases, "release-key.pem");
        var key = RSA.Create();
        if (File.Exists(path)) { key.ImportFromPem(File.ReadAllText(path)); return key; }
        key.KeySize = 3072;
        File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        return key;
    }

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal)) gzip.Write(data);
        return output.ToArray();
    }
}
