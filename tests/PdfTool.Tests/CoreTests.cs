using PdfTool.Pdf;
using Xunit;

namespace PdfTool.Tests;

public class CoreTests
{
    [Fact]
    public void MarkupFontsLoadTheThreeFonts()
    {
        foreach (var font in Enum.GetValues<MarkupFont>())
        {
            var info = MarkupFonts.Get(font);
            Assert.True(info.Data.Length > 10_000);
            Assert.False(string.IsNullOrEmpty(info.Family));
        }
    }
}
