using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static class InstallerPins
{
    /// <summary>
    /// Lowercase hex SHA-256 of the whole install package: 64 characters for 32 bytes.
    /// </summary>
    public const string PackageSha256 = "49ed474e5042d613be99ee8dd6b012d222fc809117738155f7bbc56d0d1a8c49";
    public const string CertificateSha256 = "154b469ece420a4065d3287b038aeff12273a4f915f96b5ebf344de8cdbe4fc3";
    /// <summary>
    /// Files the package must contain, with forward-slash paths even on Windows.
    /// </summary>
    public static readonly string[] Inventory = new[]
    {
        "CngSigner.exe", "CSInterface.js", "customer-client.js", "flip-staged.jsx", "geometry-bridge.js", "index.html", "main.js", "ng_geometry.dll", "ng_geometry_cli.exe", "workflow.js", "windows-device-key.js", "issuer-public.json", "service-public.json", "CSXS/manifest.xml", "vendor/canonical.js", "vendor/client.js", "vendor/constants.js", "vendor/keys.js", "vendor/signer.js"
    };
}

public sealed class InstallException : Exception
{
    /// <summary>
    /// Error code reported with the failure, set by the constructor.
    /// </summary>
    public int Code;
    public InstallException(int code, string message) : base(message) { Code = code; }
}

/// <summary>
/// Outcome of the package and publisher checks.
/// </summary>
public sealed class PackageVerification
{
    public string PackageSha256;
    public string CertificateSha256;
    public string Subject;
    public bool PublicPublisherTrust;
}
