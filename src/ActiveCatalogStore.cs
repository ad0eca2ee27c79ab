/*
 * Persists the list of currently active packages as a JSON catalog at State/active.json inside a
 * shared root. Load and Save both run the same Validate pass, so a catalog that breaks any entry
 * rule is refused whether it is read from disk or about to be written. Reading goes through
 * PackageJson.DeserializeStrict and re-raises its failures as Storage errors. Writing serializes
 * with PackageJson.WriteOptions, writes a uniquely named temporary file beside the catalog and
 * then swaps it in. A missing catalog file reads as an empty catalog with generation zero.
 */
using System.Text.Json;

namespace PelneNix.PackageInstaller;

internal sealed class ActiveCatalogStore
{
    private const int MaximumCatalogBytes = 16 * 1024 * 1024;
    private const int MaximumPackages = 10_000;
    private readonly string _sharedRoot;
    private readonly string _catalogPath;

    public ActiveCatalogStore(string sharedRoot)
    {
        // The root is made absolute once, so every confinement check in Validate resolves against
        // the same base.
        _sharedRoot = Path.GetFullPath(sharedRoot);
        _catalogPath = Path.Combine(_sharedRoot, "State", "active.json");
    }

    public ActivePackageCatalog Load()
    {
        // A missing file is not an error: the first install starts from the ActivePackageCatalog
        // defaults, which are format version 1, generation 0 and no packages.
        if (!File.Exists(_catalogPath)) return new ActivePackageCatalog();
        PackagePathRules.EnsureNoReparsePoints(_catalogPath);
        byte[] bytes;
        try
        {
            var info = new FileInfo(_catalogPath);
            // Zero-length files are rejected along with oversize ones, so an empty or truncated
            // write never reaches the JSON parser; the limit is 16 MiB.
            if (info.Length is <= 0 or > MaximumCatalogBytes) throw Storage("Active package catalog has an unsupported size.");
            bytes = File.ReadAllBytes(_catalogPath);
        }
        catch (PackageInstallException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new PackageInstallException(PackageFailureKind.Storage, "Active package catalog could not be read.", ex); }
        ActivePackageCatalog catalog;
        try { catalog = PackageJson.DeserializeStrict<ActivePackageCatalog>(bytes, "Active package catalog"); }
        catch (PackageInstallException ex) { throw new PackageInstallException(PackageFailureKind.Storage, ex.Message, ex); }
        Validate(catalog);
        return catalog;
    }

    public void Save(ActivePackageCatalog catalog)
    {
        Validate(catalog);
        var directory = Path.GetDirectoryName(_catalogPath)!;
        Directory.CreateDirectory(directory);
        PackagePathRules.EnsureNoReparsePoints(directory);
        // Sorting in place changes the caller's list; ordinal order by package id makes the same
        // set of packages always serialize to the same bytes.
        catalog.Packages.Sort((left, right) => string.CompareOrdinal(left.PackageId, right.PackageId));
        var bytes = JsonSerializer.SerializeToUtf8Bytes(catalog, PackageJson.WriteOptions);
        if (bytes.Length > MaximumCatalogBytes) throw Storage("Active package catalog exceeds its size limit.");
        // Random names keep leftover or concurrent temporary and backup files from colliding with
        // each other or with the live catalog.
        var temporaryPath = Path.Combine(directory, "active." + Guid.NewGuid().ToString("N") + ".tmp");
        var backupPath = Path.Combine(directory, "active." + Guid.NewGuid().ToString("N") + ".bak");
        try
        {
            ValidatedEvteNix.WriteNewFile(temporaryPath, bytes, true);
            // When a catalog exists, File.Replace swaps the new file in and keeps the old one at
            // backupPath, which is then discarded; on the first save there is nothing to replace,
            // so a plain move publishes it.
            if (File.Exists(_catalogPath)) { File.Replace(temporaryPath, _catalogPath, backupPath, ignoreMetadataErrors: false); TryDeleteFile(backupPath); }
            else File.Move(temporaryPath, _catalogPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new PackageInstallException(PackageFailureKind.Storage, "Active package catalog could not be published.", ex); }
        finally { TryDeleteFile(temporaryPath); TryDeleteFile(backupPath); }
    }

    /// <summary>
    /// Derives the only content path an entry may carry; the revision uses invariant culture so its
    /// digits stay ASCII, e.g. revision 3 gives "Packages/&lt;packageId&gt;/3/content".
    /// </summary>
    public static string ContentPath(string packageId, long revision) =>
        "Packages/" + packageId + "/" + revision.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/content";

    private void Validate(ActivePackageCatalog catalog)
    {
        if (catalog.FormatVersion != 1 || catalog.Generation < 0 || catalog.Packages is null || catalog.Packages.Count > MaximumPackages)
            throw Storage("Active package catalog format is invalid.");
        // The sets compare case-insensitively, so roots or paths that differ only by letter case
        // count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in catalog.Packages)
        {
            // A package id must round-trip through Guid "D" formatting unchanged, which accepts
            // only the lowercase hyphenated 36-character form.
            if (!Guid.TryParseExact(package.PackageId, "D", out var packageId) || package.PackageId != packageId.ToString("D") ||
                package.Revision < 1 || !PackagePathRules.IsLowerHexSha256(package.SnapshotHash) || !PackagePathRules.IsLowerHexSha256(package.ManifestSha256) ||
                !ManifestValidator.IsValidProjectSource(package.RootProjectSrc) || string.IsNullOrWhiteSpace(package.ProjectName) || package.ProjectName.Length > 256 || package.ProjectName.Any(char.IsControl))
                throw Storage("Active package catalog contains an invalid package entry.");
            var contentPath = ContentPath(package.PackageId, package.Revision);
            if (package.ContentPath != contentPath || !ids.Add(package.PackageId) || !roots.Add(package.RootProjectSrc) || !paths.Add(package.ContentPath))
                throw Storage("Active package catalog contains a duplicate or unexpected package path.");
            // Called only for its exceptions, to confirm the stored path resolves inside the
            // shared root; its result is ignored.
            PackagePathRules.ResolveConfinedFile(_sharedRoot, package.ContentPath);
        }
    }

    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* The catalog file was atomically replaced or is no longer needed. */ }
    }

    private static PackageInstallException Storage(string message) => new(PackageFailureKind.Storage, message);
}
