/*
 * Marks whether a progress report is ongoing, finished or failed.
 */
namespace BelnoVo.Installer;

public enum InstallerProgressState
{
    Running,
    Completed,
    Error
}
