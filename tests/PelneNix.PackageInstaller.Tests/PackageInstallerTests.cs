/*
 * xUnit tests that drive PackageInstaller end to end on packages from TestPackages, then read the
 * catalog and the published folders from disk. Each test instance gets its own TestPackages and
 * installer, and disposal removes the temp folder. The cases cover a first install, an identical
 * reinstall, a revision upgrade, version and project conflicts, a held lock, a bad content hash
 * and a corrupt catalog.
 */
using System.Text.Json;

namespace PelneNix.PackageInstaller;

public sealed class PackageInstallerTests : IDisposable
{
    /// <summary>
    /// A package id that differs from TestPackages.PackageId, so the only clash is the root
    /// project.
    /// </summary>
    private const string OtherPackageId = "9a8b7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d";
    private readonly TestPackages _packages = new();
    private readonly PackageInstaller _installer;

    public PackageInstallerTests()
    {
        _installer = new PackageInstaller(_packages.Options);
    }

    public void Dispose() => _packages.Dispose();

    /// <summary>
    /// The catalog location the installer writes under the shared root.
    /// </summary>
    private string CatalogPath => Path.Combine(_packages.SharedRoot, "State", "active.json");

    [Fact]
    public void NewPackageIsPublishedAndRecorded()
    {
        Assert.Equal(InstallDisposition.Installed, _installer.Install(_packages.Build(revision: 2)));

        var active = Assert.Single(ReadCatalog().Packages);
        Assert.Equal("Packages/" + TestPackages.PackageId + "/2/content", active.ContentPath);
        // The published folder is the parent of ContentPath, so the content tree and the receipt
        // sit side by side.
        var published = Path.Combine(_packages.SharedRoot, "Packages", TestPackages.PackageId, "2");
        Assert.Equal("high", File.ReadAllText(Path.Combine(published, "content/Projects/Demo/current_video_quality.txt")));
        var receipt = JsonSerializer.Deserialize<InstallReceipt>(File.ReadAllBytes(Path.Combine(published, PackageConstants.ReceiptFileName)))!;
        Assert.Equal(active.ManifestSha256, receipt.ManifestSha256);
        // Round-trip ("O") formatting of a UTC DateTime ends in Z.
        Assert.EndsWith("Z", receipt.InstalledAt);
        AssertNoStagingLeft();
    }

    [Fact]
    public void SamePackageAgainIsAlreadyInstalled()
    {
        var path = _packages.Build();
        _installer.Install(path);
        var catalog = File.ReadAllBytes(CatalogPath);

        Assert.Equal(InstallDisposition.AlreadyInstalled, _installer.Install(path));
        // Byte-equal files prove that the catalog was not rewritten.
        Assert.Equal(catalog, File.ReadAllBytes(CatalogPath));
    }

    [Fact]
    public void HigherRevisionReplacesTheOldOne()
    {
        _installer.Install(_packages.Build(revision: 1));

        Assert.Equal(InstallDisposition.Installed, _installer.Install(_packages.Build(revision: 2)));
        var catalog = ReadCatalog();
        Assert.Equal(2, Assert.Single(catalog.Packages).Revision);
        // Each successful install adds one to the generation: 1 after revision 1, 2 after revision
        // 2.
        Assert.Equal(2, catalog.Generation);
        Assert.False(Directory.Exists(Path.Combine(_packages.SharedRoot, "Packages", TestPackages.PackageId, "1")));
    }

    [Fact]
    public void LowerRevisionOrChangedManifestIsAVersionConflict()
    {
        _installer.Install(_packages.Build(revision: 2));

        AssertFails(PackageFailureKind.VersionConflict, _packages.Build(revision: 1));
        // Same revision, different manifest bytes: the hash check fails and the revision check
        // then rejects 2 >= 2.
        AssertFails(PackageFailureKind.VersionConflict, _packages.Build(revision: 2, editManifest: manifest => manifest.ProjectName = "Renamed"));
    }

    [Fact]
    public void AnotherPackageWithTheSameRootProjectCollides()
    {
        _installer.Install(_packages.Build());

        // The default root is "Demo", so "demo" collides only because the comparison ignores case.
        AssertFails(PackageFailureKind.ProjectCollision, _packages.Build(packageId: OtherPackageId, root: "demo"));
    }

    [Fact]
    public void HeldInstallLockIsBusy()
    {
        Directory.CreateDirectory(Path.Combine(_packages.SharedRoot, "State"));
        // The lock is opened exactly as the installer opens it, so the installer's own open fails
        // with IOException.
        using var held = new FileStream(Path.Combine(_packages.SharedRoot, "State", "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        AssertFails(PackageFailureKind.Busy, _packages.Build());
    }

    [Fact]
    public void ContentHashMismatchLeavesTheInstallUntouched()
    {
        _installer.Install(_packages.Build(revision: 1));
        var catalog = File.ReadAllBytes(CatalogPath);

        // A well-formed but wrong hash for the first file makes validation fail before anything is
        // staged.
        AssertFails(PackageFailureKind.InvalidPackage, _packages.Build(revision: 2, editManifest: manifest => manifest.Files![0].Sha256 = new string('0', 64)));

        Assert.Equal(catalog, File.ReadAllBytes(CatalogPath));
        // Only the revision 1 folder remains.
        Assert.Equal(["1"], Directory.GetDirectories(Path.Combine(_packages.SharedRoot, "Packages", TestPackages.PackageId)).Select(Path.GetFileName));
        AssertNoStagingLeft();
    }

    [Fact]
    public void CorruptCatalogIsAStorageFailure()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CatalogPath)!);
        // Truncated JSON, so loading the catalog fails.
        File.WriteAllText(CatalogPath, "{\"generation\":");

        AssertFails(PackageFailureKind.Storage, _packages.Build());
    }

    private ActivePackageCatalog ReadCatalog() => JsonSerializer.Deserialize<ActivePackageCatalog>(File.ReadAllBytes(CatalogPath))!;

    private void AssertNoStagingLeft()
    {
        var staging = Path.Combine(_packages.SharedRoot, "Staging");
        // The staging folder may be missing altogether or present but empty.
        Assert.True(!Directory.Exists(staging) || Directory.GetFileSystemEntries(staging).Length == 0);
    }

    private void AssertFails(PackageFailureKind kind, string path)
    {
        var exception = Assert.Throws<PackageInstallException>(() => _installer.Install(path));
        Assert.Equal(kind, exception.Kind);
    }
}
