using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace PdfTool.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public async Task OpensAPictureAndAPdf()
    {
        var window = await Make.Window(Make.Picture(), Make.Pdf("one", "two"));
        Assert.Equal("/ 2", window.Find<TextBlock>("PageCountText").Text?.Trim());
        window.Close();
    }
}
