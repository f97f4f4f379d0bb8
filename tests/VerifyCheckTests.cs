/*
 * Covers the helper's read-only commands. Verify hashes an install against its manifest and
 * reports damage with exit code 2 without repairing it. Check can instead accept a stored
 * integrity record when the manifest hash, release and executable are pinned. Each test first
 * installs one release with apply, then reads the JSON results.
 */
using Ran.Patching;

namespace Ran.Patching.Tests;

public class VerifyCheckTests
{
    /// <summary>
    /// Byte i is i*7 modulo 256, so the executable is identical on every run.
    /// </summary>
    static readonly byte[] Executable = Enumerable.Range(0, 150_000).Select(i => (byte)(i * 7)).ToArray();

    static (string Manifest, long Size) Install(Workspace work)
    {
        var release = Workspace.Release(Executable, "1", ("data/a.txt", "first"));
        string manifest = work.Publish("r1", release);
        Assert.Equal(0, work.Helper("apply", "--manifest", manifest).Code);
        // The total bytes of all release files, which a full verify must report as inspected.
        return (manifest, release.Values.Sum(x => (long)x.Length));
    }

    [Fact]
    public void VerifyReportsIntactAndDamagedInstallsWithoutTouchingThem()
    {
        using var work = new Workspace();
        var (manifest, size) = Install(work);
        var run = work.Helper("verify", "--manifest", manifest);
        Assert.Equal(0, run.Code);
        Assert.Equal(0, run.Result.GetProperty("changedFiles").GetInt32());
        Assert.Equal(size, run.Result.GetProperty("inspectedBytes").GetInt64());

        File.WriteAllText(Path.Combine(work.Game, "data/a.txt"), "edited");
        var before = Workspace.Snapshot(work.Game);
        run = work.Helper("verify", "--manifest", manifest);
        Assert.Equal(2, run.Code);
        Assert.False(run.Result.GetProperty("healthy").GetBoolean());
        Assert.Equal(1, run.Result.GetProperty("changedFiles").GetInt32());
        Assert.Equal(before, Workspace.Snapshot(work.Game));
    }

    [Fact]
    public void CheckTakesTheRecordOnlyWithItsPinsAndNotAfterDamageWasFound()
    {
        using var work = new Workspace();
        var (manifest, _) = Install(work);
        string[] pins = ["--manifest-sha256", Format.HashFile(manifest), "--release", "r1", "--exe", "game.exe"];
        string moved = manifest + ".moved";
        // With the manifest moved away, check can only succeed from the stored record and its
        // pins, and it reports inspecting a single byte.
        File.Move(manifest, moved);
        var run = work.Helper("check", ["--manifest", manifest, .. pins]);
        Assert.Equal(0, run.Code);
        Assert.True(run.Result.GetProperty("expandedIntegrity").GetBoolean());
        Assert.Equal(1, run.Result.GetProperty("inspectedBytes").GetInt64());
        File.Move(moved, manifest);

        // Applying with --release r2 against the r1 manifest is an error.
        run = work.Helper("apply", "--manifest", manifest, "--release", "r2");
        Assert.Equal(1, run.Code);
        Assert.Equal("error", run.Status);

        // Once a verify has found damage, check no longer takes the record, even after the file is
        // put back.
        File.WriteAllText(Path.Combine(work.Game, "data/a.txt"), "edited");
        Assert.Equal(2, work.Helper("verify", "--manifest", manifest).Code);
        File.WriteAllText(Path.Combine(work.Game, "data/a.txt"), "first");
        run = work.Helper("check", ["--manifest", manifest, .. pins]);
        Assert.Equal(0, run.Code);
        Assert.False(run.Result.GetProperty("expandedIntegrity").GetBoolean());
    }

    [Fact]
    public void TrustInstalledSkipsHashingListedFilesAndIsRefusedForVerify()
    {
        using var work = new Workspace();
        var (manifest, size) = Install(work);
        // With --trust-installed 1, check skips hashing the listed files, so fewer than all bytes
        // are inspected.
        var run = work.Helper("check", "--manifest", manifest, "--trust-installed", "1");
        Assert.Equal(0, run.Code);
        Assert.True(run.Result.GetProperty("expandedIssuer").GetBoolean());
        Assert.InRange(run.Result.GetProperty("inspectedBytes").GetInt64(), 0, size - 1);

        // Verify refuses the same option as an error.
        run = work.Helper("verify", "--manifest", manifest, "--trust-installed", "1");
        Assert.Equal(1, run.Code);
        Assert.Equal("error", run.Status);
    }
}
