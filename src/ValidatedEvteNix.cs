/*
 * Opens a package file and checks its ZIP layout and every entry. It verifies the detached
 * signature over the raw manifest bytes, and only then parses the manifest and matches its file
 * list to the archive's content entries. The resulting object keeps the validated stream, archive
 * and byte arrays alive. A caller is expected to Open, then ExtractTo to stage the content, then
 * Dispose to release the handles and zero the retained manifest and signature bytes. Failures
 * surface as PackageInstallException, with a kind that separates bad packages from storage
 * problems.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace PelneNix.PackageInstaller;

// The ZIP archive and its manifest/signature entries are read from one validated open file. Because file
// removal/replacement is denied while ZipArchive owns the stream, the returned manifest is also the exact
// material whose content entries are extracted; no second path-based signature read/reparse is required.
internal sealed class ValidatedEvteNix : IDisposable
{
    private readonly FileStream _file;
    private readonly ZipArchive _archive;
    /// <summary>
    /// Keyed by the validated relative content path with ordinal comparison, and holds content
    /// entries only, never the manifest or signature entry.
    /// </summary>
    private readonly Dictionary<string, ZipArchiveEntry> _contentEntries;
    private readonly byte[] _manifestBytes;
    private readonly byte[] _signatureBytes;

    private ValidatedEvteNix(
        FileStream file,
        ZipArchive archive,
        Dictionary<string, ZipArchiveEntry> contentEntries,
        byte[] manifestBytes,
        byte[] signatureBytes,
        EvteNixManifest manifest,
        string manifestSha256)
    {
        _file = file;
        _archive = archive;
        _contentEntries = contentEntries;
        _manifestBytes = manifestBytes;
        _signatureBytes = signatureBytes;
        Manifest = manifest;
        ManifestSha256 = manifestSha256;
    }

    public EvteNixManifest Manifest { get; }

    public string ManifestSha256 { get; }

    public static ValidatedEvteNix Open(string path, PackageInstallOptions options)
    {
        // Relative paths are rejected before GetFullPath, so the resolved path never depends on
        // the process's current directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw Invalid("The .paneopkg path must be absolute.");
        }

        string fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(fullPath), PackageConstants.PackageExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid("Package file must use the .paneopkg extension.");
        }

        PackagePathRules.EnsureNoReparsePoints(fullPath);
        FileStream? file = null;
        ZipArchive? archive = null;
        byte[]? manifestBytes = null;
        byte[]? signatureBytes = null;
        try
        {
            file = new FileStream(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                FileOptions.SequentialScan);
            // The preflight walks the raw central directory before ZipArchive parses it, rejecting
            // encrypted, compressed, multi-disk or oversized archives early; the reset below keeps
            // ZipArchive starting at the beginning either way.
            ZipDirectoryInfo directory = ZipCentralDirectoryPreflight.Inspect(file, options);
            file.Position = 0;
            // leaveOpen keeps the file stream owned separately, so archive and file are disposed
            // independently, both in finally and in Dispose.
            archive = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: true);
            // ZipArchive's own entry count must equal the preflight count, so the two parsers
            // agree on how many entries exist.
            if (archive.Entries.Count != directory.EntryCount)
            {
                throw Invalid("Package ZIP entry count does not match its central directory.");
            }
            ZipArchiveEntry? manifestEntry = null;
            ZipArchiveEntry? signatureEntry = null;
            // Case-insensitive, so "a.txt" and "A.txt" count as a collision even though content
            // lookups below are ordinal.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ZipArchiveEntry> contentEntries = new(StringComparer.Ordinal);
            long totalContentBytes = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string fullName = entry.FullName;
                if (fullName.Length is 0 or > 2048 || !seen.Add(fullName))
                {
                    throw Invalid("Package ZIP contains an empty, duplicate or case-colliding entry name.");
                }
                if (PackagePathRules.IsLinkOrDirectoryEntry(entry))
                {
                    throw Invalid("Package ZIP may contain regular files only.");
                }
                // Runs for the manifest and signature entries too, before they are routed aside.
                ValidateCompressionRatio(entry, options);
                if (string.Equals(fullName, PackageConstants.ManifestEntryName, StringComparison.Ordinal))
                {
                    manifestEntry = entry;
                    continue;
                }
                if (string.Equals(fullName, PackageConstants.SignatureEntryName, StringComparison.Ordinal))
                {
                    signatureEntry = entry;
                    continue;
                }
                // The relative path returned here, not the raw entry name, becomes the key that
                // manifest paths are later matched against.
                string relativePath = PackagePathRules.ValidateContentPath(fullName);
                if (entry.Length < 0 || entry.Length > options.MaximumFileBytes)
                {
                    throw Invalid("Package ZIP content entry is oversized.");
                }
                try
                {
                    // Checked addition turns a sum past long.MaxValue into an InvalidPackage error
                    // instead of wrapping negative and slipping under the total limit.
                    totalContentBytes = checked(totalContentBytes + entry.Length);
                }
                catch (OverflowException exception)
                {
                    throw new PackageInstallException(
                        PackageFailureKind.InvalidPackage,
                        "Package ZIP size overflow.",
                        exception);
                }
                if (totalContentBytes > options.MaximumTotalContentBytes)
                {
                    throw Invalid("Package ZIP content exceeds its total size limit.");
                }
                contentEntries.Add(relativePath, entry);
            }
            if (manifestEntry is null || signatureEntry is null)
            {
                throw Invalid("Package ZIP is missing its root manifest or signature.");
            }

            // Both small entries are read into memory with their own size caps; these arrays are
            // zeroed in finally unless ownership moves to the result.
            manifestBytes = PackageJson.ReadSmallEntry(manifestEntry, options.MaximumManifestBytes, "Package manifest");
            signatureBytes = PackageJson.ReadSmallEntry(signatureEntry, options.MaximumSignatureBytes, "Package signature");
            EvteNixSignature signature = PackageJson.DeserializeStrict<EvteNixSignature>(
                signatureBytes,
                "Package signature");
            // The signature is verified over the exact manifest bytes before they are
            // deserialized, so the manifest parser only sees bytes that passed Verify.
            new TrustedKeyStore(options.TrustStorePath).Verify(signature, manifestBytes);

            EvteNixManifest manifest = PackageJson.DeserializeStrict<EvteNixManifest>(
                manifestBytes,
                "Package manifest");
            ManifestValidator.Validate(manifest, options);
            // Comparing counts first means an archive with more or fewer content entries than
            // listed files fails before the per-path lookups; the loop then requires each listed
            // path and its declared size.
            if (contentEntries.Count != manifest.Files.Count)
            {
                throw Invalid("Package ZIP content does not match the signed manifest file list.");
            }
            foreach (EvteNixFile listed in manifest.Files)
            {
                if (!contentEntries.TryGetValue(listed.Path, out ZipArchiveEntry? actual))
                {
                    throw Invalid("Package ZIP is missing a file listed by its signed manifest.");
                }
                // Length is the uncompressed size from archive metadata; CopyAndVerify later
                // enforces the same size on the bytes actually read.
                if (actual.Length != listed.Size)
                {
                    throw Invalid("Package ZIP file size differs from its signed manifest.");
                }
            }

            string manifestSha256 = PackageJson.Sha256Hex(manifestBytes);
            ValidatedEvteNix result = new(
                file,
                archive,
                contentEntries,
                manifestBytes,
                signatureBytes,
                manifest,
                manifestSha256);
            // Clearing the locals transfers ownership to the result, so the finally block neither
            // disposes the stream and archive nor zeroes the bytes the returned object still
            // needs.
            file = null;
            archive = null;
            manifestBytes = null;
            signatureBytes = null;
            return result;
        }
        catch (PackageInstallException)
        {
            // Already classified errors pass through with their original kind.
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read and permission failures map to Storage; exception types not listed in either
            // filter propagate unwrapped.
            throw new PackageInstallException(
                PackageFailureKind.Storage,
                "Package archive could not be read from storage.",
                exception);
        }
        catch (Exception exception) when (exception is InvalidDataException or
            CryptographicException or NotSupportedException or ArgumentException)
        {
            // Malformed ZIP data, crypto errors and argument failures during parsing are reported
            // as InvalidPackage.
            throw new PackageInstallException(
                PackageFailureKind.InvalidPackage,
                "Package archive could not be read safely.",
                exception);
        }
        finally
        {
            // Locals are non-null here only on failure, so partial work is released and any
            // manifest or signature bytes already read are wiped.
            archive?.Dispose();
            file?.Dispose();
            if (manifestBytes is not null)
            {
                CryptographicOperations.ZeroMemory(manifestBytes);
            }
            if (signatureBytes is not null)
            {
                CryptographicOperations.ZeroMemory(signatureBytes);
            }
        }
    }

    public void ExtractTo(string stagingDirectory)
    {
        // Keep an already-created destination unmodified. If it pre-exists, the staging attempt is
        // rejected before any signed content has been copied.
        string destinationRoot = Path.GetFullPath(stagingDirectory);
        if (Directory.Exists(destinationRoot) || File.Exists(destinationRoot))
        {
            throw new PackageInstallException(
                PackageFailureKind.Storage,
                "Package staging path already exists.");
        }

        // The root is created only after the existence check, and the reparse check runs on it
        // before anything is written beneath it.
        Directory.CreateDirectory(destinationRoot);
        PackagePathRules.EnsureNoReparsePoints(destinationRoot);
        // Extraction follows manifest order rather than archive order; the indexer always finds
        // the entry because Open required every listed path to be present.
        foreach (EvteNixFile listed in Manifest.Files)
        {
            ZipArchiveEntry entry = _contentEntries[listed.Path];
            string destination = PackagePathRules.ResolveConfinedFile(
                destinationRoot,
                listed.Path);
            string? parent = Path.GetDirectoryName(destination);
            if (parent is null)
            {
                throw new PackageInstallException(PackageFailureKind.Storage, "Package file has no parent directory.");
            }
            // Intermediate directories for nested paths are created on demand, and each parent is
            // checked after creation, before a file is opened in it.
            Directory.CreateDirectory(parent);
            PackagePathRules.EnsureNoReparsePoints(parent);
            CopyAndVerify(entry, destination, listed);
        }

        // The manifest and signature are written only after all content has been copied and
        // verified, each as a new file flushed to disk.
        WriteNewFile(Path.Combine(destinationRoot, PackageConstants.ManifestEntryName), _manifestBytes, flushToDisk: true);
        WriteNewFile(Path.Combine(destinationRoot, PackageConstants.SignatureEntryName), _signatureBytes, flushToDisk: true);
    }

    public void Dispose()
    {
        _archive.Dispose();
        _file.Dispose();
        // The arrays are owned by this instance because Open cleared its own references, so
        // zeroing them here is the only wipe they get.
        CryptographicOperations.ZeroMemory(_manifestBytes);
        CryptographicOperations.ZeroMemory(_signatureBytes);
    }

    private static void CopyAndVerify(ZipArchiveEntry entry, string destination, EvteNixFile expected)
    {
        // One 1 MiB buffer serves both as the read buffer and as the target stream's buffer size,
        // and is zeroed in finally on every path.
        byte[] buffer = new byte[1024 * 1024];
        long total = 0;
        try
        {
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using Stream source = entry.Open();
            using FileStream target = new(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                buffer.Length,
                FileOptions.SequentialScan);
            while (true)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }
                total = checked(total + read);
                // Size is enforced while streaming: with an expected size of 10 and a first read
                // of 12 bytes, it throws before those bytes are hashed or written.
                if (total > expected.Size)
                {
                    throw Invalid("Package file expanded beyond its signed size.");
                }
                hash.AppendData(buffer, 0, read);
                target.Write(buffer, 0, read);
            }
            if (total != expected.Size)
            {
                throw Invalid("Package file ended before its signed size.");
            }
            // The manifest hash is parsed from hex, so case differences in it do not matter; a
            // non-hex manifest value throws FormatException here.
            if (!CryptographicOperations.FixedTimeEquals(
                hash.GetHashAndReset(),
                Convert.FromHexString(expected.Sha256)))
            {
                throw Invalid("Package file SHA-256 does not match its signed manifest.");
            }
            // Data is flushed to disk only after both the size check and the hash check pass.
            target.Flush(flushToDisk: true);
        }
        catch
        {
            // The using declarations are scoped to the try block, so the target stream is already
            // closed when the partial file is deleted; cleanup failures are swallowed so the
            // original exception is rethrown.
            try
            {
                File.Delete(destination);
            }
            catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    private static void ValidateCompressionRatio(ZipArchiveEntry entry, PackageInstallOptions options)
    {
        // Empty entries skip the ratio check, which also avoids dividing by a zero compressed
        // length.
        if (entry.Length == 0)
        {
            return;
        }
        // Example: 1,000 uncompressed bytes over 10 compressed bytes gives a ratio of 100, which
        // is compared against the configured maximum; a non-empty entry with no compressed bytes
        // is rejected outright.
        if (entry.CompressedLength <= 0 ||
            entry.Length / (double)entry.CompressedLength > options.MaximumCompressionRatio)
        {
            throw Invalid("Package ZIP entry exceeds the allowed compression ratio.");
        }
    }

    /// <summary>
    /// Fails if the file already exists; flushToDisk pushes the bytes past the OS cache before the
    /// stream closes.
    /// </summary>
    internal static void WriteNewFile(string path, ReadOnlySpan<byte> bytes, bool flushToDisk)
    {
        using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        if (flushToDisk)
        {
            stream.Flush(flushToDisk: true);
        }
    }

    private static PackageInstallException Invalid(string message) =>
        new(PackageFailureKind.InvalidPackage, message);
}
