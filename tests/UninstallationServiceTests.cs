/*
 * Checks that UninstallationService.Uninstall deletes a temp folder that holds a file and a
 * subfolder with its own file, and reports success. Calling it again after the folder is gone must
 * also succeed.
 */
using System;
using System.IO;
using EvneTec.Installer.Services;
using Xunit;

namespace EvneTec.Installer.Tests;

public class UninstallationServiceTests
{
    [Fact]
    public void Uninstall_DeletesFolderWithSubfolders_AndTreatsMissingFolderAsSuccess()
    {
        var dir = Path.Combine(Path.GetTempPath(), "evnetec-uninstall-" + Guid.NewGuid().ToString("N"));
        // Creating the lib subfolder also creates dir itself.
        Directory.CreateDirectory(Path.Combine(dir, "lib"));
        File.WriteAllText(Path.Combine(dir, InstallationService.AppExeName), "exe");
        File.WriteAllText(Path.Combine(dir, "lib", "a.dll"), "dll");

        var result = new UninstallationService().Uninstall(dir);

        Assert.True(result.Succeeded, result.Summary);
        Assert.False(Directory.Exists(dir));

        // The folder is gone now; a second uninstall still succeeds.
        Assert.True(new UninstallationService().Uninstall(dir).Succeeded);
    }
}
