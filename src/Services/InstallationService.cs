/*
 * Installs the packaged application from a zip archive embedded in the installer's own assembly
 * into a chosen folder, which is per-user by default, without elevation. InstallAsync moves
 * Install onto the thread pool. Install loads the archive into memory, selects the file entries
 * under payload/, closes copies running from the target folder, and extracts each entry after
 * checking that it stays inside that folder. It then creates shortcuts, copies the installer
 * itself in as the uninstaller and registers it under HKCU. Every outcome, exceptions included,
 * becomes an InstallResult, and failures carry an empty exe path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace EvneTec.Installer.Services;

/// <summary>Прогресс установки для UI (0..100 + человеко-читаемая фаза).</summary>
public record InstallProgress(int Percent, string Message);

/// <summary>Результат установки.</summary>
public record InstallResult(bool Succeeded, string Summary, string? InstalledExePath);

/// <summary>
/// Устанавливает собранное приложение <c>EvneTec</c> из встроенного архива.
///
/// Без elevation:
/// • Ресурс payload: манифестный ресурс <c>PayloadZip</c> внутри самого установщика.
/// • Распаковка: каждая запись из папки <c>payload/</c> архива извлекается через
///   <c>ExtractToFile</c>.
/// • Папка назначения по умолчанию:
///   <c>%LOCALAPPDATA%\Programs\RS Manager</c>
///   (без прав администратора).
/// • Ярлыки: WScript.Shell COM, т.е. Microsoft.CSharp.RuntimeBinder.
/// </summary>
public class InstallationService
{
    /// <summary>
    /// Shared with the window and App for dialog texts, and also used as the default folder,
    /// shortcut and registry display name.
    /// </summary>
    public const string ProductName = "RS Manager";
    public const string Publisher = "ELTENO.RU";
    /// <summary>
    /// Used for the shortcut target, icon, registry version and launch path, even when the package
    /// does not contain it.
    /// </summary>
    public const string AppExeName = "RSManager.exe";
    /// <summary>
    /// The installer copies itself under this name; when started with --uninstall, App runs the
    /// removal path.
    /// </summary>
    public const string UninstallerName = "uninstall.exe";
    /// <summary>
    /// This key is opened under HKCU, so writing it needs no administrator rights.
    /// </summary>
    public const string UninstallRegistryKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RSManager";

    /// <summary>
    /// Must match the manifest resource name exactly; when it is absent, LoadPayloadArchive throws.
    /// </summary>
    private const string PayloadResourceName = "PayloadZip";
    /// <summary>
    /// Only entries under this folder are installed, with the prefix stripped: "payload/bin/a.dll"
    /// lands at "bin\a.dll" inside the target.
    /// </summary>
    private const string PayloadPrefix = "payload/";

    /// <summary>
    /// A per-user location that is writable without elevation; it is recomputed on each read.
    /// </summary>
    public string DefaultInstallDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            ProductName);

    public Task<InstallResult> InstallAsync(
        string targetDir, bool createDesktopShortcut, IProgress<InstallProgress> progress)
    {
        // The returned task ends with a result and does not fault, because Install catches
        // exceptions.
        return Task.Run(() => Install(targetDir, createDesktopShortcut, progress));
    }

    private InstallResult Install(
        string targetDir, bool createDesktopShortcut, IProgress<InstallProgress> progress)
    {
        var log = new StringBuilder();
        try
        {
            // progress may be null, which is why every report goes through ?. .
            progress?.Report(new InstallProgress(0, "Чтение встроенного пакета…"));

            // The whole archive is read into memory; the read-only MemoryStream then backs the
            // ZipArchive, and both are disposed when the try block exits.
            var zipBytes = LoadPayloadArchive();
            using var ms = new MemoryStream(zipBytes, writable: false);
            using var archive = new ZipArchive(ms, ZipArchiveMode.Read);

            // Backslashes are normalised so archives written with Windows separators still match
            // the prefix. Entries ending in "/" or "\" are folder markers with no content and are
            // skipped.
            var entries = archive.Entries
                .Where(e => e.FullName.Replace('\\', '/').StartsWith(PayloadPrefix, StringComparison.Ordinal) &&
                            !e.FullName.Replace('\\', '/').EndsWith("/", StringComparison.Ordinal))
                .ToList();

            // An empty selection ends the install before anything is written, and no log file is
            // produced.
            if (entries.Count == 0)
            {
                return new InstallResult(
                    false,
                    "Встроенный пакет пуст (в установщике только placeholder-payload).\n\n" +
                    "Соберите установщик через `make installer` — Makefile упаковывает выход " +
                    "EvneTec (Release) в payload.zip.",
                    "");
            }

            // A missing main exe only adds a warning; extraction still goes ahead.
            if (!entries.Any(e => e.FullName.Replace('\\', '/')
                    .Equals(PayloadPrefix + AppExeName, StringComparison.OrdinalIgnoreCase)))
            {
                log.AppendLine($"ВНИМАНИЕ: {AppExeName} не найден в пакете — ярлык может быть неверным.");
            }

            // Creates the folder, or does nothing if it exists, so that GetFullPath and the
            // containment check work on a real path.
            Directory.CreateDirectory(targetDir);
            var fullTargetDir = Path.GetFullPath(targetDir);
            // The trailing separator makes the prefix check exact; without it, a target of
            // "C:\App" would also accept "C:\AppData\x".
            if (!fullTargetDir.EndsWith(Path.DirectorySeparatorChar))
                fullTargetDir += Path.DirectorySeparatorChar;

            // Если приложение уже запущено (чаще всего — фоновый запуск планировщика), мы не
            // сможем перезаписать RSManager.exe → закрываем его перед распаковкой.
            if (AppProcess.CountRunning(targetDir) > 0)
            {
                progress?.Report(new InstallProgress(1, "Закрытие запущенного приложения…"));
                // This check does not depend on any check the caller made. If copies remain after
                // 8 seconds, the install returns a failure before any file is extracted.
                if (!AppProcess.CloseAll(targetDir, TimeSpan.FromSeconds(8)))
                {
                    return new InstallResult(
                        false,
                        $"«{ProductName}» запущен и не был закрыт.\n\n" +
                        "Закройте приложение (и любые фоновые запуски планировщика) и повторите установку.",
                        "");
                }
                log.AppendLine("closed running instance before extract");
            }

            progress?.Report(new InstallProgress(2, $"Распаковка: {entries.Count} файл(ов)…"));

            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var rel = entry.FullName.Replace('\\', '/')
                    .Substring(PayloadPrefix.Length)
                    .Replace('/', Path.DirectorySeparatorChar);
                // GetFullPath resolves ".." segments, so an entry such as "payload/../x.dll" ends
                // up outside the target.
                var destPath = Path.GetFullPath(Path.Combine(targetDir, rel));

                // Such an entry throws here, after earlier entries have already been written, and
                // the general catch turns it into a failure result.
                if (!destPath.StartsWith(fullTargetDir, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Небезопасный путь в пакете: {entry.FullName}");

                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                // Overwrite lets a reinstall replace the files of a previous install in place.
                entry.ExtractToFile(destPath, overwrite: true);

                // Extraction covers 2 to 90 percent. With 4 entries, the first gives 2 +
                // (int)(0.25 * 88) = 24 and the last gives 2 + 88 = 90.
                var pct = 2 + (int)((i + 1) / (double)entries.Count * 88);
                progress?.Report(new InstallProgress(pct, "Распаковка: " + rel));
                log.AppendLine($"extract {rel}");
            }

            var installedExe = Path.Combine(targetDir, AppExeName);

            progress?.Report(new InstallProgress(95, "Создание ярлыка в меню «Пуск»…"));
            // The Start menu shortcut is always attempted; a failure is only logged.
            CreateShortcut(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    ProductName + ".lnk"),
                installedExe,
                targetDir,
                log);

            if (createDesktopShortcut)
            {
                progress?.Report(new InstallProgress(97, "Создание ярлыка на рабочем столе…"));
                CreateShortcut(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        ProductName + ".lnk"),
                    installedExe,
                    targetDir,
                    log);
            }

            progress?.Report(new InstallProgress(98, "Настройка деинсталлятора…"));
            // Failures inside are logged and do not fail the install.
            SetupUninstaller(targetDir, installedExe, log);

            // The log is written here and in both catch blocks, but not on the early returns
            // above.
            WriteInstallLog(log.ToString());
            progress?.Report(new InstallProgress(100, "Готово"));
            return new InstallResult(
                true,
                $"{ProductName} установлен в:\n{targetDir}",
                installedExe);
        }
        catch (UnauthorizedAccessException ex)
        {
            // The more specific catch must come before the general one; its message points the
            // user at the folder.
            WriteInstallLog(log.AppendLine(ex.ToString()).ToString());
            return new InstallResult(
                false,
                $"Не удалось записать в папку установки:\n{targetDir}\n\n" +
                "Возможно, папка занята другим процессом или заблокирована политикой. " +
                "Выберите другую папку и повторите установку.",
                "");
        }
        catch (Exception ex)
        {
            WriteInstallLog(log.AppendLine(ex.ToString()).ToString());
            // Only the exception message reaches the user; the full trace goes to the log.
            return new InstallResult(false, "Ошибка установки:\n" + ex.Message, "");
        }
    }

    private static byte[] LoadPayloadArchive()
    {
        var asm = Assembly.GetExecutingAssembly();
        using var stream = asm.GetManifestResourceStream(PayloadResourceName)
                           ?? throw new FileNotFoundException(
                               "Встроенный ресурс payload.zip не найден в установщике.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    // --- ярлыки через WScript.Shell ---

    private static void CreateShortcut(string lnkPath, string targetExe, string workingDir,
                                       StringBuilder log, string? arguments = null)
    {
        try
        {
            // Returns null when the ProgID is not registered; that case is logged and the shortcut
            // is skipped.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null)
            {
                log.AppendLine("WScript.Shell недоступен — ярлык не создан.");
                return;
            }

            // dynamic binds the COM object's members by name at run time.
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic lnk = shell.CreateShortcut(lnkPath);
            lnk.TargetPath = targetExe;
            lnk.WorkingDirectory = workingDir;
            lnk.Description = ProductName;
            // ",0" selects the first icon embedded in the exe.
            lnk.IconLocation = targetExe + ",0";
            if (!string.IsNullOrEmpty(arguments))
                lnk.Arguments = arguments;
            lnk.Save();
            log.AppendLine($"shortcut {lnkPath}");
        }
        catch (Exception ex)
        {
            // Any COM failure is logged, not thrown, so a missing shortcut never fails the
            // install.
            log.AppendLine($"Не удалось создать ярлык {lnkPath}: {ex.Message}");
        }
    }

    private static void SetupUninstaller(string targetDir, string installedExe, StringBuilder log)
    {
        var uninstallerPath = Path.Combine(targetDir, UninstallerName);

        // 1) Копируем эту самую сборку установщика как `uninstall.exe` в папку установки.
        try
        {
            // The running installer exe is copied; App's --uninstall branch makes this same binary
            // act as the uninstaller.
            var selfPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(selfPath) && File.Exists(selfPath))
            {
                File.Copy(selfPath, uninstallerPath, overwrite: true);
                log.AppendLine($"uninstaller {uninstallerPath}");
            }
            else
            {
                log.AppendLine("Путь установщика не определён — деинсталлятор не скопирован.");
                // An empty path tells the check below to skip the uninstall shortcut and the
                // registry entry.
                uninstallerPath = string.Empty;
            }
        }
        catch (Exception ex)
        {
            log.AppendLine($"Не удалось скопировать деинсталлятор: {ex.Message}");
            uninstallerPath = string.Empty;
        }

        if (string.IsNullOrEmpty(uninstallerPath))
            return;

        // 2) Ярлык «RS Manager — Удаление» в меню «Пуск».
        CreateShortcut(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                ProductName + " — Удаление.lnk"),
            uninstallerPath,
            targetDir,
            log,
            arguments: "--uninstall");

        // 3) Запись в HKCU Uninstall — чтобы «Программы и компоненты» умел удалять наше
        //    приложение с UninstallString на наш же uninstall.exe.
        try
        {
            // CreateSubKey opens the key if it already exists, so a reinstall overwrites the
            // earlier values.
            using var key = Registry.CurrentUser.CreateSubKey(UninstallRegistryKey);
            if (key == null)
            {
                log.AppendLine("Не удалось открыть ключ реестра Uninstall (HKCU).");
                return;
            }
            key.SetValue("DisplayName", ProductName);
            key.SetValue("DisplayIcon", installedExe + ",0");
            key.SetValue("Publisher", Publisher);
            key.SetValue("InstallLocation", targetDir);
            // The path is quoted because the install folder may contain spaces; the quiet variant
            // adds --quiet so that App shows no dialogs.
            key.SetValue("UninstallString", "\"" + uninstallerPath + "\" --uninstall");
            key.SetValue("QuietUninstallString", "\"" + uninstallerPath + "\" --uninstall --quiet");
            // Setting NoModify and NoRepair to DWORD 1 makes Programs and Features offer only
            // removal.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

            try
            {
                // The version comes from the installed exe's version resource; when it is
                // unreadable or empty, DisplayVersion is left out.
                var ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(installedExe);
                if (!string.IsNullOrEmpty(ver.ProductVersion))
                    key.SetValue("DisplayVersion", ver.ProductVersion);
            }
            catch { }

            log.AppendLine("registry Uninstall key written");
        }
        catch (Exception ex)
        {
            log.AppendLine($"Не удалось записать ключ реестра Uninstall: {ex.Message}");
        }
    }

    private static void WriteInstallLog(string content)
    {
        try
        {
            // The file name carries the local time to the second, so runs in different seconds get
            // separate logs.
            var logPath = Path.Combine(
                Path.GetTempPath(),
                $"EvneTec-install-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            // Failures are swallowed, so logging never changes an install result.
            File.WriteAllText(logPath, content, Encoding.UTF8);
        }
        catch { /* best effort */ }
    }
}
