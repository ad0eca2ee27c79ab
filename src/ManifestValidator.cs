/*
 * Checks a deserialized package manifest before anything is installed and throws an InvalidPackage
 * error at the first rule it breaks. Validate covers the header fields first. It then walks the
 * file list once, normalizing each path through PackagePathRules, rejecting duplicates, requiring
 * ordinal order and summing sizes against the limits in PackageInstallOptions. The set of
 * normalized paths is passed to the layout check. That check demands a fixed set of project files,
 * a "high" video-quality marker and at least one scene document, and it requires every path to sit
 * in the root project folder or a recognized media pool. IsValidProjectSource is public, so
 * ActiveCatalogStore applies the same root-name rule to its stored entries.
 */
using System.Security.Cryptography;

namespace PelneNix.PackageInstaller;

internal static class ManifestValidator
{
    public static void Validate(EvteNixManifest manifest, PackageInstallOptions options)
    {
        if (manifest.FormatVersion != 1) throw Invalid("Unsupported package manifest format version.");
        if (!Guid.TryParseExact(manifest.PackageId, "D", out var packageId) || manifest.PackageId != packageId.ToString("D")) throw Invalid("Package id must be a canonical lowercase UUID.");
        if (manifest.Revision < 1) throw Invalid("Package revision must be at least one.");
        if (!PackagePathRules.IsLowerHexSha256(manifest.SnapshotHash)) throw Invalid("Package snapshot hash must be lowercase SHA-256 hex.");
        if (!IsValidProjectSource(manifest.RootProjectSrc)) throw Invalid("Package root project source is invalid.");
        if (string.IsNullOrWhiteSpace(manifest.ProjectName) || manifest.ProjectName.Length > 256 || manifest.ProjectName.Any(char.IsControl)) throw Invalid("Package project name is invalid.");
        // The timestamp must end in 'Z' and parse with a zero offset, so a value carrying a
        // numeric offset such as +02:00, or no zone at all, fails.
        if (string.IsNullOrEmpty(manifest.CreatedAt) || !manifest.CreatedAt.EndsWith('Z') ||
            !DateTimeOffset.TryParse(manifest.CreatedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.RoundtripKind, out var createdAt) ||
            createdAt.Offset != TimeSpan.Zero)
            throw Invalid("Package creation timestamp must be ISO-8601 UTC with a Z suffix.");
        // Two entries of the MaximumEntries budget are held back from file entries; with the
        // default of 250002, a manifest may list at most 250000 files.
        if (manifest.Files is null || manifest.Files.Count == 0 || manifest.Files.Count > options.MaximumEntries - 2)
            throw Invalid("Package manifest file count is outside its supported range.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        string? previousPath = null;
        foreach (var file in manifest.Files)
        {
            var path = PackagePathRules.ValidateContentPath(file.Path);
            // Duplicates are detected case-insensitively before the order check, so "content/a"
            // following "content/A" is reported as a collision rather than as an ordering error.
            if (!paths.Add(path)) throw Invalid("Package manifest contains duplicate or case-colliding paths.");
            // Ordinal comparison orders by UTF-16 code unit, so uppercase letters sort before
            // lowercase ones: "content/B" must come before "content/a".
            if (previousPath is not null && string.CompareOrdinal(previousPath, path) >= 0)
                throw Invalid("Package manifest files must be strictly sorted by path using ordinal order.");
            previousPath = path;
            if (file.Size < 0 || file.Size > options.MaximumFileBytes) throw Invalid("Package manifest file size is outside its supported range.");
            // checked turns a long overflow into an exception, which is rewrapped so callers only
            // ever see PackageInstallException.
            try { total = checked(total + file.Size); }
            catch (OverflowException ex) { throw new PackageInstallException(PackageFailureKind.InvalidPackage, "Package content size overflow.", ex); }
            if (total > options.MaximumTotalContentBytes) throw Invalid("Package manifest total content exceeds its supported limit.");
            if (!PackagePathRules.IsLowerHexSha256(file.Sha256)) throw Invalid("Package manifest contains an invalid SHA-256 hash.");
        }
        ValidateJaldaviaContentLayout(manifest, paths);
    }

    private static void ValidateJaldaviaContentLayout(EvteNixManifest manifest, IReadOnlySet<string> paths)
    {
        var projectRoot = "content/Projects/" + manifest.RootProjectSrc + "/";
        foreach (var requiredName in new[] { "project_config.json", ".project.keyinfo.json", "scene_list.json", "media_refs.json", "current_video_quality.txt" })
        {
            // Compares raw manifest paths rather than normalized ones, so each required file must
            // be listed with exactly this spelling.
            if (!manifest.Files.Any(file => file.Path == projectRoot + requiredName)) throw Invalid("Package is missing required project content '" + requiredName + "'.");
        }
        // Single cannot meet more than one match here, because the path set already rejected
        // duplicates and the loop above proved that one exists.
        var qualityFile = manifest.Files.Single(file => file.Path == projectRoot + "current_video_quality.txt");
        var highQualityHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("high"))).ToLowerInvariant();
        // The marker file must hold exactly the four UTF-8 bytes of "high", with no trailing
        // newline or byte-order mark; this is enforced by the size and by comparison with the hash
        // of that text.
        if (qualityFile.Size != 4 || qualityFile.Sha256 != highQualityHash) throw Invalid("Windows shared packages must declare the high video-quality profile.");

        var hasSceneDocument = false;
        foreach (var path in paths)
        {
            // Segment positions assume paths shaped content/<directory>/<name>/...; e.g.
            // "content/Projects/demo/scene_list.json" splits into four segments with the directory
            // at index 1.
            var segments = path.Split('/');
            if (segments.Length < 4) throw Invalid("Package content path is missing its PelneNix storage layout.");
            switch (segments[1])
            {
                case "Projects":
                    // Project files must sit directly in the root project folder: exactly four
                    // segments rules out subfolders, and the name comparison is case-sensitive,
                    // which rules out any other project.
                    if (segments.Length != 4 || !string.Equals(segments[2], manifest.RootProjectSrc, StringComparison.Ordinal))
                        throw Invalid("Package may contain exactly its declared root project.");
                    if (segments[3].StartsWith("sce_", StringComparison.Ordinal) && segments[3].EndsWith(".json", StringComparison.Ordinal)) hasSceneDocument = true;
                    break;
                case "Imagepool": ValidateMediaLayout(segments, "img_"); break;
                case "Audiopool": ValidateMediaLayout(segments, "aud_"); break;
                // Video pool items may start with either prefix, so both
                // "content/Videopool/vid_a/clip.mp4" and "content/Videopool/emb_a/clip.mp4" are
                // accepted.
                case "Videopool": ValidateMediaLayout(segments, "vid_", "emb_"); break;
                case "Modelpool": ValidateMediaLayout(segments, "mod_"); break;
                default: throw Invalid("Package content uses an unsupported PelneNix storage directory.");
            }
        }
        if (!hasSceneDocument) throw Invalid("Package root project does not contain a scene document.");
    }

    private static void ValidateMediaLayout(string[] segments, params string[] sourcePrefixes)
    {
        // Only the item folder name at index 2 is tested; deeper segments under it are not
        // constrained here.
        if (segments.Length < 4 || !sourcePrefixes.Any(prefix => segments[2].StartsWith(prefix, StringComparison.Ordinal)))
            throw Invalid("Package media path does not match its PelneNix pool.");
    }

    public static bool IsValidProjectSource(string source)
    {
        // Rejects empty names, names over 124 characters, any ".." and a trailing dot before the
        // per-character scan.
        if (string.IsNullOrEmpty(source) || source.Length > 124 || source.Contains("..", StringComparison.Ordinal) || source.EndsWith(".", StringComparison.Ordinal)) return false;
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            var bounded = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
            // The first character must be an ASCII letter or digit, and later ones may also be
            // '-', '.' or '_', so "my-project_1" passes while "_demo" fails.
            if (!bounded && !(i > 0 && c is '-' or '.' or '_')) return false;
        }
        return true;
    }

    private static PackageInstallException Invalid(string message) => new(PackageFailureKind.InvalidPackage, message);
}
