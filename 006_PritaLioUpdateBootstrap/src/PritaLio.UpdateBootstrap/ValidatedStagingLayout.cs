namespace PritaLio.UpdateBootstrap;

/// <summary>The staged bootstrap, manifest and installer after StagedBootstrapSecurity checked them.</summary>
internal sealed record ValidatedStagingLayout(
    string StagingDirectory,
    string ExecutablePath,
    string ManifestPath,
    string InstallerPath);
