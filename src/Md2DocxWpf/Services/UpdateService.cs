using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Md2DocxWpf;

/// <summary>
/// Handles startup update discovery.
///
/// Contract with the update server:
///   GET /markdown-to-docx/latest.json
///   package file: markdown-to-docx_{version}.zip
/// </summary>
public sealed class UpdateService
{
    public const string ToolName = "markdown-to-docx";
    public const string UpdateBaseUrl = "https://update.example";
    private const string UpdateUrlEnvironmentVariable = "MARKDOWN_TO_DOCX_UPDATE_URL";

    private const string AppDataDirectoryName = "MarkdownToDocx";
    private const int HttpTimeoutSeconds = 20;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    private readonly HttpClient _httpClient;

    private UpdateService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public static UpdateService CreateDefault()
    {
        return new UpdateService(new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds)
        });
    }

    public string LatestManifestUrl => $"{BaseUrl}/{ToolName}/latest.json";

    private static string BaseUrl =>
        Environment.GetEnvironmentVariable(UpdateUrlEnvironmentVariable) is { Length: > 0 } url ? url : UpdateBaseUrl;

    public string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataDirectoryName);

    public string UpdatesDirectory => Path.Combine(AppDataDirectory, "updates");

    public string PendingFilePath => Path.Combine(UpdatesDirectory, "pending.json");

    public string UpdateLogPath => Path.Combine(UpdatesDirectory, "update.log");

    public string AppDataVersionFile => Path.Combine(AppDataDirectory, "version.txt");

    public string InstallVersionFile => Path.Combine(AppContext.BaseDirectory, "version.txt");

    public string CurrentVersion => ReadCurrentVersion();

    public async Task<UpdateCheckResult> CheckAndPrepareUpdateAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(UpdatesDirectory);
        var localVersion = CurrentVersion;
        var manifest = await DownloadManifestAsync(cancellationToken).ConfigureAwait(false);
        ValidateManifest(manifest);

        if (CompareVersions(manifest.Version, localVersion) <= 0)
        {
            WriteLog($"Already up to date. local={localVersion}, remote={manifest.Version}");
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.UpToDate,
                LocalVersion = localVersion,
                Manifest = manifest
            };
        }

        var pending = await DownloadVerifyAndExtractAsync(manifest, cancellationToken).ConfigureAwait(false);
        WritePendingUpdate(pending);
        return new UpdateCheckResult
        {
            Status = UpdateCheckStatus.UpdatePrepared,
            LocalVersion = localVersion,
            Manifest = manifest,
            PendingUpdate = pending
        };
    }

    public bool TryGetPendingUpdate(out PendingUpdate pendingUpdate)
    {
        pendingUpdate = new PendingUpdate();

        try
        {
            if (!File.Exists(PendingFilePath))
            {
                return false;
            }

            var json = File.ReadAllText(PendingFilePath);
            var pending = JsonSerializer.Deserialize<PendingUpdate>(json, JsonOptions);
            if (pending is null || string.IsNullOrWhiteSpace(pending.Version) ||
                string.IsNullOrWhiteSpace(pending.ExtractedDirectory) ||
                !Directory.Exists(pending.ExtractedDirectory))
            {
                WriteLog("Ignoring invalid pending update marker.");
                return false;
            }

            var currentVersion = CurrentVersion;
            if (CompareVersions(pending.Version, currentVersion) <= 0)
            {
                File.Delete(PendingFilePath);
                WriteLog($"Removed stale pending update. pending={pending.Version}, local={currentVersion}");
                return false;
            }

            pendingUpdate = pending;
            return true;
        }
        catch (Exception ex)
        {
            WriteLog($"Failed to read pending update marker: {ex.Message}");
            return false;
        }
    }

    public void StartUpdater(PendingUpdate pendingUpdate)
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        }

        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
        {
            throw new InvalidOperationException("无法定位当前程序路径，不能启动更新器。");
        }

        var installDirectory = Path.GetDirectoryName(exePath) ?? throw new InvalidOperationException("无法定位当前程序目录，不能启动更新器。");
        Directory.CreateDirectory(UpdatesDirectory);
        var scriptPath = Path.Combine(UpdatesDirectory, "apply-update.ps1");
        WriteUtf8BomText(scriptPath, BuildUpdaterScript(
            System.Diagnostics.Process.GetCurrentProcess().Id,
            installDirectory,
            pendingUpdate.ExtractedDirectory,
            AppDataDirectory,
            PendingFilePath,
            UpdateLogPath,
            pendingUpdate.Version,
            exePath));

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File {ToArgument(scriptPath)}",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        });

        WriteLog($"Started updater for version {pendingUpdate.Version}.");
    }

    public void WriteLog(string message)
    {
        try
        {
            Directory.CreateDirectory(UpdatesDirectory);
            File.AppendAllText(UpdateLogPath, $"[{DateTimeOffset.UtcNow:u}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Updates should not make the converter fail just because logging is unavailable.
        }
    }

    private async Task<UpdateManifest> DownloadManifestAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(LatestManifestUrl, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"更新源不可用: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        return manifest ?? throw new InvalidOperationException("latest.json 内容为空。");
    }

    private async Task<PendingUpdate> DownloadVerifyAndExtractAsync(UpdateManifest manifest, CancellationToken cancellationToken)
    {
        var targetDirectory = Path.Combine(UpdatesDirectory, manifest.Version);
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(targetDirectory)), Path.GetFullPath(UpdatesDirectory), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"latest.json version 字段包含非法路径: {manifest.Version}");
        }

        var packagePath = Path.Combine(targetDirectory, manifest.File);
        var payloadDirectory = Path.Combine(targetDirectory, "payload");
        var payloadTempDirectory = Path.Combine(targetDirectory, "payload.tmp");

        if (Directory.Exists(targetDirectory))
        {
            Directory.Delete(targetDirectory, true);
        }

        Directory.CreateDirectory(targetDirectory);

        var packageUrl = new Uri($"{BaseUrl}/{ToolName}/{manifest.File}");

        await using (var remoteStream = await _httpClient.GetStreamAsync(packageUrl, cancellationToken).ConfigureAwait(false))
        await using (var localStream = File.Create(packagePath))
        {
            await remoteStream.CopyToAsync(localStream, cancellationToken).ConfigureAwait(false);
        }

        var actualSha256 = ComputeSha256(packagePath);
        if (!string.Equals(actualSha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"更新包 SHA256 不一致。期望 {manifest.Sha256}，实际 {actualSha256}。");
        }

        ValidateZipEntries(packagePath, payloadTempDirectory);
        ZipFile.ExtractToDirectory(packagePath, payloadTempDirectory, overwriteFiles: true);

        if (Directory.Exists(payloadDirectory))
        {
            Directory.Delete(payloadDirectory, true);
        }

        Directory.Move(payloadTempDirectory, payloadDirectory);

        return new PendingUpdate
        {
            Version = manifest.Version,
            ExtractedDirectory = payloadDirectory,
            PreparedAt = DateTimeOffset.UtcNow
        };
    }

    private void WritePendingUpdate(PendingUpdate pendingUpdate)
    {
        Directory.CreateDirectory(UpdatesDirectory);
        var json = JsonSerializer.Serialize(pendingUpdate, JsonOptions);
        File.WriteAllText(PendingFilePath, json);
        WriteLog($"Prepared update {pendingUpdate.Version} at {pendingUpdate.ExtractedDirectory}.");
    }

    private static void WriteUtf8BomText(string path, string content)
    {
        File.WriteAllText(path, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private string ReadCurrentVersion()
    {
        foreach (var versionFile in new[] { AppDataVersionFile, InstallVersionFile })
        {
            try
            {
                if (File.Exists(versionFile))
                {
                    var value = File.ReadAllText(versionFile).Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog($"Failed to read version file {versionFile}: {ex.Message}");
            }
        }

        return System.Reflection.Assembly.GetEntryAssembly()
            ?.GetName()
            .Version?
            .ToString() ?? string.Empty;
    }

    private static void ValidateManifest(UpdateManifest manifest)
    {
        if (!string.Equals(manifest.Tool, ToolName, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"latest.json tool 字段不匹配。期望 {ToolName}，实际 {manifest.Tool}。");
        }

        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            throw new InvalidOperationException("latest.json 缺少 version 字段。");
        }

        var expectedFile = $"{ToolName}_{manifest.Version}.zip";
        if (!string.Equals(manifest.File, expectedFile, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"latest.json file 字段不符合约定。期望 {expectedFile}。");
        }

        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("latest.json sha256 字段必须是 64 位十六进制字符串。");
        }
    }

    private static int CompareVersions(string left, string right)
    {
        return Version.TryParse(left, out var leftVersion) && Version.TryParse(right, out var rightVersion)
            ? leftVersion.CompareTo(rightVersion)
            : string.CompareOrdinal(left, right);
    }

    private static string ComputeSha256(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void ValidateZipEntries(string packagePath, string destinationDirectory)
    {
        var fullDestination = Path.GetFullPath(destinationDirectory).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(fullDestination);

        using var archive = ZipFile.OpenRead(packagePath);
        foreach (var entry in archive.Entries)
        {
            if (Path.IsPathRooted(entry.FullName))
            {
                throw new InvalidOperationException($"更新包包含非法路径: {entry.FullName}");
            }

            var combined = Path.GetFullPath(Path.Combine(fullDestination, entry.FullName));
            if (!combined.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"更新包包含越界路径: {entry.FullName}");
            }
        }
    }

    private static string BuildUpdaterScript(
        int processId,
        string installDirectory,
        string payloadDirectory,
        string appDataDirectory,
        string pendingFile,
        string updateLog,
        string version,
        string exePath)
    {
        return $$"""
            $ErrorActionPreference = 'Stop'

            $processIdToWait = {{processId}}
            $installDirectory = {{ToPowerShellLiteral(installDirectory)}}
            $payloadDirectory = {{ToPowerShellLiteral(payloadDirectory)}}
            $appDataDirectory = {{ToPowerShellLiteral(appDataDirectory)}}
            $pendingFile = {{ToPowerShellLiteral(pendingFile)}}
            $updateLog = {{ToPowerShellLiteral(updateLog)}}
            $version = {{ToPowerShellLiteral(version)}}
            $exePath = {{ToPowerShellLiteral(exePath)}}

            function Write-UpdateLog {
                param([string]$Message)
                $logDirectory = Split-Path -Parent $updateLog
                New-Item -ItemType Directory -Force -Path $logDirectory | Out-Null
                Add-Content -LiteralPath $updateLog -Encoding UTF8 -Value ("[{0:u}] {1}" -f (Get-Date).ToUniversalTime(), $Message)
            }

            try {
                Write-UpdateLog "Waiting for process $processIdToWait to exit."
                try {
                    Wait-Process -Id $processIdToWait -Timeout 90 -ErrorAction SilentlyContinue
                } catch {
                    Write-UpdateLog "Wait-Process failed or timed out: $($_.Exception.Message)"
                }

                if (-not (Test-Path -LiteralPath $payloadDirectory -PathType Container)) {
                    throw "Payload directory does not exist: $payloadDirectory"
                }

                $backupRoot = Join-Path $appDataDirectory 'updates\backups'
                $backupDirectory = Join-Path $backupRoot ("backup_" + (Get-Date).ToUniversalTime().ToString('yyyyMMddHHmmss'))
                New-Item -ItemType Directory -Force -Path $backupDirectory | Out-Null

                Write-UpdateLog "Backing up $installDirectory to $backupDirectory."
                Get-ChildItem -LiteralPath $installDirectory -Force |
                    Copy-Item -Destination $backupDirectory -Recurse -Force -ErrorAction SilentlyContinue

                Write-UpdateLog "Copying payload to install directory."
                Get-ChildItem -LiteralPath $payloadDirectory -Force |
                    Copy-Item -Destination $installDirectory -Recurse -Force

                Set-Content -LiteralPath (Join-Path $installDirectory 'version.txt') -Value $version -NoNewline -Encoding UTF8
                Set-Content -LiteralPath (Join-Path $appDataDirectory 'version.txt') -Value $version -NoNewline -Encoding UTF8
                Remove-Item -LiteralPath $pendingFile -Force -ErrorAction SilentlyContinue

                Write-UpdateLog "Update $version applied. Restarting application."
                Start-Process -FilePath $exePath -WorkingDirectory $installDirectory
            } catch {
                Write-UpdateLog "Update failed: $($_.Exception.Message)"
                throw
            }
            """;
    }

    private static string ToArgument(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    private static string ToPowerShellLiteral(string value) => "'" + value.Replace("'", "''") + "'";
}
