using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace BrhLauncher;

// The tests share AppContext.BaseDirectory and the process environment, so they stand in one
// class, which xunit runs one test at a time, and each starts from a clean folder.
public sealed class UpdateServiceTests : IDisposable {
    /// <summary>
    /// Both the updates folder and the saved source files live under the test binary's directory,
    /// so every test reads and cleans the same place.
    /// </summary>
    private readonly string _baseDirectory = AppContext.BaseDirectory;
    private readonly string _updates = Path.Combine(AppContext.BaseDirectory, "updates");
    /// <summary>
    /// A fresh temporary folder per test, so a maintenance file or a latest.json left by one test
    /// cannot leak into the next.
    /// </summary>
    private readonly string _served = Directory.CreateTempSubdirectory().FullName;
    private readonly string _serverUrl;
    private readonly UpdateServer _server;
    private readonly List<string> _statuses = [];

    public UpdateServiceTests() {
        // Saved versions, source lists and an installed executable from an earlier test would
        // otherwise change which fallback the service picks.
        if (Directory.Exists(_updates)) Directory.Delete(_updates, true);
        foreach (var name in new[] { "update-sources.json", "api-sources.json", "BRHelper.exe" })
            File.Delete(Path.Combine(_baseDirectory, name));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new UpdateServer(_served, port);
        _serverUrl = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable("BRHELPER_UPDATE_MANIFEST_URL", _serverUrl + "latest.json");
        Environment.SetEnvironmentVariable("BRHELPER_DOWNLOAD_MAINTENANCE_URL", _serverUrl + "api/v1/downloads/maintenance");
    }

    public void Dispose() {
        _server.Dispose();
        Directory.Delete(_served, true);
        Environment.SetEnvironmentVariable("BRHELPER_UPDATE_MANIFEST_URL", null);
        Environment.SetEnvironmentVariable("BRHELPER_DOWNLOAD_MAINTENANCE_URL", null);
    }

    /// <summary>
    /// Each run builds a new service, and every status it reports is appended, so _statuses[^1] is
    /// the latest message.
    /// </summary>
    private Task<UpdateResult> RunAsync() =>
        new UpdateService().GetLatestExecutableAsync((_, status) => _statuses.Add(status));

    private string VersionFolder(string version) => Path.Combine(_updates, $"BRHelper-{version}");

    // Puts BRHelper-<version>.zip with the given entries and a latest.json naming it into the
    // served folder; sha256 replaces the archive's real hash where given.
    private void Publish(string version, string[] entries, string? sha256 = null) {
        var archive = Path.Combine(_served, $"BRHelper-{version}.zip");
        // Every entry holds the version text, which lets a test read back which archive a file was
        // extracted from.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            foreach (var entry in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write(version);
        // The url is relative to the manifest, and the default hash is the archive's SHA-256 as
        // uppercase hex.
        File.WriteAllText(Path.Combine(_served, "latest.json"), JsonSerializer.Serialize(new {
            version,
            url = $"BRHelper-{version}.zip",
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive))),
            apiUrls = new[] { _serverUrl + "api/" },
            updateUrls = new[] { _serverUrl + "latest.json" }
        }));
    }

    [Fact]
    public async Task Update_DownloadsVerifiesExtractsPrunesAndSavesSources() {
        Publish("1.0.0", ["BRHelper.exe"]);

        var first = await RunAsync();

        var executable = Path.Combine(VersionFolder("1.0.0"), "BRHelper.exe");
        Assert.Equal(executable, first.ExecutablePath);
        Assert.Equal("1.0.0", File.ReadAllText(executable));
        Assert.True(first.WasDownloaded);
        Assert.Equal(new Version(1, 0, 0), first.Version);
        Assert.Equal(_serverUrl + "api/", first.ApiBaseUrl);
        Assert.Equal([_serverUrl + "latest.json"],
            JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(_baseDirectory, "update-sources.json"))));
        Assert.Equal([_serverUrl + "api/"],
            JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(_baseDirectory, "api-sources.json"))));

        // The manifest is unchanged, so a second run is expected to reuse the extracted 1.0.0
        // instead of downloading again.
        Assert.False((await RunAsync()).WasDownloaded);

        // After 2.0.0 is installed, only 1.0.0 and 2.0.0 should remain, so the older 0.9.0 folder
        // is expected to be removed.
        Directory.CreateDirectory(VersionFolder("0.9.0"));
        File.WriteAllText(Path.Combine(VersionFolder("0.9.0"), "BRHelper.exe"), "0.9.0");
        Publish("2.0.0", ["BRHelper.exe"]);
        await RunAsync();
        Assert.Equal([VersionFolder("1.0.0"), VersionFolder("2.0.0")],
            Directory.GetDirectories(_updates).Order());
    }

    [Fact]
    public async Task Fallback_RunsNewestSavedThenInstalledVersionElseFails() {
        // The maintenance endpoint answers 503 while this file exists, and no saved or installed
        // executable exists yet, so the run must fail.
        File.WriteAllText(Path.Combine(_served, "maintenance"), "");

        await Assert.ThrowsAsync<InvalidOperationException>(RunAsync);

        var installed = Path.Combine(_baseDirectory, "BRHelper.exe");
        File.WriteAllText(installed, "");
        Assert.Equal(installed, (await RunAsync()).ExecutablePath);
        Assert.Equal("Идёт обновление; запускаю установленную версию.", _statuses[^1]);

        // A plain string sort would rank 1.9.0 above 1.10.0; expecting 1.10.0 shows that versions
        // are compared numerically.
        foreach (var version in new[] { "1.0.0", "1.10.0", "1.9.0" }) {
            Directory.CreateDirectory(VersionFolder(version));
            File.WriteAllText(Path.Combine(VersionFolder(version), "BRHelper.exe"), version);
        }
        var result = await RunAsync();

        Assert.Equal(Path.Combine(VersionFolder("1.10.0"), "BRHelper.exe"), result.ExecutablePath);
        Assert.False(result.WasDownloaded);
        Assert.Equal("Идёт обновление; запускаю сохранённую версию.", _statuses[^1]);
    }

    [Fact]
    public async Task Rules_WrongChecksumOrClimbingEntryExtractsNothing() {
        // The stated checksum differs from the archive's real hash, so nothing may be extracted.
        Publish("1.0.0", ["BRHelper.exe"], sha256: new string('0', 64));
        await Assert.ThrowsAsync<InvalidOperationException>(RunAsync);
        Assert.False(Directory.Exists(VersionFolder("1.0.0")));

        // The "../x" entry points outside the version folder; the whole archive is expected to be
        // refused, including the valid BRHelper.exe beside it.
        Publish("1.1.0", ["BRHelper.exe", "../x"]);
        await Assert.ThrowsAsync<InvalidOperationException>(RunAsync);
        Assert.False(Directory.Exists(VersionFolder("1.1.0")));
        Assert.False(File.Exists(Path.Combine(_updates, "x")));
    }
}
