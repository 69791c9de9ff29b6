using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EvneTec.Installer.Services;

/// <summary>
/// Поиск и корректное закрытие процесса RS Manager <b>в указанной папке установки</b>.
///
/// Установщик не может ставить поверх запущенного приложения: файлы заняты, и
/// копирование рухнет на полпути. Перед установкой программу нужно закрыть —
/// установщик либо закроет её сам с подтверждением, либо отменит установку.
/// </summary>
public static class AppProcess
{
    /// <summary>
    /// Имя процесса <b>без расширения</b> (<c>RSManager</c>).
    /// </summary>
    public const string ProcessName = "RSManager";

    /// <summary>
    /// Находит процессы, чей исполняемый файл лежит внутри <paramref name="installDir"/>.
    /// Чужие копии программы — на других дисках или из архивов — не трогаем.
    /// </summary>
    public static List<Process> Find(string installDir)
    {
        var result = new List<Process>();
        string? target = null;

        if (!string.IsNullOrWhiteSpace(installDir))
        {
            try { target = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar); }
            catch { target = null; }
        }

        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            bool ours = target is null;     // если папку узнать не удалось — закрываем любую копию

            if (!ours)
            {
                try
                {
                    var path = p.MainModule?.FileName;
                    // The separator is appended so a sibling folder does not match. With target
                    // C:\Apps\RS, a path in C:\Apps\RS2 is rejected, while
                    // C:\Apps\RS\RSManager.exe is accepted.
                    ours = path != null &&
                           Path.GetFullPath(path).StartsWith(target + Path.DirectorySeparatorChar,
                                                             StringComparison.OrdinalIgnoreCase);
                }
                catch { ours = true; }                   // нет доступа → считаем своей копией
            }

            // Non-matching processes are disposed here. Callers own and must dispose the returned
            // ones.
            if (ours) result.Add(p);
            else      p.Dispose();
        }

        return result;
    }

    /// <summary>Сколько наших копий запущено.</summary>
    public static int CountRunning(string installDir)
    {
        var procs = Find(installDir);
        foreach (var p in procs) p.Dispose();
        return procs.Count;
    }

    /// <summary>
    /// Закрывает наши копии: сначала вежливо (WM_CLOSE), потом принудительно по таймауту.
    /// Блокирующий — вызывать не из UI-потока.
    /// </summary>
    public static bool CloseAll(string installDir, TimeSpan timeout)
    {
        var procs = Find(installDir);
        if (procs.Count == 0) return true;

        try
        {
            foreach (var p in procs)
            {
                // All copies are asked to close first, so they shut down in parallel within one
                // timeout.
                try { if (!p.HasExited) p.CloseMainWindow(); }
                catch { }
            }

            // One deadline is shared by all processes. With 10 s, if the first takes 7 s the
            // second gets 3 s. After the deadline, left is 0 and any copy still running is killed
            // at once.
            var deadline = DateTime.UtcNow + timeout;

            foreach (var p in procs)
            {
                int left = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                try
                {
                    if (!p.WaitForExit(left))
                    {
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                }
                catch { }
            }
        }
        finally
        {
            foreach (var p in procs) p.Dispose();
        }

        // The result is recounted rather than assumed, because errors from Kill and WaitForExit
        // are swallowed above.
        return CountRunning(installDir) == 0;
    }
}
