/*
 * Installs a signed package into a shared root under an exclusive lock file, then records it in an
 * active catalog. The public Install resolves the root, creates State, takes the lock, opens and
 * validates the package, then hands off to the private Install; IO and access errors become
 * Storage failures. The private Install compares the package with any catalog entry that has the
 * same package id and rejects older revisions, equal revisions with a different manifest, and
 * root-project collisions. It then extracts into a fresh Staging folder with a receipt, moves that
 * into place, saves the catalog with a bumped generation and finally removes the replaced
 * revision's folder.
 */
using System.Text.Json;

namespace PelneNix.PackageInstaller;

public sealed class PackageInstaller
{
    private readonly PackageInstallOptions _options;

    public PackageInstaller(PackageInstallOptions options)
    {
        _options = options;
    }

    public InstallDisposition Install(string packagePath)
    {
        try
        {
            var sharedRoot = Path.GetFullPath(_options.SharedRoot);
            var stateDirectory = Path.Combine(sharedRoot, "State");
            Directory.CreateDirectory(stateDirectory);
            // The lock is held until the method returns, so the catalog read, the extraction and
            // the catalog save all happen under it; using declarations unwind in reverse, so the
            // package is released before the lock.
            using var installLock = TakeInstallLock(stateDirectory);
            using var package = ValidatedEvteNix.Open(packagePath, _options);
            return Install(package, sharedRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A PackageInstallException raised inside passes through unchanged, because this
            // filter matches only IO and access errors.
            throw new PackageInstallException(PackageFailureKind.Storage, "Package could not be installed into the shared root.", ex);
        }
    }

    private static InstallDisposition Install(ValidatedEvteNix package, string sharedRoot)
    {
        var store = new ActiveCatalogStore(sharedRoot);
        var catalog = store.Load();
        var manifest = package.Manifest;
        // This assumes at most one catalog entry per package id, since SingleOrDefault throws
        // InvalidOperationException when there are two.
        var previous = catalog.Packages.SingleOrDefault(active => active.PackageId == manifest.PackageId);
        if (previous is not null)
        {
            // An identical revision and manifest is a no-op that leaves the catalog untouched; for
            // example, with revision 2 installed, a revision 2 whose ProjectName was edited has a
            // different ManifestSha256 and fails the next check because 2 >= 2.
            if (previous.Revision == manifest.Revision && previous.ManifestSha256 == package.ManifestSha256) return InstallDisposition.AlreadyInstalled;
            if (previous.Revision >= manifest.Revision)
                throw new PackageInstallException(PackageFailureKind.VersionConflict, "Revision " + previous.Revision + " of this package is already installed.");
        }
        // The entry being replaced is excluded, and the comparison ignores case, so an installed
        // "Demo" blocks another package that uses "demo".
        if (catalog.Packages.Any(active => active != previous && string.Equals(active.RootProjectSrc, manifest.RootProjectSrc, StringComparison.OrdinalIgnoreCase)))
            throw new PackageInstallException(PackageFailureKind.ProjectCollision, "Another package already installs root project '" + manifest.RootProjectSrc + "'.");

        // The tests show this as Packages/<id>/<revision>/content; PackageDirectory takes its
        // parent, Packages/<id>/<revision>, as the published folder.
        var contentPath = ActiveCatalogStore.ContentPath(manifest.PackageId!, manifest.Revision);
        var packageDirectory = PackageDirectory(sharedRoot, contentPath);
        // A new GUID per attempt keeps concurrent or leftover staging folders from clashing.
        var stagingDirectory = Path.Combine(sharedRoot, "Staging", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stagingDirectory)!);
            package.ExtractTo(stagingDirectory);
            var receipt = new InstallReceipt
            {
                PackageId = manifest.PackageId!,
                Revision = manifest.Revision,
                SnapshotHash = manifest.SnapshotHash!,
                ManifestSha256 = package.ManifestSha256,
                InstalledAt = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
            };
            ValidatedEvteNix.WriteNewFile(Path.Combine(stagingDirectory, PackageConstants.ReceiptFileName), JsonSerializer.SerializeToUtf8Bytes(receipt, PackageJson.WriteOptions), flushToDisk: true);
            // The catalog does not list this revision, so a folder already there was left by an interrupted install.
            if (Directory.Exists(packageDirectory)) Directory.Delete(packageDirectory, recursive: true);
            Directory.CreateDirectory(Path.GetDirectoryName(packageDirectory)!);
            // The move publishes the staged tree in one step, so the receipt and content appear
            // together; after it succeeds the staging path no longer exists.
            Directory.Move(stagingDirectory, packageDirectory);
        }
        finally
        {
            // On success this finds nothing to delete; after a failed extraction or move it
            // removes the partial staging tree.
            TryDeleteDirectory(stagingDirectory);
        }

        // The catalog changes only after the content is in place, so a failed save leaves an
        // unlisted folder that the cleanup above removes on the next try.
        if (previous is not null) catalog.Packages.Remove(previous);
        catalog.Packages.Add(new ActivePackage
        {
            PackageId = manifest.PackageId!,
            Revision = manifest.Revision,
            SnapshotHash = manifest.SnapshotHash!,
            ManifestSha256 = package.ManifestSha256,
            RootProjectSrc = manifest.RootProjectSrc!,
            ProjectName = manifest.ProjectName!,
            ContentPath = contentPath
        });
        // Generation counts successful installs: a first install gives 1 and an upgrade gives 2.
        catalog.Generation++;
        store.Save(catalog);
        // The old revision's folder is deleted only after the new catalog is saved, so a failure
        // before this point leaves the old revision listed and present.
        if (previous is not null) TryDeleteDirectory(PackageDirectory(sharedRoot, previous.ContentPath));
        return InstallDisposition.Installed;
    }

    /// <summary>
    /// FileShare.None makes a second opener fail with IOException, which is reported as Busy; the
    /// lock file itself is left in place after the stream closes.
    /// </summary>
    private static FileStream TakeInstallLock(string stateDirectory)
    {
        try { return new FileStream(Path.Combine(stateDirectory, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException ex) { throw new PackageInstallException(PackageFailureKind.Busy, "Another package install is in progress.", ex); }
    }

    /// <summary>
    /// The content path is resolved under the root first, so a path that escapes it throws before
    /// its parent directory is used.
    /// </summary>
    private static string PackageDirectory(string sharedRoot, string contentPath) =>
        Path.GetDirectoryName(PackagePathRules.ResolveConfinedFile(sharedRoot, contentPath))!;

    /// <summary>
    /// Cleanup errors are swallowed so they cannot replace the install's own result or exception.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* Left behind; the install itself succeeded or already failed. */ }
    }
}
