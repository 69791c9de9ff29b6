using System.Linq;
using System.Windows;
using EvneTec.Installer.Services;

namespace EvneTec.Installer;

/// <summary>
/// Точка входа WPF. Поддерживает два режима:
///   • обычная установка — открывает пошаговый мастер (<see cref="MainWindow"/>);
///   • <c>--uninstall</c> — деинсталляция. Процесс копирует себя во временную папку и
///     запускает копию с <c>--relocated</c> «папка установки»; копия спрашивает
///     подтверждение и удаляет программу из этой папки. <c>--quiet</c> — без окон.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        if (e.Args.Contains("--uninstall"))
        {
            // No window opens in this mode, so the process stays alive until one of the explicit
            // Shutdown calls. Every path through RunUninstall must end in Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            RunUninstall(e.Args);
            return;
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    private void RunUninstall(string[] args)
    {
        var quiet = args.Contains("--quiet");
        // The folder must follow --relocated. If --relocated is the last argument, this counts as
        // a normal run and the process copies itself again.
        var idx = System.Array.IndexOf(args, "--relocated");

        // Режим «переносимой копии»: мы — деинсталлятор вне целевой папки, нужная папка уже известна.
        if (idx >= 0 && idx + 1 < args.Length)
        {
            var dir = args[idx + 1];
            if (!quiet)
            {
                var confirm = MessageBox.Show($"Удалить «{InstallationService.ProductName}» из:\n{dir}?",
                                              "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) { Shutdown(); return; }
            }

            var result = new UninstallationService().Uninstall(dir, null);

            if (!quiet)
                MessageBox.Show(result.Summary, "Удаление",
                                MessageBoxButton.OK,
                                result.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        // Штатный запуск из целевой папки: копируем себя во временную папку
        // и запускаем копию с --relocated <эта папка>.
        var currentDir = System.AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        try
        {
            var temp = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), $"elteno-uninstall-{System.Guid.NewGuid():N}.exe");
            // The copy runs from outside the target folder, so the executable being deleted is not
            // the one that is running.
            System.IO.File.Copy(System.Environment.ProcessPath!, temp, overwrite: true);

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(temp)
            {
                UseShellExecute = true,
                Arguments = "--uninstall --relocated \"" + currentDir + "\"" + (quiet ? " --quiet" : ""),
            });
        }
        catch (System.Exception ex)
        {
            if (!quiet)
                MessageBox.Show($"Не удалось запустить деинсталлятор:\n{ex.Message}",
                                "Удаление", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // This is reached on success and on failure. This process exits right after starting the
        // copy, so the copy can delete this executable.
        Shutdown();
    }
}
