/*
 * Exception that carries a failure category beside its message, so callers like the command-line
 * entry and the tests can act on Kind.
 */
namespace PelneNix.PackageInstaller;

public sealed class PackageInstallException : Exception
{
    public PackageInstallException(PackageFailureKind kind, string message)
        : base(message)
    {
        Kind = kind;
    }

    public PackageInstallException(PackageFailureKind kind, string message, Exception innerException)
        : base(message, innerException)
    {
        Kind = kind;
    }

    public PackageFailureKind Kind { get; }
}
