/*
 * Checks the byte-pattern search and the numeric and file-size helpers, with results fixed by
 * worked inputs and, for sizes, by the invariant culture.
 */
using System.Globalization;
using System.Text;
using Xunit;

namespace HccServiceTool.Tests;

public class ExtensionsTests
{
    [Fact]
    public void IndexOfFindsBlankLineFromStartIndex()
    {
        // The bytes CR LF CR LF, the blank line that ends an HTTP header.
        byte[] blankLine = { 0x0d, 0x0a, 0x0d, 0x0a };
        byte[] data = Encoding.ASCII.GetBytes("A\r\n\r\nB\r\n\r\nC\r\n\r");

        Assert.Equal(1, data.IndexOf(blankLine, 0));
        Assert.Equal(6, data.IndexOf(blankLine, 2));
        // Missing after index 7, with only a partial match at the end: no read past the end.
        Assert.Equal(-1, data.IndexOf(blankLine, 7));
        // An array shorter than the pattern gives -1 rather than reading past its end.
        Assert.Equal(-1, new byte[] { 0x0d, 0x0a }.IndexOf(blankLine, 0));
    }

    [Fact]
    public void IsNumericAndPrintAsFilesizeAsFileListingsUseThem()
    {
        Assert.True("12".IsNumeric());
        Assert.False("HTTP/1.1".IsNumeric());

        CultureInfo culture = CultureInfo.CurrentCulture;
        // Invariant culture makes the decimal separator a point, so "1.5 KB" does not depend on
        // the machine's settings.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("512 B", 512L.PrintAsFilesize());
            // 1536 / 1024 = 1.5, so sizes are expected to step by 1024.
            Assert.Equal("1.5 KB", 1536L.PrintAsFilesize());
            // 2048 << 40 is 2048 × 1024⁴; TB is expected to be the largest unit, so the number
            // grows instead of the unit.
            Assert.Equal("2048 TB", (2048L << 40).PrintAsFilesize());
        }
        finally
        {
            // Restores the culture so that later tests on this thread are not affected.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
