namespace Md2DocxWpf;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdatePrepared
}

public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }

    public string LocalVersion { get; init; } = string.Empty;

    public UpdateManifest Manifest { get; init; } = new();

    public PendingUpdate? PendingUpdate { get; init; }
}

/// <summary>latest.json on the update server: { "tool", "version", "file", "sha256" }.</summary>
public sealed class UpdateManifest
{
    public string Tool { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string File { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>pending.json: an update that was downloaded, verified and extracted, applied at the next start.</summary>
public sealed class PendingUpdate
{
    public string Version { get; set; } = string.Empty;

    public string ExtractedDirectory { get; set; } = string.Empty;

    public DateTimeOffset PreparedAt { get; set; }
}
