namespace EvneTec.Installer.Services;

/// <summary>Прогресс установки для UI (0..100 + человеко-читаемая фаза).</summary>
public record InstallProgress(int Percent, string Message);

/// <summary>Результат установки.</summary>
public record InstallResult(bool Succeeded, string Summary, string? InstalledExePath);
