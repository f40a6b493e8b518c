namespace BelnoVo.Installer;

/// <summary>
/// One step of an install, update or removal. A null percentage keeps the bar where it is.
/// </summary>
public sealed record InstallerProgress(string Message, double? Percentage, InstallerProgressState State);
