/*
 * Tells the caller whether an install, update or removal succeeded.
 */
namespace BelnoVo.Installer;

public sealed record InstallerResult(bool Succeeded);
