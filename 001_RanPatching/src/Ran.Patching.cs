/*
 * Declares two immutable records: an install summary of file counts, byte totals and flags, and a
 * local chunk located by path, offset and size.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ran.Patching;

/// <summary>
/// The last three parameters default to false, false and zero, so callers may omit them.
/// </summary>
public sealed record InstallResult(
    string ReleaseId,
    int ChangedFiles,
    int RemovedFiles,
    long DownloadedBytes,
    long ReusedBytes,
    bool Healthy,
    bool UsedInstalledReceipt = false,
    bool TrustedInstalled = false,
    long InspectedBytes = 0);

internal sealed record LocalChunk(string Path, long Offset, int Size);
