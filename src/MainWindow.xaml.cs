/*
 * Runs a four-page install wizard whose pages are panels toggled by ShowStep, the single place
 * that keeps _step, panel visibility, the step indicator and the Next/Back buttons in agreement.
 * Next_Click dispatches on _step: page 0 moves to the folder page; page 1 first makes sure no copy
 * is running in the chosen folder, then runs InstallationService on a background task and feeds
 * its progress into the progress bar; page 3 can launch the installed exe and then closes the
 * window. _result carries the install outcome from the progress page to the finish page. The
 * target folder comes from tbTarget, or the service default when that box is blank.
 */
using System.Windows;
using System.Windows.Media;
using EvneTec.Installer.Services;

namespace EvneTec.Installer;

/// <summary>
/// Пошаговый мастер: <b>EULA → Папка установки → Установка → Готово</b>
/// с индикатором шагов сверху. Шаги переключают видимость панелей.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// This one service instance supplies the default folder in the constructor and performs the
    /// install later.
    /// </summary>
    private readonly InstallationService _service = new();
    private int _step;                    // текущий видимый шаг: 0..3
    /// <summary>
    /// Set only by RunInstallAsync and stays null until an install has run; the finish page reads
    /// it to decide whether the installed exe can be launched.
    /// </summary>
    private InstallResult? _result;

    public MainWindow()
    {
        // The XAML controls must exist before the text boxes are filled and ShowStep touches them.
        InitializeComponent();
        tbEula.Text = LicenseText;
        tbTarget.Text = _service.DefaultInstallDir;
        // Page 0 leaves Next disabled until the licence checkbox is ticked.
        ShowStep(0);
    }

    /// <summary>Переключает панели и состояние индикатора/кнопок под шаг <paramref name="step"/>.</summary>
    private void ShowStep(int step)
    {
        _step = step;

        // Панели (ровно одна видна).
        PageEula.Visibility     = step == 0 ? Visibility.Visible : Visibility.Collapsed;
        PageFolder.Visibility   = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        PageProgress.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PageFinish.Visibility   = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        // Индикатор шагов. «Готово» считается завершённым шагом — кружок горит синим.
        SetStep(DotEula,     TextEula,     step == 0);
        SetStep(DotFolder,   TextFolder,   step == 1);
        SetStep(DotProgress, TextProgress, step == 2);
        SetStep(DotFinish,   TextFinish,   step == 3);

        // Back appears only on the folder page, and Back_Click handles only that page, returning
        // to the licence page.
        btnBack.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        // Step 2 falls into the default arm, but the button is hidden on that page anyway.
        btnNext.Content = step switch
        {
            0 => "Далее",
            1 => "Установить",
            3 => "Готово",
            _ => "Далее",
        };
        // Во время установки кнопку прячем.
        btnNext.Visibility = step == 2 ? Visibility.Hidden : Visibility.Visible;

        // «Далее» на шаге EULA — только при согласии.
        if (step == 0) btnNext.IsEnabled = cbAccept.IsChecked == true;
        else           btnNext.IsEnabled = true;
    }

    /// <summary>
    /// These brushes are parsed once and shared by every SetStep call.
    /// </summary>
    private static readonly Brush ActiveDot   = (Brush)new BrushConverter().ConvertFromString("#2563EB")!;
    private static readonly Brush InactiveDot = (Brush)new BrushConverter().ConvertFromString("#475569")!;
    private static readonly Brush ActiveText  = Brushes.White;
    private static readonly Brush InactiveText = (Brush)new BrushConverter().ConvertFromString("#94A3B8")!;

    private static void SetStep(System.Windows.Shapes.Ellipse dot, System.Windows.Controls.TextBlock text, bool active)
    {
        dot.Fill = active ? ActiveDot : InactiveDot;
        text.Foreground = active ? ActiveText : InactiveText;
    }

    // ── События ───────────────────────────────────────────────────────────

    private const string LicenseText =
        "RS Manager\n\n" +
        "Утилита для скачивания моделей с Revit Server (2019–2026).\n\n" +
        "Устанавливая это приложение, вы соглашаетесь использовать его в соответствии с " +
        "условиями, опубликованными на https://vendor.example. " +
        "Программа предоставляется «как есть», без каких-либо гарантий.\n\n" +
        "Техническая поддержка: Telegram @vendor_support.";

    /// <summary>
    /// The _step check keeps ticking or unticking the checkbox from changing Next on later pages.
    /// </summary>
    private void Accept_Changed(object sender, RoutedEventArgs e)
    {
        if (_step == 0) btnNext.IsEnabled = cbAccept.IsChecked == true;
    }

    private void BrowseTarget_Click(object sender, RoutedEventArgs e)
    {
        // The text is replaced only when the dialog returns OK; cancelling keeps the current path.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Папка установки" };
        if (dlg.ShowDialog() == true) tbTarget.Text = dlg.FolderName;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_step == 1) ShowStep(0);
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case 0:
                ShowStep(1);
                break;

            case 1:
                // Installation starts only when no copy is running in the target folder, or all of
                // them were closed. Next and Back stay disabled meanwhile, so no second install starts.
                btnNext.IsEnabled = btnBack.IsEnabled = false;
                // Returns false when the user declines or the copies could not be closed; the
                // wizard then stays on the folder page with both buttons enabled again, so the
                // user can retry.
                if (await EnsureAppClosedAsync())
                    await RunInstallAsync();
                btnNext.IsEnabled = btnBack.IsEnabled = true;
                break;

            case 3:
                // Failed results carry an empty path, so this pattern launches only after a
                // successful install that reported an exe path.
                if (cbLaunch.IsChecked == true && _result is { Succeeded: true, InstalledExePath: { Length: > 0 } exe })
                {
                    // Launch errors are swallowed so that the window still closes.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true }); }
                    catch { /* игнор */ }
                }
                Close();
                break;
        }
    }

    /// <summary>
    /// Если приложение запущено — спрашивает: закрыть его или отказаться.
    /// Возвращает <c>true</c>, когда путь свободен и можно ставить.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> EnsureAppClosedAsync()
    {
        // Uses the same blank-to-default rule as RunInstallAsync, so both check the same folder.
        var target = string.IsNullOrWhiteSpace(tbTarget.Text)
            ? _service.DefaultInstallDir
            : tbTarget.Text.Trim();

        // CountRunning counts processes with the app's process name whose exe lies inside this
        // folder, plus any whose path cannot be read.
        if (AppProcess.CountRunning(target) == 0) return true;

        var choice = MessageBox.Show(
            $"«{InstallationService.ProductName}» сейчас запущен.\n\n" +
            "Установщик не может обновить запущенное приложение.\n\n" +
            "«Да» — закрыть его автоматически и продолжить установку.\n" +
            "«Нет» — я закрою вручную (установка будет отменена).",
            "Приложение запущено",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (choice != MessageBoxResult.Yes) return false;

        // CloseAll blocks while it waits for copies to exit: up to 10 s shared by all copies, plus
        // up to 3 s for each copy it has to kill. It runs on the thread pool so the UI stays
        // responsive.
        var closed = await System.Threading.Tasks.Task.Run(() => AppProcess.CloseAll(target, System.TimeSpan.FromSeconds(10)));
        if (!closed)
        {
            MessageBox.Show("Не удалось закрыть приложение.\nЗакройте его вручную и повторите установку.",
                            "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        return true;
    }

    private async System.Threading.Tasks.Task RunInstallAsync()
    {
        var target = string.IsNullOrWhiteSpace(tbTarget.Text) ? _service.DefaultInstallDir : tbTarget.Text.Trim();
        // The checkbox is read here on the UI thread, before the work moves off it.
        bool desktop = cbDesktop.IsChecked == true;

        ShowStep(2);

        // The Progress object is created on the UI thread and captures its synchronization
        // context, so reports that Install makes on a pool thread update the bar and message on
        // the UI thread.
        var progress = new System.Progress<InstallProgress>(p =>
        {
            pbInstall.Value = p.Percent;
            tbProgressMsg.Text = p.Message;
        });

        // Install catches its own exceptions, so every failure arrives here as a result with
        // Succeeded false.
        _result = await _service.InstallAsync(target, desktop, progress);

        tbFinishMsg.Text = _result.Summary;
        ShowStep(3);
        // Only a failure changes the message colour; on success the colour set in XAML stays.
        if (!_result.Succeeded)
            tbFinishMsg.Foreground = (Brush)new BrushConverter().ConvertFromString("#EF4444")!;
    }
}
