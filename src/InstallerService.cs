/*
 * Downloads a zip package into a temporary file, extracts it into the per-user install folder and
 * writes the desktop shortcut; removal deletes the shortcut, then that folder. Both public methods
 * report each stage through IProgress and keep the running stage in a local failure label. They
 * turn any exception except cancellation into an Error report plus a false result. The download
 * fills 0 to 90 percent, extraction takes 90, the shortcut 95 and completion 100.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace BelnoVo.Installer;

/// <summary>
/// Installs, updates and removes BelnoVo for the current user. Failures are reported as
/// InstallerProgressState.Error and a false result; cancellation ends the work with
/// OperationCanceledException.
/// </summary>
public sealed class InstallerService
{
    private const string DefaultPackageUrl = "https://produto.example/download/BelnoVo.zip";

    private readonly HttpClient _httpClient;
    private readonly ShortcutService _shortcutService;

    public InstallerService(HttpClient httpClient, ShortcutService shortcutService)
    {
        _httpClient = httpClient;
        _shortcutService = shortcutService;
    }

    public async Task<InstallerResult> InstallOrUpdateAsync(
        IProgress<InstallerProgress> progress,
        CancellationToken cancellationToken)
    {
        var installerPaths = InstallerPaths.Create();
        // GetTempFileName already creates an empty file; the download overwrites it, and the
        // finally block deletes it on success, failure or cancellation.
        var packagePath = Path.GetTempFileName();
        // Each stage sets this label before it runs, so the catch message names the step that
        // threw; a 404 response keeps the download label.
        var failure = "Falha ao baixar o BelnoVo";

        try
        {
            progress.Report(new InstallerProgress("Baixando o BelnoVo...", 0, InstallerProgressState.Running));
            await DownloadPackageAsync(packagePath, progress, cancellationToken);

            // Extracting over an existing installation replaces its files, which is the update.
            failure = "Falha ao extrair os arquivos";
            // The token is checked only between stages; extraction and the shortcut write take no
            // token, so once started they run to the end.
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new InstallerProgress("Extraindo os arquivos...", 90, InstallerProgressState.Running));
            // Task.Run keeps the synchronous extraction off the caller's thread;
            // ExtractToDirectory creates the install folder when it is missing.
            await Task.Run(
                () => ZipFile.ExtractToDirectory(packagePath, installerPaths.InstallDirectory, overwriteFiles: true));

            failure = "Falha ao criar o atalho";
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new InstallerProgress("Criando o atalho na área de trabalho...", 95, InstallerProgressState.Running));
            _shortcutService.CreateShortcut(installerPaths.ShortcutPath, installerPaths.ExecutablePath);

            progress.Report(new InstallerProgress("BelnoVo instalado com sucesso.", 100, InstallerProgressState.Completed));
            return new InstallerResult(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation skips this filter and propagates, so it leaves no Error report; the
            // null percentage keeps the bar where the last step left it.
            progress.Report(new InstallerProgress($"{failure}: {exception.Message}", null, InstallerProgressState.Error));
            return new InstallerResult(false);
        }
        finally
        {
            File.Delete(packagePath);
        }
    }

    public async Task<InstallerResult> UninstallAsync(
        IProgress<InstallerProgress> progress,
        CancellationToken cancellationToken)
    {
        var installerPaths = InstallerPaths.Create();
        var failure = "Falha ao remover o atalho";

        try
        {
            // Checked before any report, so an already-cancelled token ends removal with nothing
            // reported.
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new InstallerProgress("Removendo o atalho...", 10, InstallerProgressState.Running));
            // File.Delete does not throw for a missing shortcut, so removal goes on to the folder.
            _shortcutService.RemoveShortcut(installerPaths.ShortcutPath);

            failure = "Falha ao remover os arquivos";
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new InstallerProgress("Removendo os arquivos...", 40, InstallerProgressState.Running));
            // Directory.Delete throws DirectoryNotFoundException when the folder is missing, and
            // that is reported as the files failure.
            await Task.Run(() => Directory.Delete(installerPaths.InstallDirectory, recursive: true));

            progress.Report(new InstallerProgress("BelnoVo desinstalado com sucesso.", 100, InstallerProgressState.Completed));
            return new InstallerResult(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            progress.Report(new InstallerProgress($"{failure}: {exception.Message}", null, InstallerProgressState.Error));
            return new InstallerResult(false);
        }
    }

    private async Task DownloadPackageAsync(
        string packagePath,
        IProgress<InstallerProgress> progress,
        CancellationToken cancellationToken)
    {
        // BELNOVO_PACKAGE_URL points a run at another server, such as the stand-in in stubs/.
        var packageUrl = Environment.GetEnvironmentVariable("BELNOVO_PACKAGE_URL") ?? DefaultPackageUrl;
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed and
        // progress follows each chunk instead of waiting for the whole package.
        using var response = await _httpClient.GetAsync(
            packageUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length the percentage is null, so only the message changes.
        var totalBytes = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Both streams close when this method returns, so the package file is shut before
        // extraction opens it.
        await using var target = File.Create(packagePath);
        var buffer = new byte[81920];
        long receivedBytes = 0;
        int bytesRead;

        while ((bytesRead = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            receivedBytes += bytesRead;
            // With 5,000,000 total bytes and 2,500,000 received, 2,500,000 * 90 / 5,000,000 gives
            // 45; a missing or zero length gives null.
            progress.Report(new InstallerProgress(
                "Baixando o BelnoVo...",
                totalBytes > 0 ? receivedBytes * 90d / totalBytes : null,
                InstallerProgressState.Running));
        }
    }
}
