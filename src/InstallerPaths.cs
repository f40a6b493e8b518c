using System.IO;

namespace BelnoVo.Installer;

/// <summary>
/// Where BelnoVo lives for the current user: its folder under LocalApplicationData, its executable
/// and its desktop shortcut.
/// </summary>
public sealed record InstallerPaths(string InstallDirectory, string ExecutablePath, string ShortcutPath)
{
    public static InstallerPaths Create()
    {
        var installDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelnoVo");

        return new InstallerPaths(
            installDirectory,
            Path.Combine(installDirectory, "BelnoVo.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BelnoVo.url"));
    }
}
