/*
 * Checks ReleaseManifest.Validate on a freshly published manifest. Each step changes one file
 * entry, asserts whether Validate refuses it with InvalidDataException or accepts it, and undoes
 * the change before the next step.
 */
using Ran.Patching;

namespace Ran.Patching.Tests;

public class ManifestRulesTests
{
    /// <summary>
    /// Unwraps the signed release without checking the signature: its Payload is base64 of the
    /// manifest bytes.
    /// </summary>
    static ReleaseManifest Published(Workspace work) =>
        Format.Read<ReleaseManifest>(Convert.FromBase64String(Format.Read<SignedRelease>(File.ReadAllBytes(
            work.Publish("r1", Workspace.Release([1, 2, 3], "1", ("data/a.txt", "a"))))).Payload));

    [Fact]
    public void ValidateRefusesUnsafeOrAmbiguousOrInconsistentReleases()
    {
        using var work = new Workspace();
        var manifest = Published(work);
        manifest.Validate();
        var file = manifest.Files.Single(x => x.Path == "data/a.txt");

        // Refused paths: a parent escape, a rooted path, a backslash, a reserved device name, a
        // trailing dot, and one under logs.
        foreach (var path in new[] { "../a.txt", "/data/a.txt", "data\\a.txt", "data/con.txt", "data/a.txt.", "logs/a.txt" })
        {
            file.Path = path;
            Assert.Throws<InvalidDataException>(manifest.Validate);
        }
        // A path differing only in letter case is accepted, but adding the same path again counts
        // as a duplicate.
        file.Path = "Data/A.TXT";
        manifest.Validate();
        manifest.Files.Add(new ReleaseFile { Path = "data/a.txt", Size = file.Size, Sha256 = file.Sha256, Chunks = file.Chunks });
        Assert.Contains("Duplicate", Assert.Throws<InvalidDataException>(manifest.Validate).Message);
        manifest.Files.RemoveAt(manifest.Files.Count - 1);

        // The declared Size must equal the sum of the chunk lengths.
        file.Size++;
        Assert.Contains("chunk lengths", Assert.Throws<InvalidDataException>(manifest.Validate).Message);
        file.Size--;

        // This name is kept for the product receipt, so a release file cannot use it.
        file.Path = "client.ranpack";
        Assert.Contains("product receipt", Assert.Throws<InvalidDataException>(manifest.Validate).Message);
    }
}
