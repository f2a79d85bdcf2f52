/*
 * Defines the installer's fixed expectations (two pinned hash strings and a list of expected
 * relative file paths), an exception that carries a numeric code, and a plain record of package
 * verification results.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static class InstallerPins
{
    /// <summary>
    /// Both pins are 64 lowercase hex characters, the length of a hex-encoded SHA-256 digest.
    /// </summary>
    public const string PackageSha256 = "4eca45b287b774bdc6846adb3609a2745ddf9675177a25d3b4a06136057042f0";
    public const string CertificateSha256 = "a918024ca52eaf3e0858d0506ef9dfe19dc287437d8a6292e0419b49fc7dafbc";
    /// <summary>
    /// Entries mix bare file names with forward-slash subpaths such as CSXS/manifest.xml; readonly
    /// protects only the array reference, not its elements.
    /// </summary>
    public static readonly string[] Inventory = new[]
    {
        "CngSigner.exe", "CSInterface.js", "customer-client.js", "flip-staged.jsx", "geometry-bridge.js", "index.html", "main.js", "ng_geometry.dll", "ng_geometry_cli.exe", "workflow.js", "windows-device-key.js", "issuer-public.json", "service-public.json", "CSXS/manifest.xml", "vendor/canonical.js", "vendor/client.js", "vendor/constants.js", "vendor/keys.js", "vendor/signer.js"
    };
}

public sealed class InstallException : Exception
{
    public int Code;
    public InstallException(int code, string message) : base(message) { Code = code; }
}

public sealed class PackageVerification
{
    public string PackageSha256;
    public string CertificateSha256;
    public string Subject;
    public bool PublicPublisherTrust;
}
