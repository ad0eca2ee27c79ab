/*
 * Installs the package given on the command line into a shared root and prints the result; exits 2
 * on a wrong argument count and 1 on an install failure.
 */
using PelneNix.PackageInstaller;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: InstallPackage <package.paneopkg> <shared root> <trust store .json>");
    return 2;
}

try
{
    var installer = new PackageInstaller(new PackageInstallOptions { SharedRoot = args[1], TrustStorePath = args[2] });
    Console.WriteLine(installer.Install(Path.GetFullPath(args[0])));
    return 0;
}
catch (PackageInstallException ex)
{
    Console.Error.WriteLine(ex.Kind + ": " + ex.Message);
    return 1;
}
