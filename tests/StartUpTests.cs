using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RALNONOR;
using Xunit;

public class StartUpTests : IDisposable
{
    const string CodeSigning = "1.3.6.1.5.5.7.3.3";
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly string store;
    readonly X509Certificate2 root = Root();

    public StartUpTests()
    {
        store = Path.Combine(dir, "store");
        // PackageManager reads WINDOWSAPPS on each call, so every registration in these tests
        // lands under this instance's folder.
        Environment.SetEnvironmentVariable("WINDOWSAPPS", store);
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(root);
    }

    public void Dispose()
    {
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Remove(root);
        Directory.Delete(dir, true);
    }

    static X509Certificate2 Root()
    {
        var req = new CertificateRequest("CN=Test Root", ECDsa.Create(), HashAlgorithmName.SHA256);
        // Marks the root as a critical CA, so certificates it issues can chain to it.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        return req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
    }

    // Writes a <name>.msix holding, as PEM, a certificate for cn with usage eku, issued by issuer.
    string Package(string name, X509Certificate2 issuer, string cn = "NORTHWIND LABS INC.", string eku = CodeSigning)
    {
        var req = new CertificateRequest("CN=" + cn, ECDsa.Create(), HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, false));
        // The serial number is the 16 bytes of a new Guid, so each certificate gets a distinct
        // one.
        var cert = req.Create(issuer, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(7), Guid.NewGuid().ToByteArray());
        string path = Path.Combine(dir, name + ".msix");
        File.WriteAllText(path, cert.ExportCertificatePem());
        return path;
    }

    [Fact]
    public void InstallRegistersSignedPackageWithItsLocation()
    {
        Package("App", root);
        Package("Other", root, cn: "Contoso");
        StartUp.Main(new[] { "-i", dir, "App", "Other" });
        // Only App is expected in the store: Other is signed by the same root but with CN Contoso.
        Assert.Equal(dir, File.ReadAllText(Path.Combine(store, "App", "ExternalLocation")));
        Assert.False(Directory.Exists(Path.Combine(store, "Other")));
    }

    [Fact]
    public void UninstallRemovesRegisteredPackage()
    {
        // Registers App by hand, since FindPackages lists each store sub-folder as a package.
        Directory.CreateDirectory(Path.Combine(store, "App"));
        StartUp.Main(new[] { "-u", "App" });
        // With only "App" after -u, the package is expected to stay registered; the next call,
        // with an empty argument before it, is expected to remove it.
        Assert.True(Directory.Exists(Path.Combine(store, "App")));
        StartUp.Main(new[] { "-u", "", "App" });
        Assert.False(Directory.Exists(Path.Combine(store, "App")));
    }

    [Fact]
    public void VerifyMSIXSignatureRules()
    {
        Assert.False(StartUp.VerifyMSIXSignature(Path.Combine(dir, "Missing.msix")));
        // Root() makes a second root that is never added to the store, so this chain is untrusted.
        Assert.False(StartUp.VerifyMSIXSignature(Package("Untrusted", Root())));
        Assert.False(StartUp.VerifyMSIXSignature(Package("NoUsage", root, eku: "1.3.6.1.5.5.7.3.1")));
        Assert.False(StartUp.VerifyMSIXSignature(Package("Other", root, cn: "Contoso")));
        Assert.True(StartUp.VerifyMSIXSignature(Package("Good", root)));
    }
}
