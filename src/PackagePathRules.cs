/*
 * Static checks that keep package paths and archive entries in bounds: hex digest format, manifest
 * content paths, resolution under a storage root, reparse-point detection along a path, and zip
 * entry type filtering. Failures are raised as PackageInstallException with kind InvalidPackage or
 * Storage.
 */
using System.IO.Compression;

namespace PelneNix.PackageInstaller;

internal static class PackagePathRules
{
    /// <summary>
    /// Exactly 64 characters of lowercase hex; uppercase digits fail.
    /// </summary>
    public static bool IsLowerHexSha256(string? value) =>
        value is { Length: 64 } && value.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    // Returned unchanged: callers key entries by this exact string and look manifest paths up by their raw value.
    public static string ValidateContentPath(string? path)
    {
        // Backslashes, colons and control characters are refused, so only forward-slash relative
        // paths reach the segment check.
        if (string.IsNullOrEmpty(path) || path.Any(c => c is '\\' or ':' || char.IsControl(c))) throw Invalid();
        var segments = path.Split('/');
        // There must be at least one segment after the content directory name, so the bare
        // directory name alone fails.
        if (segments.Length < 2 || segments[0] != PackageConstants.ContentDirectoryName) throw Invalid();
        foreach (var segment in segments)
        {
            // For example, "content/../x" fails on its ".." segment; names ending in a dot or a
            // space are refused as well.
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ')) throw Invalid();
        }
        return path;
    }

    public static string ResolveConfinedFile(string root, string relativePath)
    {
        // The trailing separator stops a root like "/r" from matching "/r2/x" in the prefix test.
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        // Equal length means the path resolved to the root itself rather than to a file under it.
        if (!fullPath.StartsWith(fullRoot, StringComparison.Ordinal) || fullPath.Length == fullRoot.Length)
            throw Storage("Package path resolves outside its storage root.");
        return fullPath;
    }

    public static void EnsureNoReparsePoints(string path)
    {
        // This walks from the path up through each ancestor to the filesystem root, where
        // GetDirectoryName returns null; components that do not exist yet are skipped.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { continue; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new PackageInstallException(PackageFailureKind.Storage, "Storage path could not be inspected.", ex); }
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw Storage("Storage path must not contain links or reparse points.");
        }
    }

    public static bool IsLinkOrDirectoryEntry(ZipArchiveEntry entry)
    {
        // The upper 16 bits hold the Unix mode, and 0xF000 masks its file type, where 0x8000 is a
        // regular file; for example, 0xA1FF0000 gives 0xA000, a symlink. The 0x10 and 0x400 bits
        // are the Windows directory and reparse-point attributes.
        var unixFileType = (entry.ExternalAttributes >> 16) & 0xF000;
        return entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\') || (entry.ExternalAttributes & 0x10) != 0 ||
            (unixFileType != 0 && unixFileType != 0x8000) || (entry.ExternalAttributes & 0x400) != 0;
    }

    private static PackageInstallException Invalid() => new(PackageFailureKind.InvalidPackage, "Package content path is unsafe or outside content/.");

    private static PackageInstallException Storage(string message) => new(PackageFailureKind.Storage, message);
}
