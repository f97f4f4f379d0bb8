using System.Diagnostics;
using System.Text.Json;
using Ran.Patching;

namespace Ran.Patching.Tests;

/// <summary>A temporary game, state and release folder, with the helper started as a user runs it.</summary>
sealed class Workspace : IDisposable
{
    public const string GameId = "demo-game";
    public readonly string Root = Directory.CreateTempSubdirectory("ran-patch-").FullName;
    public string Game => Path.Combine(Root, "game");
    public string State => Path.Combine(Root, "state");
    public string Releases => Path.Combine(Root, "releases");
    public string Trust => Path.Combine(Releases, "trusted-keys.json");

    /// <summary>Writes the files into a source folder and publishes them with the stand-in.</summary>
    public string Publish(string releaseId, Dictionary<string, byte[]> files, string? releases = null)
    {
        string source = Path.Combine(Root, "source-" + releaseId);
        foreach (var file in files)
        {
            string path = Path.Combine(source, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, file.Value);
        }
        return ReleasePublisher.Publish(source, releases ?? Releases, GameId, releaseId, 1, "game.exe");
    }

    public static Dictionary<string, byte[]> Release(byte[] executable, string version, params (string Path, string Text)[] more)
    {
        var files = new Dictionary<string, byte[]> { ["game.exe"] = executable, ["version.dat"] = System.Text.Encoding.UTF8.GetBytes(version) };
        foreach (var (path, text) in more) files[path] = System.Text.Encoding.UTF8.GetBytes(text);
        return files;
    }

    /// <summary>A helper command line on this workspace's game, state and trust store.</summary>
    public string[] Arguments(string command, params string[] options) =>
        [command, "--root", Game, "--state", State, "--game", GameId, "--trust", Trust, .. options];

    public Run Helper(string command, params string[] options) => Run.Start(Arguments(command, options));

    /// <summary>Path to hash of every file under the folder, leaving out the run's lock file.</summary>
    public static Dictionary<string, string> Snapshot(string folder) => !Directory.Exists(folder) ? [] :
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(path => Path.GetFileName(path) != ".patch.lock")
            .ToDictionary(path => Path.GetRelativePath(folder, path).Replace('\\', '/'), Format.HashFile);

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>One run of the built helper's dll as a child process: its JSON lines and exit code.</summary>
sealed class Run
{
    public int Code;
    public readonly List<JsonElement> Lines = [];
    public JsonElement Result => Lines[^1];
    public string Status => Result.GetProperty("status").GetString()!;
    public IEnumerable<JsonElement> Of(string type) => Lines.Where(line => Is(line, type));
    public static bool Is(JsonElement line, string type) => line.TryGetProperty("type", out var value) && value.GetString() == type;

    /// <summary>Starts the helper; onLine may answer a line with one written to its standard input.</summary>
    public static Run Start(string[] args, Func<JsonElement, string?>? onLine = null)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ran-patch.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var run = new Run();
        for (string? line; (line = process.StandardOutput.ReadLine()) != null;)
        {
            var element = JsonDocument.Parse(line).RootElement.Clone();
            run.Lines.Add(element);
            if (onLine?.Invoke(element) is { } answer) { process.StandardInput.WriteLine(answer); process.StandardInput.Flush(); }
        }
        process.WaitForExit();
        run.Code = process.ExitCode;
        return run;
    }
}
