/*
 * Tests for the update staging and completion rules. Staged paths must be files directly inside a
 * 32-hex nonce folder under the staging root. The bootstrap executable, the manifest and the
 * installer must sit side by side under their exact names. A completed install is accepted only
 * when its edition, AppId, product marker and every listed executable match the promised newer
 * version, and only an accepted install moves the sequence store forward.
 */
using PritaLio.Tray;
using PritaLio.UpdateBootstrap;
using PritaLio.Updater;

namespace CyneLio.Tests;

public class BootstrapTests
{
    /// <summary>
    /// No folders are created on disk; the policy accepts these paths without their existing.
    /// </summary>
    private static readonly string Data = Path.Combine(Path.GetTempPath(), "programdata");
    /// <summary>
    /// A nonce folder named with 32 hex characters directly under the staging root.
    /// </summary>
    private static readonly string Nonce = Path.Combine(StagedUpdatePathPolicy.GetRoot(Data), "0123456789abcdef0123456789abcdef");

    [Fact]
    public void StagingPathsAreFilesDirectlyInANonceFolderUnderTheRoot()
    {
        Assert.Equal(Path.Combine(Data, "CyneLio", "Updates", "Staging"), StagedUpdatePathPolicy.GetRoot(Data));
        Assert.True(StagedUpdatePathPolicy.IsNonceDirectory(Nonce, Data));
        Assert.True(StagedUpdatePathPolicy.IsStagedPath(Path.Combine(Nonce, "update.jws"), Data));
        // Refused: an upper-cased path with only the data folder's case restored, a name one
        // character short, a nonce folder nested in another, and a nonce folder placed directly
        // under the data folder.
        foreach (var directory in new[] { Nonce.ToUpperInvariant().Replace("PROGRAMDATA", "programdata"), Nonce[..^1], Path.Combine(Nonce, "0123456789abcdef0123456789abcdef"), Path.Combine(Data, "0123456789abcdef0123456789abcdef") })
            Assert.False(StagedUpdatePathPolicy.IsNonceDirectory(directory, Data), directory);
        // Files in a subfolder of a nonce folder, or directly in the root, are not staged paths.
        Assert.False(StagedUpdatePathPolicy.IsStagedPath(Path.Combine(Nonce, "sub", "update.jws"), Data));
        Assert.False(StagedUpdatePathPolicy.IsStagedPath(Path.Combine(StagedUpdatePathPolicy.GetRoot(Data), "update.jws"), Data));
    }

    [Fact]
    public void ApplyPathsMustBeTheBootstrapManifestAndInstallerSideBySide()
    {
        string In(string directory, string name) => Path.Combine(directory, name);
        // Accepted only with these three exact file names in one nonce folder.
        Assert.True(StagedBootstrapSecurity.HasCanonicalPathShape(In(Nonce, "CyneLio.UpdateBootstrap.exe"), In(Nonce, "update.jws"), In(Nonce, "setup.exe"), Data));
        // A second, valid nonce folder, used to show that the installer must share its folder with
        // the others.
        var other = Path.Combine(StagedUpdatePathPolicy.GetRoot(Data), "fedcba9876543210fedcba9876543210");
        (string, string, string)[] refused =
        [
            (In(Nonce, "Other.exe"), In(Nonce, "update.jws"), In(Nonce, "setup.exe")),
            (In(Nonce, "CyneLio.UpdateBootstrap.exe"), In(Nonce, "update.json"), In(Nonce, "setup.exe")),
            (In(Nonce, "CyneLio.UpdateBootstrap.exe"), In(Nonce, "update.jws"), In(Nonce, "setup.msi")),
            (In(Nonce, "CyneLio.UpdateBootstrap.exe"), In(Nonce, "update.jws"), In(other, "setup.exe")),
            (In(Nonce, "CyneLio.UpdateBootstrap.exe"), In(Nonce, "update.jws"), In(Nonce, "CyneLio.UpdateBootstrap.exe")),
            (In(Nonce, "CyneLio.UpdateBootstrap.exe"), In(Nonce, "update.jws"), Nonce + "/../" + Path.GetFileName(Nonce) + "/setup.exe"),
            (In(Data, "CyneLio.UpdateBootstrap.exe"), In(Data, "update.jws"), In(Data, "setup.exe")),
            ("CyneLio.UpdateBootstrap.exe", "update.jws", "setup.exe"),
        ];
        // Each triple breaks one rule: a wrong executable name, a wrong manifest extension, an
        // installer that is not setup.exe, a different nonce folder, the installer named as the
        // bootstrap, a path with ".." segments that resolves to the same folder, files directly
        // under the data folder, and bare relative names.
        foreach (var (executable, manifest, installer) in refused)
            Assert.False(StagedBootstrapSecurity.HasCanonicalPathShape(executable, manifest, installer, Data), $"{executable} {manifest} {installer}");
    }

    [Fact]
    public void ACompletedInstallIsAcceptedOnlyAsTheSameProductAtThePromisedVersion()
    {
        // The installed product before the update is the client edition at 1.0.0.
        var previous = new UpdateProductIdentity(UpdateEdition.Client, UpdateProductIdentity.ClientAppId, SemanticVersion.Parse("1.0.0"));
        var expected = SemanticVersion.Parse("1.1.0");
        // By default this builds a valid 1.1.0 client install; each parameter lets a refusal
        // change exactly one detail.
        InstalledUpdatePackage Package(UpdateEdition edition = UpdateEdition.Client, string appId = UpdateProductIdentity.ClientAppId,
            string marker = "1.1.0", string service = "1.1.0", bool withBootstrap = true)
        {
            var versions = new Dictionary<string, SemanticVersion>
            {
                ["CyneLio.exe"] = expected,
                ["CyneLio.Service.exe"] = SemanticVersion.Parse(service),
            };
            if (withBootstrap) versions["CyneLio.UpdateBootstrap.exe"] = expected;
            return new InstalledUpdatePackage(new UpdateProductIdentity(edition, appId, SemanticVersion.Parse(marker)), versions);
        }
        Assert.True(CompletedInstalledUpdateProduct.TryValidate(previous, expected, Package(), out _));
        // The store starts at 3; a successful Commit with 4 stores 4.
        var store = new MemorySequenceStore(3);
        CompletedInstalledUpdateProduct.Commit(previous, expected, Package(), store, 4);
        Assert.Equal(4UL, store.Value);

        // Each case pairs bad input with text that the refusal message must contain.
        var refusals = new (SemanticVersion Expected, InstalledUpdatePackage Package, string Reason)[]
        {
            (SemanticVersion.Parse("1.0.0"), Package(marker: "1.0.0", service: "1.0.0"), "not newer"),
            (expected, Package(edition: UpdateEdition.Host, appId: UpdateProductIdentity.HostAppId), "edition changed"),
            (expected, Package(appId: "{00000000-0000-0000-0000-000000000000}"), "AppId changed"),
            (expected, Package(marker: "1.0.1"), "product marker"),
            (expected, Package(service: "1.0.0"), "CyneLio.Service.exe"),
            (expected, Package(withBootstrap: false), "CyneLio.UpdateBootstrap.exe"),
        };
        foreach (var (version, package, reason) in refusals)
        {
            Assert.False(CompletedInstalledUpdateProduct.TryValidate(previous, version, package, out var message), reason);
            Assert.Contains(reason, message);
            // Commit throws for every refused case, and the store keeps the 4 written earlier.
            Assert.Throws<UpdateValidationException>(() => CompletedInstalledUpdateProduct.Commit(previous, version, package, store, 5));
        }
        Assert.Equal(4UL, store.Value);
    }
}
