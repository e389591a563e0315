/*
 * Checks that IsComplete depends only on the controller firmware, display firmware and release
 * notes.
 */
using HccServiceTool.Models;
using Xunit;

namespace HccServiceTool.Tests;

public class UpdatePackageTests
{
    [Fact]
    public void IsCompleteOnlyWithFirmwaresAndReleaseNotes()
    {
        var package = new UpdatePackage();
        package.Texts.Add(new UpdatePackageFile { Name = "texts.txt" });
        // A text file alone does not make the package complete.
        Assert.False(package.IsComplete);

        package.ControllerFirmware = new UpdatePackageFile { Name = "fw.bin" };
        package.DisplayFirmware = new UpdatePackageFile { Name = "display.df" };
        // Two of the three required files are still not enough.
        Assert.False(package.IsComplete);

        package.ReleaseNotes = new UpdatePackageFile { Name = "ReleaseNotes_EN.txt" };
        Assert.True(package.IsComplete);
    }
}
