/*
 * Runs InstallerService end to end against an in-memory HTTP handler and a fresh temporary folder
 * per test, then checks the files, shortcut and progress it leaves behind. CreateService builds a
 * one-entry zip and wires it to PackageHandler, so each request returns that zip with the chosen
 * status. RecordingProgress keeps every report in order so the last one can be checked. Tests that
 * uninstall or cancel install first, so there is something to remove or keep.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using Xunit;

namespace BelnoVo.Installer;

/// <summary>
/// The desktop and LocalApplicationData point at a temporary folder for each test, so nothing is
/// written to the real profile. The tests of one class run one at a time, which these
/// process-wide variables need.
/// </summary>
public sealed class InstallerServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root, which Dispose
    /// removes again.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("belnovo-tests-").FullName;
    private readonly RecordingProgress _progress = new();
    private readonly InstallerPaths _installerPaths;

    public InstallerServiceTests()
    {
        // Windows always has both folders; on Linux GetFolderPath returns "" for a missing one.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_root, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Path.Combine(_root, "Desktop")).FullName);
        // Created after both variables are set, so the paths resolve from them.
        _installerPaths = InstallerPaths.Create();
    }

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task InstallExtractsExecutableAndCreatesShortcut()
    {
        var result = await CreateService(HttpStatusCode.OK, "BelnoVo 1.0")
            .InstallOrUpdateAsync(_progress, CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal("BelnoVo 1.0", File.ReadAllText(_installerPaths.ExecutablePath));
        Assert.Contains($"URL={new Uri(_installerPaths.ExecutablePath).AbsoluteUri}\r\n", File.ReadAllText(_installerPaths.ShortcutPath));
        // Reports[^1] is the last report made, which must be the completion at 100 percent.
        Assert.Equal(InstallerProgressState.Completed, _progress.Reports[^1].State);
        Assert.Equal(100, _progress.Reports[^1].Percentage);
    }

    [Fact]
    public async Task UpdateReplacesInstalledExecutable()
    {
        // Seeds an older executable so the test shows that extraction overwrites it.
        Directory.CreateDirectory(_installerPaths.InstallDirectory);
        File.WriteAllText(_installerPaths.ExecutablePath, "BelnoVo 1.0");

        var result = await CreateService(HttpStatusCode.OK, "BelnoVo 2.0")
            .InstallOrUpdateAsync(_progress, CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal("BelnoVo 2.0", File.ReadAllText(_installerPaths.ExecutablePath));
    }

    [Fact]
    public async Task FailedDownloadReportsErrorWithoutThrowing()
    {
        // NotFound makes the download fail, which the service reports instead of throwing.
        var result = await CreateService(HttpStatusCode.NotFound, "BelnoVo 1.0")
            .InstallOrUpdateAsync(_progress, CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal(InstallerProgressState.Error, _progress.Reports[^1].State);
        // The failure comes before extraction, so no executable exists.
        Assert.False(File.Exists(_installerPaths.ExecutablePath));
    }

    [Fact]
    public async Task CancelledTokenEndsInstallAndUninstallWithoutError()
    {
        var service = CreateService(HttpStatusCode.OK, "BelnoVo 1.0");
        await service.InstallOrUpdateAsync(_progress, CancellationToken.None);

        // The token is already cancelled; ThrowsAnyAsync also accepts derived types such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.InstallOrUpdateAsync(_progress, new CancellationToken(canceled: true)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.UninstallAsync(_progress, new CancellationToken(canceled: true)));

        // Cancellation escapes the service's catch filter, so neither call adds an Error report,
        // and the earlier install survives.
        Assert.DoesNotContain(_progress.Reports, report => report.State == InstallerProgressState.Error);
        Assert.True(File.Exists(_installerPaths.ExecutablePath));
    }

    [Fact]
    public async Task UninstallRemovesInstallFolderAndShortcut()
    {
        var service = CreateService(HttpStatusCode.OK, "BelnoVo 1.0");
        await service.InstallOrUpdateAsync(_progress, CancellationToken.None);

        var result = await service.UninstallAsync(_progress, CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal(InstallerProgressState.Completed, _progress.Reports[^1].State);
        Assert.False(Directory.Exists(_installerPaths.InstallDirectory));
        Assert.False(File.Exists(_installerPaths.ShortcutPath));
    }

    // The service as MainWindow joins it, with a handler that serves a zip made here.
    private static InstallerService CreateService(HttpStatusCode statusCode, string executableContent)
    {
        using var package = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing the
        // archive at the end of this block writes the zip's central directory, so ToArray must
        // come after it.
        using (var archive = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("BelnoVo.exe").Open()))
        {
            writer.Write(executableContent);
        }

        return new InstallerService(
            new HttpClient(new PackageHandler(statusCode, package.ToArray())),
            new ShortcutService());
    }

    /// <summary>
    /// Ignores the request and answers every call with the same status and zip bytes;
    /// ByteArrayContent reports its length, so download percentages are computed.
    /// </summary>
    private sealed class PackageHandler(HttpStatusCode statusCode, byte[] package) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(new HttpResponseMessage(statusCode) { Content = new ByteArrayContent(package) });
        }
    }

    // Progress<T> posts its reports later, so the tests record them as they are made.
    private sealed class RecordingProgress : IProgress<InstallerProgress>
    {
        /// <summary>
        /// One list spans every call in a test, so after install and uninstall the last entry
        /// belongs to the uninstall.
        /// </summary>
        public List<InstallerProgress> Reports { get; } = [];

        public void Report(InstallerProgress value)
        {
            Reports.Add(value);
        }
    }
}
