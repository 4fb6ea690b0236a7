/*
 * Starts the built program under xvfb-run in its tour mode, with a screenshot folder and a
 * picture, then checks that it exits with zero and leaves every expected screenshot and the
 * cropped export.
 */
using System.Diagnostics;
using Xunit;

namespace PdfTool.Tests;

/// <summary>Runs the built program as its users do, under Xvfb.</summary>
public class TourTests
{
    [Fact]
    public void TheWalkthroughLeavesItsScreenshotsAndExitsZero()
    {
        var root = Directory.CreateTempSubdirectory("pdftool-tour-").FullName;
        var shots = Directory.CreateDirectory(Path.Combine(root, "shots")).FullName;
        var picture = Make.Picture(800, 600);
        var start = new ProcessStartInfo("xvfb-run", ["-a", "-s", "-screen 0 1400x900x24", "dotnet",
            Path.Combine(AppContext.BaseDirectory, "PdfTool.dll"), "--tour", shots, picture])
        { RedirectStandardError = true, RedirectStandardOutput = true };
        using var run = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither full pipe can block the process.
        var errors = run.StandardError.ReadToEndAsync();
        run.StandardOutput.ReadToEnd();
        Assert.True(run.WaitForExit(120_000), "the tour did not finish");
        Assert.True(run.ExitCode == 0, errors.Result);
        foreach (var shot in new[] { "01-open", "02-markup", "03-blur", "04-crop", "05-cropped" })
            Assert.True(File.Exists(Path.Combine(shots, shot + ".png")), shot);
        // The export goes into the temporary root, one level above the screenshot folder.
        Assert.True(File.Exists(Path.Combine(root, "cropped-export.png")));
    }
}
