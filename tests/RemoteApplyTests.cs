using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Ran.Patching;

namespace Ran.Patching.Tests;

public class RemoteApplyTests
{
    const int LimitKBps = 32;

    [Fact]
    public async Task RemoteApplyHonoursCancelAndALimitChangedDuringTheDownload()
    {
        using var work = new Workspace();
        var release = Workspace.Release(RandomNumberGenerator.GetBytes(256 * 1024), "1");
        string manifest = Path.GetFileName(work.Publish("r1", release));
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var app = builder.Build();
        // Static files answer Range requests with 206 and Content-Range.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(work.Releases), ServeUnknownFileTypes = true });
        await app.StartAsync();
        string[] apply = work.Arguments("apply", "--manifest", app.Urls.Single() + "/" + manifest, "--limit-kbps", LimitKBps.ToString());

        var run = Run.Start(apply, line => Run.Is(line, "plan") ? "cancel" : null);
        Assert.Equal(3, run.Code);
        Assert.Equal("cancelled", run.Status);
        // At the low limit the single range takes seconds, so the cancel lands inside it.
        Assert.DoesNotContain(run.Of("progress"), line => line.GetProperty("phase").GetString() == "download");
        Assert.Empty(Workspace.Snapshot(work.Game));

        // The limit is lifted a second after the plan; until then the low limit holds the download back.
        run = Run.Start(apply, line =>
        {
            if (!Run.Is(line, "plan")) return null;
            Thread.Sleep(1000);
            return "limit 0";
        });
        Assert.Equal(0, run.Code);
        Assert.Equal(release.ToDictionary(x => x.Key, x => Format.Hash(x.Value)), Workspace.Snapshot(work.Game));
        double mibPerSecond = run.Of("progress").Single(line => line.GetProperty("phase").GetString() == "download").GetProperty("mibPerSecond").GetDouble();
        // Faster than the low limit alone would allow, and slower than the whole release in half a second.
        Assert.InRange(mibPerSecond, 1.5 * LimitKBps / 1024.0, 256 / 1024.0 / 0.5);
    }
}
