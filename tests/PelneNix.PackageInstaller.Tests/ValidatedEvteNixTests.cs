/*
 * xUnit tests that call ValidatedEvteNix.Open directly on packages from TestPackages and check the
 * failure kind, and sometimes the message text, for each rejection: a foreign key or a tampered
 * manifest, unsafe archive entries, and manifest rules.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace PelneNix.PackageInstaller;

public sealed class ValidatedEvteNixTests : IDisposable
{
    private readonly TestPackages _packages = new();

    public void Dispose() => _packages.Dispose();

    [Fact]
    public void ValidPackageOpensWithItsManifest()
    {
        using var package = ValidatedEvteNix.Open(_packages.Build(revision: 3), _packages.Options);

        Assert.Equal(TestPackages.PackageId, package.Manifest.PackageId);
        Assert.Equal(3, package.Manifest.Revision);
        // The default content map has seven files.
        Assert.Equal(7, package.Manifest.Files!.Count);
    }

    [Fact]
    public void SignatureMustComeFromTheTrustStoreAndCoverTheExactManifest()
    {
        using var otherKey = RSA.Create(2048);

        // The signature from a key missing from the trust store cannot verify against the trusted
        // key.
        AssertFails(PackageFailureKind.UntrustedPackage, _packages.Build(signingKey: otherKey));
        AssertFails(PackageFailureKind.UntrustedPackage, _packages.Build(tamperAfterSigning: true));
    }

    [Theory]
    [InlineData("traversal", "unsafe")]
    [InlineData("directory", "regular files only")]
    [InlineData("symlink", "regular files only")]
    [InlineData("deflate", "STORE")]
    public void UnsafeEntriesAreRejected(string entryKind, string reason)
    {
        var path = _packages.Build(editZip: zip =>
        {
            switch (entryKind)
            {
                // The ".." segment fails content path validation.
                case "traversal": TestPackages.Add(zip, "content/../x", [1]); break;
                // The trailing slash marks a directory entry.
                case "directory": zip.CreateEntry("content/Imagepool/img_002/"); break;
                // The mode's file type 0xA000 is a symlink, which IsLinkOrDirectoryEntry refuses.
                case "symlink": zip.CreateEntry("content/Imagepool/img_002/link.png").ExternalAttributes = unchecked((int)0xA1FF0000); break;
                // 4096 zero bytes at Optimal produce a compressed entry instead of a stored one.
                case "deflate": TestPackages.Add(zip, "content/Imagepool/img_002/big.png", new byte[4096], CompressionLevel.Optimal); break;
            }
        });

        var exception = AssertFails(PackageFailureKind.InvalidPackage, path);
        // Each case must also fail for its own reason, shown by a fragment of the message.
        Assert.Contains(reason, exception.Message);
    }

    [Fact]
    public void ManifestRulesAreEnforced()
    {
        // Each case changes one thing from a valid build: the order of the file list, one content
        // value, or the case of one file name.
        AssertFails(PackageFailureKind.InvalidPackage, _packages.Build(editManifest: manifest => manifest.Files!.Reverse()));
        AssertFails(PackageFailureKind.InvalidPackage, _packages.Build(content: TestPackages.Content(quality: "low")));
        var wrongCase = TestPackages.Content();
        wrongCase.Remove("content/Projects/Demo/current_video_quality.txt");
        // The name differs from the expected one only in letter case.
        wrongCase["content/Projects/Demo/Current_Video_Quality.txt"] = "high";
        AssertFails(PackageFailureKind.InvalidPackage, _packages.Build(content: wrongCase));
    }

    private PackageInstallException AssertFails(PackageFailureKind kind, string path)
    {
        // When opening succeeds, the package is disposed at once so its archive is released.
        var exception = Assert.Throws<PackageInstallException>(() => ValidatedEvteNix.Open(path, _packages.Options).Dispose());
        Assert.Equal(kind, exception.Kind);
        return exception;
    }
}
