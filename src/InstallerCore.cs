/*
 * Installs, repairs, upgrades and uninstalls one Adobe CEP extension folder under the given
 * application-data root, and can resume or roll back an interrupted run. Execute takes an
 * exclusive lock file and lets Recover settle any leftover state file. It then checks the package
 * against a pinned SHA-256 and a pinned signing certificate, extracts it into a "stage-<id>"
 * folder and hands over to Finish. Finish moves the old folder to "prior-<id>", moves the stage
 * into place, verifies the result and deletes the leftovers. A state file is rewritten before each
 * risky step, so that Recover knows whether to go forward or restore the prior copy. Every move
 * and delete passes through guards that only accept the target folder or its id-suffixed siblings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

public static class InstallerCore
{
    /// <summary>
    /// BundleId is both the last folder name under the CEP extensions directory and the id that
    /// manifests must carry. BundleName and LegacyName tell the current product apart from the
    /// legacy one that shares this id.
    /// </summary>
    public const string BundleId = "com.ralbenex.fliplayout";
    public const string BundleName = "RalbeNex Illustrator Service";
    public const string LegacyName = "RalbeNex Illustrator";
    /// <summary>
    /// Installed versions are compared with this value to choose install, repair, upgrade or
    /// refusal. A package whose manifest version differs from it is rejected by VerifyArchive.
    /// </summary>
    public static readonly Version PackageVersion = new Version(2, 0, 10);

    /// <summary>
    /// When this equals the name passed to Crash, that call throws code 99 and leaves on disk
    /// whatever state was last written. The value "illustrator" makes Execute behave as if
    /// Illustrator were running, and any non-null value stops the extraction failure handler from
    /// cleaning up.
    /// </summary>
    public static string InterruptPoint;
    /// <summary>
    /// HoldAction runs when HoldPoint is "start", just after the lock is taken, or "after-place",
    /// once the new folder is verified but before the cleanup.
    /// </summary>
    public static string HoldPoint;
    public static Action HoldAction;

    /// <summary>
    /// Only the process name is checked, and a single match is enough to count as running.
    /// </summary>
    public static bool IllustratorIsRunning()
    {
        return Process.GetProcessesByName("Illustrator").Length > 0;
    }

    /// <summary>
    /// Every derived path, including stage, prior, lock and state paths, is built from this result.
    /// Refusing a null, empty or relative root (code 5) keeps them all anchored. For example,
    /// "C:\Data" gives "C:\Data\Adobe\CEP\extensions\com.ralbenex.fliplayout".
    /// </summary>
    public static string Target(string appData)
    {
        if (string.IsNullOrEmpty(appData) || !Path.IsPathRooted(appData)) throw new InstallException(5, "Relative root refused.");
        return Path.Combine(appData, "Adobe", "CEP", "extensions", BundleId);
    }

    /// <summary>
    /// Read-only guess at what to run. Legacy is tested first because it shares the id with the
    /// current product. Examples for the current product: 2.0.9 gives "upgrade", 2.0.10 gives
    /// "repair" and 2.1 gives "newer". A legacy install at 2.0.10 gives "newer", never "repair". A
    /// folder with a missing or unreadable manifest gives "other".
    /// </summary>
    public static string SuggestOperation(string appData)
    {
        string target = Target(appData);
        if (!Directory.Exists(target)) return "install";
        Destination info = ReadDestination(target);
        if (IsLegacyProduct(info)) return info.Version >= PackageVersion ? "newer" : "upgrade";
        if (!IsThisProduct(info)) return "other";
        if (info.Version == PackageVersion) return "repair";
        return info.Version < PackageVersion ? "upgrade" : "newer";
    }

    /// <summary>
    /// Returns null when the folder is missing or belongs to neither the current nor the legacy
    /// product.
    /// </summary>
    public static string InstalledVersion(string appData)
    {
        string target = Target(appData);
        if (!Directory.Exists(target)) return null;
        Destination info = ReadDestination(target);
        return IsThisProduct(info) || IsLegacyProduct(info) ? info.Version.ToString() : null;
    }

    /// <summary>
    /// A legacy install returns false here, even though InstalledVersion reports it.
    /// </summary>
    public static bool ServiceIsInstalled(string appData)
    {
        string target = Target(appData);
        return Directory.Exists(target) && IsThisProduct(ReadDestination(target));
    }

    /// <summary>
    /// Parsed form of the state file. HadPrior says whether a "prior-&lt;id&gt;" folder should hold
    /// the earlier installation that rollback puts back.
    /// </summary>
    private sealed class State { public string Id, Op, Phase; public bool HadPrior; }

    /// <summary>
    /// Returns a user-facing message or throws InstallException with a numeric code. Work happens
    /// in a fixed order: validate the operation, check for Illustrator, take the lock, recover,
    /// verify the package, run the preconditions, back up, extract, then finish.
    /// </summary>
    public static string Execute(string appData, string packagePath, string operation)
    {
        // A null operation becomes "" and fails the usage check with code 2.
        operation = (operation ?? "").ToLowerInvariant();
        if (operation != "install" && operation != "repair" && operation != "upgrade" && operation != "uninstall")
            throw new InstallException(2, "Usage: RalbeNexInstaller.exe install|repair|upgrade|uninstall");

        string target = Target(appData);
        if (IllustratorIsRunning() || InterruptPoint == "illustrator") throw new InstallException(4, "Illustrator is running. Close it and run this installer again.");
        // The lock covers recovery and the whole operation. Disposing it closes and deletes the
        // lock file, including when an exception leaves the block.
        using (OperationLock ownership = Acquire(appData))
        {
            if (HoldPoint == "start" && HoldAction != null) HoldAction();
            // An interrupted run is settled before anything new starts. When recovery completes or
            // restores something, its message is returned and the requested operation is not run,
            // so the user must run it again. Only the "extracting" phase returns null and lets
            // this run continue.
            string previousResult = Recover(appData, packagePath);
            if (previousResult != null) return previousResult;
            // Uninstall needs no package, so it returns before any package verification.
            if (operation == "uninstall") return Uninstall(appData, target);

            // The package is fully verified before any folder is touched, so a rejected package
            // changes nothing on disk.
            PackageVerification verification = VerifyPinnedPackage(packagePath);
            bool hadPrior = Directory.Exists(target);
            Destination current = hadPrior ? ReadDestination(target) : new Destination();
            // The order matters: the operation is validated against what is installed, then every
            // existing file must open exclusively, then the extensions directory must accept a new
            // file, and only then are license-related files copied out.
            RequireOperation(operation, current, hadPrior);
            RequireWritable(target);
            RequireCreate(appData);
            BackupLegacy(appData, target, hadPrior);

            // The "N" format gives 32 hex digits, the exact shape IsId and IsManagedExtensionPath
            // accept for stage and prior suffixes.
            string id = Guid.NewGuid().ToString("N");
            string stage = target + ".stage-" + id;
            // "extracting" is recorded before the stage folder exists, so a crash leaves a phase
            // that Recover answers by deleting the partial stage.
            WriteState(appData, id, operation, "extracting", hadPrior);
            Crash("during-extract");
            try { ExtractVerified(packagePath, stage); }
            catch (InstallException) { if (InterruptPoint != null) throw; DeleteIfExact(appData, stage); DeleteState(appData); throw; }
            // From "staged" onward, Recover finishes the installation instead of discarding it.
            WriteState(appData, id, operation, "staged", hadPrior);
            return Finish(appData, packagePath, id, operation, hadPrior, verification, false);
        }
    }

    /// <summary>
    /// The file hash is compared before the archive is parsed, so only the exact pinned file
    /// reaches the zip and XML readers. A missing path gets the same message as a wrong hash.
    /// </summary>
    public static PackageVerification VerifyPinnedPackage(string packagePath)
    {
        if (string.IsNullOrEmpty(packagePath) || !File.Exists(packagePath)) throw new InstallException(3, "This package is not the accepted candidate.");
        string actualHash = Hash(packagePath);
        if (!string.Equals(actualHash, InstallerPins.PackageSha256, StringComparison.OrdinalIgnoreCase)) throw new InstallException(3, "This package is not the accepted candidate.");
        PackageVerification verification = VerifyArchive(packagePath);
        verification.PackageSha256 = actualHash;
        return verification;
    }

    /// <summary>
    /// One pass records a SHA-256 for every non-directory entry, keyed by its normalized name. It
    /// then requires the signature, the inventory, "mimetype" and a matching manifest, checks the
    /// signature and references, and finally refuses any file outside the inventory.
    /// </summary>
    public static PackageVerification VerifyArchive(string packagePath)
    {
        Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.Ordinal);
        string signatureXml = null;
        using (ZipArchive archive = ZipFile.OpenRead(packagePath))
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // After this replacement a name written with backslashes is treated as a slash
                // path, and the same path written both ways counts as a duplicate.
                string name = entry.FullName.Replace('\\', '/');
                RequireSafeName(name);
                if (!seen.Add(name)) throw new InstallException(3, "The package contains a duplicate entry.");
                if (name.EndsWith("/")) continue;
                // The declared uncompressed size is compared with 32 MiB, which is 33,554,432
                // bytes.
                if (entry.Length > 32L * 1024 * 1024) throw new InstallException(3, "The package contains an oversized entry.");
                // The signature document is kept as text and left out of files, so it need not be
                // covered by a Reference or listed in the inventory.
                if (name == "META-INF/signatures.xml")
                {
                    using (Stream stream = entry.Open()) using (StreamReader reader = new StreamReader(stream)) signatureXml = reader.ReadToEnd();
                }
                else
                {
                    using (Stream stream = entry.Open()) files[name] = Digest(stream);
                }
            }
        }
        if (signatureXml == null) throw new InstallException(3, "The package signature is not valid.");
        foreach (string required in InstallerPins.Inventory) if (!files.ContainsKey(required)) throw new InstallException(3, "The package is missing a required file.");
        if (!files.ContainsKey("mimetype")) throw new InstallException(3, "The package is missing a required file.");
        {
            // The manifest is read again from the archive by its exact name. It must name the
            // current product with exactly PackageVersion, so a legacy-named package is refused.
            Destination destination = ReadManifestText(ReadPackageText(packagePath, "CSXS/manifest.xml"));
            if (!IsThisProduct(destination) || destination.Version != PackageVersion) throw new InstallException(3, "The package is not RalbeNex Illustrator Service.");
        }
        PackageVerification verification = VerifySignature(signatureXml, files);
        // This runs after the signature check. Every digested entry must therefore be both
        // referenced by the signature and listed in the inventory or be "mimetype".
        foreach (string name in files.Keys) if (!AllowedPackageFile(name)) throw new InstallException(3, "The package contains an unexpected file.");
        return verification;
    }

    private static string ReadPackageText(string packagePath, string name)
    {
        using (ZipArchive archive = ZipFile.OpenRead(packagePath))
        {
            ZipArchiveEntry entry = archive.GetEntry(name);
            if (entry == null) throw new InstallException(3, "The package is missing a required file.");
            using (StreamReader reader = new StreamReader(entry.Open())) return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Clearing XmlResolver stops the document from fetching external resources. Whitespace is kept
    /// because signed content must be hashed exactly as written. The steps are: exactly one
    /// Signature element, a valid signature, a certificate from KeyInfo that verifies it and
    /// matches the pin, then a per-file digest comparison against the locally computed hashes.
    /// </summary>
    private static PackageVerification VerifySignature(string xml, Dictionary<string, string> files)
    {
        XmlDocument document = new XmlDocument();
        document.XmlResolver = null;
        document.PreserveWhitespace = true;
        document.LoadXml(xml);
        XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        if (signatures.Count != 1) throw new InstallException(3, "The package signature is not valid.");
        SignedXml signed = new SignedXml(document);
        signed.LoadXml((XmlElement)signatures[0]);
        bool valid = signed.CheckSignature();
        if (!valid) throw new InstallException(3, "The package signature is not valid.");
        X509Certificate2 leaf = null;
        foreach (KeyInfoClause clause in signed.KeyInfo)
        {
            KeyInfoX509Data data = clause as KeyInfoX509Data;
            // If several certificates are listed, the first whose key checks the signature is the one
            // that gets pinned.
            if (data != null) foreach (X509Certificate certificate in data.Certificates)
            {
                X509Certificate2 candidate = new X509Certificate2(certificate);
                if (leaf == null && signed.CheckSignature(candidate, true)) leaf = candidate;
            }
        }
        if (leaf == null) throw new InstallException(3, "The package signature is not valid.");
        string certificateHash;
        // The pin is the SHA-256 of the certificate's DER bytes, compared as hex without regard to
        // case.
        using (SHA256 digest = SHA256.Create()) certificateHash = Hex(digest.ComputeHash(leaf.RawData));
        if (!string.Equals(certificateHash, InstallerPins.CertificateSha256, StringComparison.OrdinalIgnoreCase))
            throw new InstallException(3, "The package is not signed by the pinned staging certificate.");

        HashSet<string> covered = new HashSet<string>(StringComparer.Ordinal);
        foreach (XmlElement reference in document.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl))
        {
            string uri = reference.GetAttribute("URI");
            // Empty or "#..." URIs point inside the XML itself and are left to CheckSignature.
            // Only file references are matched against package entries.
            if (uri.Length == 0 || uri[0] == '#') continue;
            RequireSafeName(uri);
            if (!files.ContainsKey(uri)) throw new InstallException(3, "The package signature is not valid.");
            XmlNode digestNode = reference.GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl)[0];
            // Base64 inside DigestValue may be wrapped or indented, so line breaks and spaces are
            // removed before the exact comparison.
            string actual = digestNode.InnerText.Replace("\r", "").Replace("\n", "").Replace(" ", "");
            // files holds 64 lowercase hex characters per entry. FromHex turns them into 32 bytes,
            // whose Base64 form is 44 characters, the form DigestValue uses.
            string expected = Convert.ToBase64String(FromHex(files[uri]));
            if (!string.Equals(actual, expected, StringComparison.Ordinal)) throw new InstallException(3, "The package signature is not valid.");
            covered.Add(uri);
        }
        // An entry without a Reference fails here, so every digested file is covered by the
        // signature.
        foreach (string name in files.Keys) if (!covered.Contains(name)) throw new InstallException(3, "The package signature is not valid.");
        // PublicPublisherTrust only appears in the success message. It never blocks an install.
        return new PackageVerification { CertificateSha256 = certificateHash.ToLowerInvariant(), Subject = leaf.Subject, PublicPublisherTrust = IsPublicPublisherTrust(leaf) };
    }

    /// <summary>
    /// Builds a chain without revocation checks. The result is true only when the chain has at
    /// least two elements and its root is a different certificate from the leaf, so a self-signed
    /// leaf with a one-element chain gives false. Any exception gives false.
    /// </summary>
    private static bool IsPublicPublisherTrust(X509Certificate2 cert)
    {
        try
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            bool built = chain.Build(cert);
            if (!built && chain.ChainElements.Count < 2) return false;
            if (chain.ChainElements.Count < 2) return false;
            X509Certificate2 root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            return !string.Equals(root.Thumbprint, cert.Thumbprint, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs on fresh installs and again from Recover for the "staged", "moved" and "placing"
    /// phases, so each step first checks which folders exist. Each move is preceded by a state
    /// write naming it. The stage is verified before it replaces anything and the target is
    /// verified after the move. A failed check restores the prior copy. The recovering flag only
    /// changes the message label.
    /// </summary>
    private static string Finish(string appData, string packagePath, string id, string operation, bool hadPrior, PackageVerification verification, bool recovering)
    {
        string target = Target(appData);
        string stage = target + ".stage-" + id;
        string prior = target + ".prior-" + id;
        if (Directory.Exists(target))
        {
            Crash("before-move");
            // "moved" is written before the move, so a crash between the two still tells Recover
            // that a prior copy may exist.
            WriteState(appData, id, operation, "moved", hadPrior);
            MoveExact(appData, target, prior);
            Crash("after-move");
        }
        if (!Directory.Exists(target))
        {
            if (!Directory.Exists(stage)) throw new InstallException(6, "The staged replacement is missing. The previous installation was kept.");
            // A stage that no longer matches the package is never moved in. Restore puts the prior
            // copy back and removes the stage.
            if (!TreeMatchesPackage(stage, packagePath))
            {
                WriteState(appData, id, operation, "rollback", hadPrior);
                Restore(appData, id, hadPrior);
                throw new InstallException(6, "The staged replacement was not valid. The existing installation was left in place.");
            }
            WriteState(appData, id, operation, "placing", hadPrior);
            Crash("during-place");
            MoveExact(appData, stage, target);
        }
        // A second verification, after the move, checks what actually sits at the target path.
        if (!TreeMatchesPackage(target, packagePath))
        {
            WriteState(appData, id, operation, "rollback", hadPrior);
            Restore(appData, id, hadPrior);
            throw new InstallException(6, "The replacement did not verify. The previous installation was restored.");
        }
        WriteState(appData, id, operation, "placed", hadPrior);
        // When InterruptPoint is "during-rollback", a verified install is re-marked "rollback" and
        // the run stops, leaving Recover to undo it.
        if (InterruptPoint == "during-rollback") { WriteState(appData, id, operation, "rollback", hadPrior); Crash("during-rollback"); }
        Hold("after-place");
        Crash("after-place");
        // Cleanup happens only after "placed" is recorded. The state file is deleted last, so a
        // crash during cleanup leaves "placed" and Recover repeats the deletion. The stage is
        // normally already gone at this point because it was moved.
        if (hadPrior) DeleteIfExact(appData, prior);
        DeleteIfExact(appData, stage);
        DeleteState(appData);
        return Success(operation, verification, recovering);
    }

    /// <summary>
    /// Returns null when there is nothing to recover or when a partial extraction was discarded.
    /// Returns a message when it finished or undid a run. Throws without deleting anything for an
    /// unreadable state or an unknown phase. Forward phases need the package again, and it is
    /// re-verified against the pin.
    /// </summary>
    private static string Recover(string appData, string packagePath)
    {
        string statePath = StatePath(appData);
        if (!File.Exists(statePath)) return null;
        State state = ReadState(statePath);
        if (state == null) throw new InstallException(6, "The install state is not recognizable. No files were removed.");
        string target = Target(appData);
        string stage = target + ".stage-" + state.Id;
        string prior = target + ".prior-" + state.Id;
        // The stage may be incomplete, so it is deleted. Returning null lets Execute carry on with
        // the requested operation.
        if (state.Phase == "extracting") { DeleteIfExact(appData, stage); DeleteState(appData); return null; }
        if (state.Phase == "rollback") { Restore(appData, state.Id, state.HadPrior); return "The previous installation was restored."; }
        if (state.Phase == "uninstalling") { FinishUninstall(appData, state.Id); return "Recovered the interrupted uninstall. Device identity was left in place."; }
        if (state.Phase == "staged" || state.Phase == "moved" || state.Phase == "placing" || state.Phase == "placed")
        {
            if (string.IsNullOrEmpty(packagePath) || !File.Exists(packagePath)) throw new InstallException(3, "The accepted package is required to finish the interrupted installation.");
            PackageVerification verification = VerifyPinnedPackage(packagePath);
            if (state.Phase == "placed")
            {
                // A "placed" target that no longer matches the package is rolled back, not cleaned
                // up.
                if (!TreeMatchesPackage(target, packagePath)) { WriteState(appData, state.Id, state.Op, "rollback", state.HadPrior); Restore(appData, state.Id, state.HadPrior); return "The previous installation was restored."; }
                Hold("after-place");
                Crash("after-place");
                if (state.HadPrior) DeleteIfExact(appData, prior);
                DeleteIfExact(appData, stage);
                DeleteState(appData);
                return Success(state.Op, verification, true);
            }
            return Finish(appData, packagePath, state.Id, state.Op, state.HadPrior, verification, true);
        }
        throw new InstallException(6, "The install state is not recognizable. No files were removed.");
    }

    /// <summary>
    /// Marks "rollback" first, with op "restore", so an interrupted restore is simply repeated.
    /// With a prior copy, the current target is deleted and the prior moved back. A missing prior
    /// stops with code 6 before touching the target. Without a prior copy, the target is deleted
    /// only if its manifest names the current product.
    /// </summary>
    private static void Restore(string appData, string id, bool hadPrior)
    {
        string target = Target(appData);
        string stage = target + ".stage-" + id;
        string prior = target + ".prior-" + id;
        WriteState(appData, id, "restore", "rollback", hadPrior);
        Crash("during-rollback");
        if (hadPrior)
        {
            if (!Directory.Exists(prior)) throw new InstallException(6, "Recovery stopped because the previous installation copy is missing. No other folders were removed.");
            if (Directory.Exists(target)) DeleteIfExact(appData, target);
            MoveExact(appData, prior, target);
        }
        else if (Directory.Exists(target))
        {
            Destination info = ReadDestination(target);
            if (!IsThisProduct(info)) throw new InstallException(6, "Recovery refused an unrecognized directory. No files were removed.");
            DeleteIfExact(appData, target);
        }
        DeleteIfExact(appData, stage);
        DeleteState(appData);
    }

    /// <summary>
    /// The folder is first renamed to "prior-&lt;id&gt;" under the "uninstalling" phase and only
    /// then deleted, so an interrupted uninstall never leaves a half-deleted target. HadPrior is
    /// recorded as true.
    /// </summary>
    private static string Uninstall(string appData, string target)
    {
        bool exists = Directory.Exists(target);
        Destination info = exists ? ReadDestination(target) : new Destination();
        RequireOperation("uninstall", info, exists);
        RequireWritable(target);
        string id = Guid.NewGuid().ToString("N");
        string prior = target + ".prior-" + id;
        WriteState(appData, id, "uninstall", "uninstalling", true);
        Crash("before-move");
        MoveExact(appData, target, prior);
        Crash("after-move");
        FinishUninstall(appData, id);
        return "Uninstalled RalbeNex Illustrator Service. Device identity was left in place.";
    }

    /// <summary>
    /// Also serves Recover. If the crash came before the rename, the target still exists and no
    /// prior does, so the rename is done here before deletion.
    /// </summary>
    private static void FinishUninstall(string appData, string id)
    {
        string target = Target(appData);
        string prior = target + ".prior-" + id;
        if (Directory.Exists(target) && !Directory.Exists(prior)) MoveExact(appData, target, prior);
        DeleteIfExact(appData, prior);
        DeleteState(appData);
    }

    /// <summary>
    /// The folder's manifest must name the current product at PackageVersion. Then the map of
    /// relative path to SHA-256 built from the archive must equal the one built from disk. Equal
    /// counts plus every expected name being present with the same digest means no file is missing,
    /// changed or extra. For example, one added log file makes the counts differ and the result is
    /// false.
    /// </summary>
    private static bool TreeMatchesPackage(string directory, string packagePath)
    {
        if (!Directory.Exists(directory)) return false;
        Destination info = ReadDestination(directory);
        if (!IsThisProduct(info) || info.Version != PackageVersion) return false;
        Dictionary<string, string> expected = new Dictionary<string, string>(StringComparer.Ordinal);
        using (ZipArchive archive = ZipFile.OpenRead(packagePath))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                if (name.EndsWith("/")) continue;
                using (Stream stream = entry.Open()) expected[name] = Digest(stream);
            }
        }
        Dictionary<string, string> actual = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string path in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
        {
            // The full directory length plus one skips the separator. For example,
            // "C:\A\ext\CSXS\manifest.xml" under "C:\A\ext" becomes "CSXS/manifest.xml", which is
            // compared case-sensitively with the archive name.
            string name = path.Substring(Path.GetFullPath(directory).Length + 1).Replace('\\', '/');
            using (FileStream stream = File.OpenRead(path)) actual[name] = Digest(stream);
        }
        if (actual.Count != expected.Count) return false;
        foreach (KeyValuePair<string, string> pair in expected)
        {
            string value;
            if (!actual.TryGetValue(pair.Key, out value) || value != pair.Value) return false;
        }
        return true;
    }

    /// <summary>
    /// Refuses a stage folder that already exists. Each entry is name-checked, deduplicated and
    /// resolved to a full path that must stay inside the stage root. Afterwards the archive is
    /// verified again and the extracted tree is compared with it.
    /// </summary>
    private static void ExtractVerified(string packagePath, string stage)
    {
        if (Directory.Exists(stage)) throw new InstallException(6, "The staged replacement already exists.");
        Directory.CreateDirectory(stage);
        string root = Path.GetFullPath(stage);
        using (ZipArchive archive = ZipFile.OpenRead(packagePath))
        {
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                RequireSafeName(name);
                if (!names.Add(name)) throw new InstallException(3, "The package contains a duplicate entry.");
                if (name.EndsWith("/")) continue;
                // GetFullPath resolves any remaining relative segments, so the prefix test sees
                // the real location. Adding the separator to the root stops a sibling such as
                // "stage-<id>x" from passing the test.
                string destination = Path.GetFullPath(Path.Combine(stage, name.Replace('/', Path.DirectorySeparatorChar)));
                if (!destination.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InstallException(3, "The package contains an unsafe path.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (Stream input = entry.Open()) using (FileStream output = File.Create(destination)) input.CopyTo(output);
            }
        }
        VerifyArchive(packagePath);
        if (!TreeMatchesPackage(stage, packagePath)) throw new InstallException(3, "The package signature is not valid.");
    }

    /// <summary>
    /// Recognized becomes true only when a version parsed and both id and name are non-empty. A
    /// default instance therefore matches no product.
    /// </summary>
    private sealed class Destination
    {
        public string Id, Name;
        public Version Version;
        public bool Recognized;
    }

    /// <summary>
    /// A missing or unparsable manifest yields an empty Destination instead of an exception, so
    /// callers treat the folder as foreign.
    /// </summary>
    private static Destination ReadDestination(string directory)
    {
        string manifest = Path.Combine(directory, "CSXS", "manifest.xml");
        if (!File.Exists(manifest)) return new Destination();
        try { return ReadManifestText(File.ReadAllText(manifest)); }
        catch { return new Destination(); }
    }

    /// <summary>
    /// Reads three attributes of the root element; GetAttribute gives "" when one is absent. An
    /// unparsable version leaves Version null and Recognized false. XML errors propagate to the
    /// caller. For example, "2.0.10" parses to a Version equal to PackageVersion.
    /// </summary>
    private static Destination ReadManifestText(string xml)
    {
        XmlDocument document = new XmlDocument();
        document.XmlResolver = null;
        document.LoadXml(xml);
        XmlElement extension = document.DocumentElement;
        Destination info = new Destination();
        if (extension == null) return info;
        info.Id = extension.GetAttribute("ExtensionBundleId");
        info.Name = extension.GetAttribute("ExtensionBundleName");
        Version version;
        if (!Version.TryParse(extension.GetAttribute("ExtensionBundleVersion"), out version)) return info;
        info.Version = version;
        info.Recognized = info.Id.Length > 0 && info.Name.Length > 0;
        return info;
    }

    /// <summary>
    /// The current and legacy checks differ only in the expected name; both require the shared id
    /// and a parsed version.
    /// </summary>
    private static bool IsThisProduct(Destination info)
    {
        return info != null && info.Recognized && info.Id == BundleId && info.Name == BundleName && info.Version != null;
    }

    private static bool IsLegacyProduct(Destination info)
    {
        return info != null && info.Recognized && info.Id == BundleId && info.Name == LegacyName && info.Version != null;
    }

    /// <summary>
    /// Legacy installs allow only "upgrade", and only from an older version. For the current
    /// product, "install" needs an empty destination, "repair" needs the same version and "upgrade"
    /// needs an older one. For example, "install" over 2.0.9 says "Run upgrade", and "upgrade" over
    /// 2.0.10 says "Use repair". A folder belonging to neither product is refused for every
    /// operation.
    /// </summary>
    private static void RequireOperation(string operation, Destination info, bool exists)
    {
        if (operation == "uninstall")
        {
            if (!exists) throw new InstallException(5, "RalbeNex Illustrator Service is not installed.");
            if (!IsThisProduct(info)) throw new InstallException(5, "The destination is not a RalbeNex Illustrator installation.");
            return;
        }
        bool legacy = exists && IsLegacyProduct(info);
        if (exists && !IsThisProduct(info) && !legacy) throw new InstallException(5, "The destination is not a RalbeNex Illustrator installation.");
        if (legacy)
        {
            if (info.Version >= PackageVersion) throw new InstallException(5, "A newer version is already installed. This package will not replace it.");
            if (operation == "upgrade") return;
            throw new InstallException(5, "An earlier RalbeNex Illustrator " + info.Version + " is installed. Run upgrade.");
        }
        if (operation == "install")
        {
            if (!exists) return;
            if (info.Version == PackageVersion) throw new InstallException(5, "RalbeNex Illustrator Service is already installed. Run repair.");
            if (info.Version < PackageVersion) throw new InstallException(5, "An older RalbeNex Illustrator Service is installed. Run upgrade.");
            throw new InstallException(5, "A newer version is already installed. This package will not replace it.");
        }
        if (!exists) throw new InstallException(5, "RalbeNex Illustrator Service is not installed.");
        if (operation == "repair")
        {
            if (info.Version != PackageVersion) throw new InstallException(5, "Repair only replaces the same version. Installed version is " + info.Version + ".");
            return;
        }
        if (operation == "upgrade")
        {
            if (info.Version == PackageVersion) throw new InstallException(5, "The installed version matches this package. Use repair.");
            if (info.Version > PackageVersion) throw new InstallException(5, "A newer version is already installed. This package will not replace it.");
            return;
        }
        // Reached only by operations outside the four known ones.
        throw new InstallException(2, "Usage: RalbeNexInstaller.exe install|repair|upgrade|uninstall");
    }

    /// <summary>
    /// Opens every existing file for read-write with no sharing and closes it at once, without
    /// changing content. Access denied maps to code 6. Any other IO failure, such as a file held
    /// open elsewhere, maps to code 4.
    /// </summary>
    private static void RequireWritable(string target)
    {
        if (!Directory.Exists(target)) return;
        foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
        {
            try { using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (UnauthorizedAccessException) { throw new InstallException(6, "The installer could not write to the extension folder."); }
            catch (IOException) { throw new InstallException(4, "The extension files are locked. Close the program using them and run this installer again."); }
        }
    }

    /// <summary>
    /// Creates the extensions directory if needed, then writes and deletes a probe file. Any
    /// failure at all becomes code 6.
    /// </summary>
    private static void RequireCreate(string appData)
    {
        string parent = Path.Combine(appData, "Adobe", "CEP", "extensions");
        string probe = Path.Combine(parent, ".ralbenex-write-probe");
        try { Directory.CreateDirectory(parent); File.WriteAllText(probe, "ok"); File.Delete(probe); }
        catch { throw new InstallException(6, "The installer could not write to the extension folder."); }
    }

    /// <summary>
    /// Runs only when the target existed. It copies "*.lic" files from anywhere under the target,
    /// plus matching record files from the top level of "Microsoft\Windows" in the same root, into
    /// one flat folder named with a UTC timestamp. That folder is created only when something is
    /// copied, and copies overwrite files of the same name.
    /// </summary>
    private static void BackupLegacy(string appData, string target, bool exists)
    {
        if (!exists) return;
        string backup = Path.Combine(appData, "RalbeNex", "illustrator-service-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        foreach (string file in Directory.GetFiles(target, "*.lic", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(backup);
            File.Copy(file, Path.Combine(backup, Path.GetFileName(file)), true);
        }
        string registry = Path.Combine(appData, "Microsoft", "Windows");
        if (!Directory.Exists(registry)) return;
        foreach (string file in Directory.GetFiles(registry)) if (IsLegacyRecord(Path.GetFileName(file)))
        {
            Directory.CreateDirectory(backup);
            File.Copy(file, Path.Combine(backup, Path.GetFileName(file)), true);
        }
    }

    /// <summary>
    /// Example: "RalbeNexILST-AB12-3.RSX" gives "AB12-3" and passes. "RalbeNexILST-.RSX" is refused
    /// because the middle part is empty.
    /// </summary>
    private static bool IsLegacyRecord(string name)
    {
        if (name == null || !name.StartsWith("RalbeNexILST-", StringComparison.Ordinal) || !name.EndsWith(".RSX", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Length < "RalbeNexILST-.RSX".Length + 1) return false;
        string value = name.Substring("RalbeNexILST-".Length, name.Length - "RalbeNexILST-".Length - 4);
        if (value.Length == 0) return false;
        foreach (char c in value) if (!(char.IsLetterOrDigit(c) || c == '-')) return false;
        return true;
    }

    /// <summary>
    /// Owns the open lock stream. Dispose can run twice because both fields are cleared, and a
    /// failure to delete the file is ignored.
    /// </summary>
    private sealed class OperationLock : IDisposable
    {
        private FileStream stream;
        private string path;
        public OperationLock(FileStream stream, string path) { this.stream = stream; this.path = path; }
        public void Dispose()
        {
            if (stream != null) stream.Dispose();
            stream = null;
            try { if (path != null) File.Delete(path); } catch { }
            path = null;
        }
    }

    /// <summary>
    /// CreateNew fails when the lock file exists. If the existing file can be deleted, it is
    /// treated as left over and creation is retried, up to two attempts in all. If the delete
    /// throws, another instance is taken to hold it, giving code 7. The current process id is
    /// written into the file.
    /// </summary>
    private static OperationLock Acquire(string appData)
    {
        string directory = Path.Combine(appData, "RalbeNex");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "installer.lock");
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                byte[] owner = Encoding.UTF8.GetBytes(Process.GetCurrentProcess().Id.ToString());
                stream.Write(owner, 0, owner.Length);
                stream.Flush();
                return new OperationLock(stream, path);
            }
            catch (IOException)
            {
                try { File.Delete(path); } catch { throw new InstallException(7, "Another installation is already running."); }
            }
        }
        throw new InstallException(7, "Another installation is already running.");
    }

    private static string StatePath(string appData) { return Path.Combine(appData, "RalbeNex", "installer-state", "current.txt"); }
    /// <summary>
    /// Rewrites the whole file on every phase change as four "key=value" lines: id, op, phase and
    /// hadPrior as yes/no.
    /// </summary>
    private static void WriteState(string appData, string id, string operation, string phase, bool hadPrior)
    {
        string path = StatePath(appData);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "id=" + id + "\nop=" + operation + "\nphase=" + phase + "\nhadPrior=" + (hadPrior ? "yes" : "no") + "\n");
    }
    private static void DeleteState(string appData) { string path = StatePath(appData); if (File.Exists(path)) File.Delete(path); }

    /// <summary>
    /// Lines without "=" or starting with "=" are ignored, later duplicate keys win, and values are
    /// trimmed. Null means the id is missing or not 32 hex digits, or the phase is missing. A
    /// missing op becomes "", which Success labels as "Installed". HadPrior is true only for the
    /// exact value "yes".
    /// </summary>
    private static State ReadState(string path)
    {
        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadAllLines(path))
        {
            int separator = line.IndexOf('=');
            if (separator > 0) values[line.Substring(0, separator)] = line.Substring(separator + 1).Trim();
        }
        string id, phase; if (!values.TryGetValue("id", out id) || !IsId(id) || !values.TryGetValue("phase", out phase)) return null;
        string op; if (!values.TryGetValue("op", out op)) op = "";
        string hadPrior;
        return new State { Id = id, Op = op, Phase = phase, HadPrior = values.TryGetValue("hadPrior", out hadPrior) && hadPrior == "yes" };
    }

    /// <summary>
    /// Accepts exactly 32 hex digits in either case, the shape of a Guid in "N" format.
    /// </summary>
    private static bool IsId(string value) { if (value == null || value.Length != 32) return false; foreach (char c in value) if (!Uri.IsHexDigit(c)) return false; return true; }

    /// <summary>
    /// Accepts only the target itself or the target name followed by ".stage-" or ".prior-" and a
    /// valid id, compared without regard to case. For example, the target plus ".stage-abc" is
    /// refused, and so is any folder inside the target.
    /// </summary>
    private static bool IsManagedExtensionPath(string appData, string full)
    {
        string target = Path.GetFullPath(Target(appData));
        if (string.Equals(full, target, StringComparison.OrdinalIgnoreCase)) return true;
        string staged = target + ".stage-";
        string prior = target + ".prior-";
        if (full.StartsWith(staged, StringComparison.OrdinalIgnoreCase) && IsId(full.Substring(staged.Length))) return true;
        if (full.StartsWith(prior, StringComparison.OrdinalIgnoreCase) && IsId(full.Substring(prior.Length))) return true;
        return false;
    }

    /// <summary>
    /// Any path containing an "illustrator-service\data" segment is refused with code 6 before a
    /// move or delete.
    /// </summary>
    private static void RefuseDataPath(string path)
    {
        string marker = Path.DirectorySeparatorChar + "illustrator-service" + Path.DirectorySeparatorChar + "data";
        if (Path.GetFullPath(path).IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) throw new InstallException(6, "The installer refused to change device identity.");
    }

    /// <summary>
    /// A missing folder is a no-op. The recursive delete runs only after both the data-path guard
    /// and the managed-path guard pass.
    /// </summary>
    private static void DeleteIfExact(string appData, string path)
    {
        if (!Directory.Exists(path)) return;
        RefuseDataPath(path);
        string full = Path.GetFullPath(path);
        if (!IsManagedExtensionPath(appData, full)) throw new InstallException(6, "Recovery refused a path outside the extension directory.");
        Directory.Delete(full, true);
    }

    /// <summary>
    /// Both ends must pass both guards. Directory.Move itself throws if the destination already
    /// exists.
    /// </summary>
    private static void MoveExact(string appData, string from, string to)
    {
        RefuseDataPath(from);
        RefuseDataPath(to);
        if (!IsManagedExtensionPath(appData, Path.GetFullPath(from)) || !IsManagedExtensionPath(appData, Path.GetFullPath(to))) throw new InstallException(6, "Recovery refused a path outside the extension directory.");
        Directory.Move(from, to);
    }

    /// <summary>
    /// Rejects empty names, NUL, backslash, colon, a leading "/" or ".", and empty, "." or ".."
    /// segments. A single trailing "/" marks a directory and is trimmed first. For example,
    /// "CSXS/manifest.xml" and "dir/" pass, while "a//b", ".x" and "a/../b" are refused.
    /// </summary>
    private static void RequireSafeName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.IndexOf('\0') >= 0 || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0) throw new InstallException(3, "The package contains an unsafe path.");
        string trimmed = name.EndsWith("/") ? name.Substring(0, name.Length - 1) : name;
        if (trimmed.Length == 0 || trimmed.StartsWith("/") || trimmed.StartsWith(".")) throw new InstallException(3, "The package contains an unsafe path.");
        foreach (string part in trimmed.Split('/')) if (part.Length == 0 || part == "." || part == "..") throw new InstallException(3, "The package contains an unsafe path.");
    }

    /// <summary>
    /// The inventory plus "mimetype" is the complete set of files a package may contain.
    /// </summary>
    private static bool AllowedPackageFile(string name)
    {
        if (name == "mimetype") return true;
        foreach (string pinned in InstallerPins.Inventory) if (pinned == name) return true;
        return false;
    }
    private static void Crash(string point) { if (InterruptPoint == point) throw new InstallException(99, "Interrupted at " + point + "."); }
    private static void Hold(string point) { if (HoldPoint == point && HoldAction != null) HoldAction(); }
    /// <summary>
    /// A recovered run is labelled "Recovered" whatever its operation. "repair" and "upgrade" get
    /// their own labels, and anything else, including "", is "Installed". The pinned hash is
    /// printed, which matches the computed one once verification has passed.
    /// </summary>
    private static string Success(string operation, PackageVerification verification, bool recovered)
    {
        string label = recovered ? "Recovered" : operation == "repair" ? "Repaired" : operation == "upgrade" ? "Upgraded" : "Installed";
        return label + " RalbeNex Illustrator Service " + PackageVersion + ". Package hash " + InstallerPins.PackageSha256 + ". Signature verified with the pinned self-signed staging certificate. Public publisher trust: " + (verification.PublicPublisherTrust ? "true" : "false") + ".";
    }
    /// <summary>
    /// Returns lowercase hex, 64 characters for SHA-256.
    /// </summary>
    public static string Hash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return Hex(sha.ComputeHash(stream)); }
    private static string Digest(Stream stream) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(stream)); }
    private static string Hex(byte[] bytes) { StringBuilder builder = new StringBuilder(bytes.Length * 2); foreach (byte b in bytes) builder.Append(b.ToString("x2")); return builder.ToString(); }
    /// <summary>
    /// Reads two hex characters per byte, so the 64-character digests used here give 32 bytes.
    /// </summary>
    private static byte[] FromHex(string hex) { byte[] bytes = new byte[hex.Length / 2]; for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16); return bytes; }
}
