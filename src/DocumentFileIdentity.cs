/*
 * Fingerprints a project file by byte length and lowercase hex SHA-256, so two captures can be
 * compared by record equality. A missing file or folder gives a null fingerprint. The exception
 * carries the message for a project changed outside the editor, and the save result pairs a
 * fingerprint with an optional backup path.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CaldeVio;

public sealed record DocumentFileFingerprint(long Length, string Sha256)
{
    public static DocumentFileFingerprint Read(Stream stream)
    {
        // Seeking is needed to rewind for hashing and then restore the caller's position.
        if (!stream.CanSeek) throw new InvalidOperationException("A seekable document stream is required.");
        // 805,306,368 bytes is 768 × 1024 × 1024, checked before any hashing.
        if (stream.Length > 805_306_368) throw new InvalidDataException("The existing project exceeds the safe 768 MB limit. Save a new copy instead.");
        var position = stream.Position;
        try
        {
            stream.Position = 0;
            // Lowercasing keeps the hash text consistent, so equal files give equal records.
            return new DocumentFileFingerprint(stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
        }
        finally { stream.Position = position; }
    }

    public static DocumentFileFingerprint? Capture(string path)
    {
        // Only a missing file or directory becomes null; access errors and the size limit still
        // throw.
        try
        {
            // FileShare.Read lets other readers in but keeps writers out while hashing, using a
            // 128 KiB buffer.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131_072, FileOptions.SequentialScan);
            return Read(stream);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
}

public sealed class DocumentChangedOnDiskException : IOException
{
    public DocumentChangedOnDiskException() : base("This project changed, moved or was deleted outside this editor. Save a new copy, or explicitly confirm replacing the version now on disk.") { }
}

public sealed record NativeDocumentSaveResult(DocumentFileFingerprint Fingerprint, string? BackupPath);
