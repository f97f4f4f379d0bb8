namespace Ran.Patching;

/// <summary>Locks shared by runs of the helper on this machine.</summary>
public static class Node
{
    // Validate refuses every path that Paths.IsPlayerFile marks, names starting with ".patch"
    // among them, so no release can ever list this file.
    private const string LockName = ".patch.lock";

    /// <summary>
    /// Held for the run. FileShare.None makes a second run on the same folder fail at once rather
    /// than wait.
    /// </summary>
    public static IDisposable AcquireCooperativeLock(string folder)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, LockName);
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error)
        {
            throw new IOException("Another patch run holds " + path + "; wait for it to finish", error);
        }
    }
}
