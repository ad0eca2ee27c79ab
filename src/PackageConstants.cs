/*
 * Shared file and entry names, the signature algorithm label, the install outcome values and the
 * failure categories that package errors are reported under.
 */
namespace PelneNix.PackageInstaller;

public static class PackageConstants
{
    public const string PackageExtension = ".paneopkg";
    public const string ManifestEntryName = "evtenix.json";
    public const string SignatureEntryName = "evtenix.sig.json";
    public const string ReceiptFileName = "install-receipt.json";
    public const string ContentDirectoryName = "content";
    public const string CatalogRelativePath = "State/active.json";
    public const string SignatureAlgorithm = "RS256";
}

public enum InstallDisposition
{
    Installed = 0,
    AlreadyInstalled = 1,
}

public enum PackageFailureKind
{
    InvalidPackage = 0,
    UntrustedPackage = 1,
    VersionConflict = 2,
    ProjectCollision = 3,
    Busy = 4,
    Storage = 5,
}
