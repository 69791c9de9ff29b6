/*
 * Removes the installed application from the current user's profile. Uninstall runs four steps in
 * a fixed order and reports progress as it goes: it closes processes started from installDir,
 * deletes shortcuts, removes the HKCU uninstall key, and deletes the install folder. Each helper
 * appends to one shared StringBuilder, which is written to a temp log file at the end or in a
 * catch. The shortcut and registry helpers swallow their own errors into the log, so only folder
 * deletion decides Succeeded.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace EvneTec.Installer.Services;

/// <summary>
/// Результат удаления: успех + краткое сообщение для пользователя.
/// </summary>
public record UninstallResult(bool Succeeded, string Summary);

/// <summary>
/// Деинсталляция уже установленного <see cref="InstallationService"/>-ом приложения.
///
/// Шаги:
/// 1) Закрыть запущенный <c>RSManager.exe</c> (только из <c>installDir</c>).
/// 2) Удалить ярлыки из меню «Пуск» и рабочего стола (по имени).
/// 3) Снять регистрацию <c>Uninstall</c> в HKCU.
/// 4) Удалить папку установки (<c>%LocalAppData%\Programs\RS Manager</c>) рекурсивно.
///
/// Не лезет в <c>%AppData%</c> пользователя.
/// </summary>
public class UninstallationService
{
    public UninstallResult Uninstall(string installDir, IProgress<InstallProgress>? progress = null)
    {
        var log = new StringBuilder();
        try
        {
            progress?.Report(new InstallProgress(0, "Закрытие приложения…"));
            // Processes are closed before anything else so their files are not held open when the
            // install folder is deleted later.
            AppProcess.CloseAll(installDir, TimeSpan.FromSeconds(10));

            progress?.Report(new InstallProgress(25, "Удаление ярлыков…"));
            DeleteShortcuts(log);

            progress?.Report(new InstallProgress(45, "Удаление записи в реестре…"));
            RemoveRegistry(log);

            progress?.Report(new InstallProgress(60, "Удаление файлов…"));
            var ok = DeleteInstallDir(installDir, log);

            progress?.Report(new InstallProgress(100, "Готово"));
            WriteLog(log.ToString());

            // When ok is false, the message still says the product was removed, because shortcuts
            // and the registry key were already handled; it also points the user at the leftover
            // folder.
            var msg = ok
                ? $"«{InstallationService.ProductName}» удалён."
                : $"«{InstallationService.ProductName}» удалён, но часть файлов удалить не удалось " +
                  $"(возможно, заняты). Проверьте папку:\n{installDir}";
            return new UninstallResult(ok, msg);
        }
        catch (UnauthorizedAccessException)
        {
            // The helpers catch their own exceptions, so this handler and the next one only see
            // exceptions from closing the processes or from progress reporting.
            WriteLog(log.AppendLine("access denied").ToString());
            return new UninstallResult(false,
                "Не удалось удалить часть файлов (возможно, приложение ещё запущено).\n" +
                "Закройте приложение и повторите удаление.");
        }
        catch (Exception ex)
        {
            WriteLog(log.AppendLine(ex.ToString()).ToString());
            return new UninstallResult(false, "Ошибка удаления:\n" + ex.Message);
        }
    }

    private static void DeleteShortcuts(StringBuilder log)
    {
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        // Shortcut names are built from the product name. Each path is tried separately, so one
        // locked or missing file does not stop the others.
        var candidates = new[]
        {
            Path.Combine(startMenu, InstallationService.ProductName + ".lnk"),
            Path.Combine(startMenu, InstallationService.ProductName + " — Удаление.lnk"),
            Path.Combine(desktop, InstallationService.ProductName + ".lnk"),
        };
        foreach (var p in candidates)
        {
            try
            {
                if (File.Exists(p))
                {
                    File.Delete(p);
                    log.AppendLine($"del {p}");
                }
            }
            catch (Exception ex)
            {
                log.AppendLine($"skip {p}: {ex.Message}");
            }
        }
    }

    private static void RemoveRegistry(StringBuilder log)
    {
        try
        {
            // A key that is already missing is not treated as an error, so this log line is also
            // written when nothing was there.
            Registry.CurrentUser.DeleteSubKeyTree(InstallationService.UninstallRegistryKey,
                throwOnMissingSubKey: false);
            log.AppendLine("registry Uninstall key removed");
        }
        catch (Exception ex)
        {
            log.AppendLine($"registry skip: {ex.Message}");
        }
    }

    private static bool DeleteInstallDir(string installDir, StringBuilder log)
    {
        try
        {
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, recursive: true);
                log.AppendLine($"deleted {installDir}");
            }
            // The result is whether the folder is gone, so a folder that never existed counts as
            // success.
            return !Directory.Exists(installDir);
        }
        catch (Exception ex)
        {
            log.AppendLine($"delete dir failed: {ex.Message}");
            return false;
        }
    }

    private static void WriteLog(string content)
    {
        try
        {
            // The name has a timestamp to the second, so a second run within the same second
            // overwrites the earlier file. Write errors are ignored, so logging never changes the
            // result.
            var logPath = Path.Combine(
                Path.GetTempPath(),
                $"EvneTec-uninstall-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            File.WriteAllText(logPath, content, Encoding.UTF8);
        }
        catch { /* best effort */ }
    }
}
