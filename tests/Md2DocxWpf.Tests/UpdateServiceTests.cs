/*
 * Runs UpdateService against a local HTTP listener that serves a manifest and zip packages from an
 * in-memory table, with the config home and update URL redirected through environment variables.
 * Each test seeds the local version.txt and publishes a package, then checks what the
 * check-and-prepare step writes under the updates folder and whether a pending marker is left. One
 * test follows a newer version through preparation and then sees the marker go stale; the theory
 * feeds one broken manifest or package at a time and expects nothing to be prepared.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Md2DocxWpf;

namespace Md2DocxWpf.Tests;

// The tests of this class change process-wide environment variables, so they must stay in one class (run one at a time).
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _appData = Directory.CreateTempSubdirectory("md2docx-appdata-").FullName;
    /// <summary>
    /// The previous values are captured before the constructor overwrites them, so Dispose can
    /// restore them for later tests.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _previousUpdateUrl = Environment.GetEnvironmentVariable("MARKDOWN_TO_DOCX_UPDATE_URL");
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly List<string> _requested = new();
    private readonly HttpListener _listener = new();

    public UpdateServiceTests()
    {
        // Asks the OS for a free loopback port through a listener bound to port zero, then
        // releases it for HttpListener to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The server loop runs in the background for the life of the instance and ends when
        // Dispose closes the listener.
        _ = Task.Run(ServeAsync);

        // The service's data folder and update server are both taken from these variables, so they
        // must be set before UpdateService.CreateDefault runs in a test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        Environment.SetEnvironmentVariable("MARKDOWN_TO_DOCX_UPDATE_URL", $"http://127.0.0.1:{port}");
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Environment.SetEnvironmentVariable("MARKDOWN_TO_DOCX_UPDATE_URL", _previousUpdateUrl);
        Directory.Delete(_appData, recursive: true);
    }

    private string ToolDirectory => Path.Combine(_appData, "MarkdownToDocx");

    private string PendingFile => Path.Combine(ToolDirectory, "updates", "pending.json");

    [Fact]
    public async Task StartupCheck_PreparesNewerVersion_ThenMarkerGoesStaleOnceUpToDate()
    {
        // Component-wise comparison ranks 1.0.10 above 1.0.9, whereas an ordinal string comparison
        // would rank "1.0.9" higher because '9' sorts after '1'.
        SetLocalVersion("1.0.9");
        Publish(Zip(("app.txt", "new app"), ("lib/helper.txt", "helper")));
        var service = UpdateService.CreateDefault();

        var result = await service.CheckAndPrepareUpdateAsync();

        Assert.Equal(UpdateCheckStatus.UpdatePrepared, result.Status);
        Assert.Equal("1.0.9", result.LocalVersion);
        var payload = Path.Combine(ToolDirectory, "updates", "1.0.10", "payload");
        Assert.Equal(payload, result.PendingUpdate!.ExtractedDirectory);
        Assert.Equal("new app", File.ReadAllText(Path.Combine(payload, "app.txt")));
        Assert.Equal("helper", File.ReadAllText(Path.Combine(payload, "lib", "helper.txt")));
        Assert.True(File.Exists(PendingFile));

        Assert.True(service.TryGetPendingUpdate(out var pending));
        Assert.Equal("1.0.10", pending.Version);
        Assert.Equal(payload, pending.ExtractedDirectory);

        // Once the local version matches the manifest, the earlier marker is no longer valid.
        SetLocalVersion("1.0.10");
        _requested.Clear();

        var upToDate = await service.CheckAndPrepareUpdateAsync();

        Assert.Equal(UpdateCheckStatus.UpToDate, upToDate.Status);
        // An up-to-date check fetches only the manifest and never downloads the package.
        Assert.Equal(new[] { "/markdown-to-docx/latest.json" }, _requested);
        Assert.False(service.TryGetPendingUpdate(out _));
        Assert.False(File.Exists(PendingFile));
    }

    [Theory]
    [InlineData("wrong sha256")]
    [InlineData("other tool")]
    [InlineData("file off the pattern")]
    [InlineData("entry escapes its folder")]
    [InlineData("version leaves the updates folder")]
    public async Task StartupCheck_RefusesBadPackage_AndLeavesNoPendingUpdate(string fault)
    {
        SetLocalVersion("1.0.0");
        // Each case breaks one thing: a hash that doesn't match, a tool name that doesn't match, a
        // hyphen instead of the expected underscore in the file name, a zip entry with "..", or a
        // version containing "..".
        Publish(
            fault == "entry escapes its folder" ? Zip(("../x", "outside")) : Zip(("app.txt", "new app")),
            tool: fault == "other tool" ? "other-tool" : "markdown-to-docx",
            version: fault == "version leaves the updates folder" ? "1.0.10/../../x" : "1.0.10",
            file: fault == "file off the pattern" ? "markdown-to-docx-1.0.10.zip" : null,
            sha256: fault == "wrong sha256" ? new string('0', 64) : null);

        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.CreateDefault().CheckAndPrepareUpdateAsync());

        Assert.False(File.Exists(PendingFile));
        // The ".." entry would resolve from payload to updates/1.0.10/x, and the ".." version to
        // ToolDirectory/x, so both places must stay empty.
        Assert.False(File.Exists(Path.Combine(ToolDirectory, "updates", "1.0.10", "x")));
        Assert.False(Directory.Exists(Path.Combine(ToolDirectory, "x")));
    }

    private void SetLocalVersion(string version)
    {
        Directory.CreateDirectory(ToolDirectory);
        File.WriteAllText(Path.Combine(ToolDirectory, "version.txt"), version);
    }

    private void Publish(
        byte[] package,
        string tool = "markdown-to-docx",
        string version = "1.0.10",
        string? file = null,
        string? sha256 = null)
    {
        // The expected name pattern is tool, underscore, version, ".zip".
        file ??= $"markdown-to-docx_{version}.zip";
        _served[$"/markdown-to-docx/{file}"] = package;
        // The anonymous object serializes with lower-case property names, matching the keys the
        // manifest expects; the default hash is the lower-case hex SHA-256 of the exact bytes
        // served.
        _served["/markdown-to-docx/latest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            tool,
            version,
            file,
            sha256 = sha256 ?? System.Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant()
        });
    }

    private static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var buffer = new MemoryStream();
        // The archive must be disposed before ToArray, because the central directory is written
        // only when it closes; without it the bytes would not be a readable zip.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(content);
            }
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Serves each request from _served by absolute path and records every path requested,
    /// including misses.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            _requested.Add(path);
            if (_served.TryGetValue(path, out var content))
            {
                await context.Response.OutputStream.WriteAsync(content);
            }
            else
            {
                // Unknown paths get a 404 with an empty body.
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }
}
