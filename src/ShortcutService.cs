using System.IO;

namespace BelnoVo.Installer;

/// <summary>
/// Writes the desktop shortcut as an Internet Shortcut file, which Windows opens without COM.
/// </summary>
public sealed class ShortcutService
{
    public void CreateShortcut(string shortcutPath, string targetPath)
    {
        File.WriteAllText(
            shortcutPath,
            $"[InternetShortcut]\r\nURL={new Uri(targetPath).AbsoluteUri}\r\nIconFile={targetPath}\r\nIconIndex=0\r\n");
    }

    public void RemoveShortcut(string shortcutPath)
    {
        File.Delete(shortcutPath);
    }
}
