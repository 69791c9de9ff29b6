/*
 * Runs InstallationService.InstallAsync against real temp folders. One test checks that every file
 * under payload/ in the embedded PayloadZip resource, and the uninstaller, land in the target,
 * with progress ending at 100. One starts two app copies and checks that only the copy inside the
 * target is closed. One passes a file as the target and expects failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using EvneTec.Installer.Services;
using Xunit;

namespace EvneTec.Installer.Tests;

public class InstallationServiceTests
{
    /// <summary>
    /// Keeps only the Percent of each report, in arrival order, so a test can check the last value.
    /// </summary>
    private sealed class ProgressLog : IProgress<InstallProgress>
    {
        public readonly List<int> Percents = new();
        public void Report(InstallProgress value) => Percents.Add(value.Percent);
    }

    /// <summary>
    /// A fresh GUID in "N" form keeps repeated or parallel runs from sharing a folder; nothing is
    /// created here.
    /// </summary>
    private static string NewTempPath() =>
        Path.Combine(Path.GetTempPath(), "evnetec-install-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task InstallAsync_ExtractsEveryPayloadFile_AndCopiesItselfAsUninstaller()
    {
        var dir = NewTempPath();
        try
        {
            var progress = new ProgressLog();
            var result = await new InstallationService().InstallAsync(dir, true, progress);

            using var payload = new ZipArchive(
                typeof(InstallationService).Assembly.GetManifestResourceStream("PayloadZip")!);
            // Lists the files the installer should write by cutting the prefix, so
            // "payload/lib/x.dll" becomes "lib/x.dll". Entries ending in "/" are folders and are
            // skipped.
            var files = payload.Entries
                .Where(e => e.FullName.StartsWith("payload/") && !e.FullName.EndsWith("/"))
                .Select(e => e.FullName["payload/".Length..])
                .ToList();
            Assert.Contains(InstallationService.AppExeName, files);
            foreach (var f in files)
                Assert.True(File.Exists(Path.Combine(dir, f)), f);

            Assert.True(result.Succeeded, result.Summary);
            Assert.Equal(100, progress.Percents.Last());
            Assert.Equal(Path.Combine(dir, InstallationService.AppExeName), result.InstalledExePath);
            Assert.True(File.Exists(Path.Combine(dir, InstallationService.UninstallerName)));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>Copies the app's stand-in, built for this machine, into dir and starts it from there.</summary>
    private static Process StartApp(string dir)
    {
        Directory.CreateDirectory(dir);
        // Copies every file in the test output folder whose name starts with the process name, so
        // the program's companion files sit beside it.
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, AppProcess.ProcessName + "*"))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        // On Windows the program starts through AppExeName; elsewhere through the file named
        // exactly ProcessName.
        var exe = OperatingSystem.IsWindows() ? InstallationService.AppExeName : AppProcess.ProcessName;
        return Process.Start(Path.Combine(dir, exe))!;
    }

    [Fact]
    public async Task InstallAsync_ClosesTheCopyRunningInTarget_NotTheOneInASiblingFolder()
    {
        var target = NewTempPath();
        // The sibling path begins with the target path, so a plain string-prefix check on process
        // paths would match both.
        var sibling = target + "2";
        var started = new List<Process>();
        try
        {
            started.Add(StartApp(target));
            started.Add(StartApp(sibling));

            var result = await new InstallationService().InstallAsync(target, false, new ProgressLog());

            Assert.True(result.Succeeded, result.Summary);
            Assert.True(started[0].WaitForExit(5000));
            Assert.False(started[1].HasExited);
        }
        finally
        {
            foreach (var p in started)
            {
                // Running copies are killed and awaited before the folders below are deleted.
                if (!p.HasExited) p.Kill();
                p.WaitForExit();
                p.Dispose();
            }
            foreach (var d in new[] { target, sibling })
                if (Directory.Exists(d)) Directory.Delete(d, recursive: true);
        }
    }

    [Fact]
    public async Task InstallAsync_TargetIsAFile_FailsWithErrorSummary()
    {
        // GetTempFileName creates the file, so the target path exists but is not a folder.
        var file = Path.GetTempFileName();
        try
        {
            var result = await new InstallationService().InstallAsync(file, false, new ProgressLog());

            Assert.False(result.Succeeded);
            // A failed install reports an empty string here, not null.
            Assert.Equal("", result.InstalledExePath);
            Assert.StartsWith("Ошибка установки", result.Summary);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
