/*
 * Runs the patch helper end to end. Each test builds a Workspace, publishes signed releases into
 * it, runs a helper command, and checks the exit code, status and JSON result, plus a hash
 * snapshot of the game folder. In these runs exit code 0 means success and 1 means an error. One
 * test drives Installer in process, using FaultHook to crash a commit partway. It then swaps the
 * crashed folders back in and expects recover to restore the earlier install.
 */
using Ran.Patching;

namespace Ran.Patching.Tests;

public class HelperTests
{
    /// <summary>
    /// The same random body is used for both releases in a test, so an upgrade leaves it unchanged.
    /// The upgrade test expects exactly its length to be reported as reused.
    /// </summary>
    static readonly byte[] Executable = Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(b => (byte)b).ToArray(), 200_000);

    [Fact]
    public void CapabilitiesPrintsItsLineAndExitsZero()
    {
        var run = Run.Start(["capabilities"]);
        Assert.Equal(0, run.Code);
        Assert.Equal("capabilities", run.Status);
        Assert.Contains("fixed64-v1", run.Result.GetProperty("delta").EnumerateArray().Select(x => x.GetString()));
    }

    [Fact]
    public void ApplyInstallsThenUpgradesReusingInstalledChunks()
    {
        using var work = new Workspace();
        var first = Workspace.Release(Executable, "1", ("data/a.txt", "first"), ("data/old.txt", "dropped later"));
        var run = work.Helper("apply", "--manifest", work.Publish("r1", first));
        Assert.Equal(0, run.Code);
        Assert.True(run.Result.GetProperty("healthy").GetBoolean());
        Assert.Equal(first.ToDictionary(x => x.Key, x => Format.Hash(x.Value)), Workspace.Snapshot(work.Game));
        Assert.True(File.Exists(Path.Combine(work.State, "installed-release.json")));
        // The install-phase progress lines must report completed counts 1, 2, 3, 4 in that order.
        var install = run.Of("progress").Where(line => line.GetProperty("phase").GetString() == "install").Select(line => line.GetProperty("completed").GetInt32());
        Assert.Equal([1, 2, 3, 4], install);

        // This file is listed by no release and stands for the player's own data, which the
        // upgrade must leave alone.
        Directory.CreateDirectory(Path.Combine(work.Game, "logs"));
        File.WriteAllText(Path.Combine(work.Game, "logs/today.log"), "player's own");
        var second = Workspace.Release(Executable, "2", ("data/a.txt", "second"));
        string manifest = work.Publish("r2", second);
        run = work.Helper("apply", "--manifest", manifest);
        Assert.Equal(0, run.Code);
        Assert.Equal(2, run.Result.GetProperty("changedFiles").GetInt32());
        // The one removal is data/old.txt, which the second release no longer lists.
        Assert.Equal(1, run.Result.GetProperty("removedFiles").GetInt32());
        Assert.Equal(Executable.Length, run.Result.GetProperty("reused").GetInt64());
        // This sums the sizes of every pack named by the verified r2 manifest. The download must
        // be at least one byte but less than that total, because the executable came from the
        // installed copy.
        long releaseSize = Format.Read<SignedRelease>(File.ReadAllBytes(manifest)).Verify(Format.Read<TrustStore>(File.ReadAllBytes(work.Trust))).Packs.Values.Sum(pack => pack.Size);
        Assert.InRange(run.Result.GetProperty("downloaded").GetInt64(), 1, releaseSize - 1);
        var expected = second.ToDictionary(x => x.Key, x => Format.Hash(x.Value));
        // The player's log must still be present with its original hash after the upgrade.
        expected["logs/today.log"] = Format.Hash("player's own"u8.ToArray());
        Assert.Equal(expected, Workspace.Snapshot(work.Game));
    }

    [Fact]
    public void ReleaseSignedByAnUntrustedKeyIsRefused()
    {
        using var work = new Workspace();
        work.Publish("r1", Workspace.Release(Executable, "1"));
        // This release is published from a separate publisher folder, which the test name calls an
        // untrusted key.
        string other = work.Publish("r2", Workspace.Release(Executable, "2"), Path.Combine(work.Root, "other-publisher"));
        var run = work.Helper("apply", "--manifest", other);
        Assert.Equal(1, run.Code);
        Assert.Equal("error", run.Status);
        // The refusal leaves the game folder empty, so nothing was written before the signature
        // check failed.
        Assert.Empty(Workspace.Snapshot(work.Game));
    }

    [Fact]
    public async Task InterruptedCommitIsRolledBackAndRecoverRollsBackTheCrashedFolders()
    {
        using var work = new Workspace();
        Assert.Equal(0, work.Helper("apply", "--manifest", work.Publish("r1", Workspace.Release(Executable, "1", ("data/a.txt", "first"), ("data/old.txt", "old")))).Code);
        var before = Workspace.Snapshot(work.Game);
        // "data/OLD.txt" is "data/old.txt" renamed by case alone, which release paths ignore, so it is
        // no removal that would give the journal the path twice.
        string r2 = work.Publish("r2", Workspace.Release(Executable, "2", ("data/a.txt", "second"), ("data/OLD.txt", "renamed")));
        string aside = Path.Combine(work.Root, "aside");
        var installer = new Installer
        {
            // The second entry is in place when the run "crashes": the folders are copied as they stand.
            FaultHook = (stage, index) =>
            {
                // The hook acts only at the "installed" stage with index 1, which is the second
                // entry.
                if (stage != "installed" || index != 1) return;
                // A recover started beside this commit must not roll it back under it.
                Assert.Equal(1, work.Helper("recover").Code);
                // The half-committed folders are copied at this point. They are swapped back in
                // after Run has rolled back, to recreate what a real crash leaves on disk.
                CopyFolder(work.Game, Path.Combine(aside, "game"));
                CopyFolder(work.State, Path.Combine(aside, "state"));
                throw new IOException("Simulated crash");
            }
        };
        var trust = Format.Read<TrustStore>(File.ReadAllBytes(work.Trust));
        // The simulated crash escapes Run, and the game folder must then match the first install
        // again.
        await Assert.ThrowsAsync<IOException>(() => installer.Run(new InstallOptions(r2, work.Game, work.State, Workspace.GameId, trust)));
        Assert.Equal(before, Workspace.Snapshot(work.Game));

        // Putting the crashed copies back leaves a pending transaction and a half-upgraded game
        // folder.
        Directory.Delete(work.Game, true); Directory.Delete(work.State, true);
        Directory.Move(Path.Combine(aside, "game"), work.Game); Directory.Move(Path.Combine(aside, "state"), work.State);
        Assert.True(Installer.HasPendingTransaction(work.State));
        Assert.NotEqual(before, Workspace.Snapshot(work.Game));
        var run = work.Helper("recover");
        Assert.Equal(0, run.Code);
        // Recover rolls the one pending transaction back instead of uninstalling.
        Assert.False(run.Result.GetProperty("uninstalled").GetBoolean());
        Assert.Single(run.Of("recovered"));
        Assert.Equal(before, Workspace.Snapshot(work.Game));
        Assert.False(Installer.HasPendingTransaction(work.State));

        // A second recover finds nothing pending, so it succeeds and reports no recovered entries.
        run = work.Helper("recover");
        Assert.Equal(0, run.Code);
        Assert.Empty(run.Of("recovered"));
    }

    [Fact]
    public void UninstallRemovesOwnedFilesKeepsPlayerFilesAndNeedsAReceipt()
    {
        using var work = new Workspace();
        Assert.Equal(0, work.Helper("apply", "--manifest", work.Publish("r1", Workspace.Release(Executable, "1", ("data/a.txt", "first")))).Code);
        Directory.CreateDirectory(Path.Combine(work.Game, "screenshots"));
        File.WriteAllText(Path.Combine(work.Game, "screenshots/shot.png"), "player's own");
        var run = work.Helper("uninstall");
        Assert.Equal(0, run.Code);
        Assert.True(run.Result.GetProperty("uninstalled").GetBoolean());
        // Only the player's screenshot survives; the installed files and the receipt are gone.
        Assert.Equal(["screenshots/shot.png"], Workspace.Snapshot(work.Game).Keys);
        Assert.False(File.Exists(Path.Combine(work.State, "installed-release.json")));

        // Without the receipt a second uninstall is an error, and it leaves the player's file in
        // place.
        run = work.Helper("uninstall");
        Assert.Equal(1, run.Code);
        Assert.Equal("error", run.Status);
        Assert.Equal(["screenshots/shot.png"], Workspace.Snapshot(work.Game).Keys);
    }

    [Fact]
    public void MissingRequiredOptionIsAnError()
    {
        using var work = new Workspace();
        work.Publish("r1", Workspace.Release(Executable, "1"));
        var run = work.Helper("apply");
        Assert.Equal(1, run.Code);
        Assert.Equal("error", run.Status);
        // The error reason must name the missing option.
        Assert.Contains("--manifest", run.Result.GetProperty("reason").GetString());
    }

    /// <summary>
    /// Copies every file except any named .patch.lock and keeps relative paths. File.Copy does not
    /// overwrite, so each target folder must start without these files.
    /// </summary>
    static void CopyFolder(string from, string to)
    {
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Where(path => Path.GetFileName(path) != ".patch.lock"))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
