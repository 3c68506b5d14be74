/*
 * Prints job files through the real program and checks the PDF that the print queue produces.
 * Print clears the PDF folder, runs the program from bin/ and polls until pdfinfo can read the new
 * file. Text pulls one page's text out of that file, and Render rasterises one page into the px,
 * width, height and start fields. Box scans those fields for the bounding box of one colour, and
 * Near compares that box with the expected one. Print must come before Text or Render, and Render
 * must come before Box, which reads only the page rendered last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

// Each test prints a job file of tests/ as a user does, `mono gdi_print.exe <job> 0 1` from bin/, to the PDF
// queue (CUPS with cups-pdf), then reads the PDF back with poppler's tools. Rendered at 100 dpi, a pixel is
// the program's hundredth of an inch: 14.4 twips.
public class PrintTests
{
    /// <summary>
    /// The parent of this source file's folder, fixed at compile time by CallerFilePath, so it does
    /// not depend on the runner's working directory.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Here(), ".."));
    static readonly string Out = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
    static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

    string pdf, stdout;
    byte[] px;
    int width, height, start;

    static (int code, string output) Run(string file, string args, string dir = null)
    {
        // Standard output is read to the end before WaitForExit, so a program that fills the pipe
        // cannot stall the wait; standard error is not redirected.
        var p = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir ?? Root, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    void Print(string job)
    {
        Directory.CreateDirectory(Out);
        // Old PDFs are deleted so that the first PDF found afterwards belongs to this job.
        foreach (var f in Directory.GetFiles(Out, "*.pdf")) File.Delete(f);
        var (code, output) = Run("mono", "gdi_print.exe ../tests/" + job + " 0 1", Path.Combine(Root, "bin"));
        Assert.Equal(0, code);
        stdout = output;
        // the queue writes the PDF after the program has handed the job on: wait until it reads whole
        for (var until = DateTime.Now.AddSeconds(60); (pdf = Directory.GetFiles(Out, "*.pdf").FirstOrDefault()) == null || Run("pdfinfo", Quote(pdf)).code != 0; Thread.Sleep(200))
        {
            // The loop's condition also sets pdf, retrying every 200 ms; after 60 seconds this
            // assertion fails the test.
            Assert.True(DateTime.Now < until, "no PDF came from the PDF queue");
        }
    }

    /// <summary>
    /// Keeps a path with spaces as one argument; quotes inside the path are not escaped.
    /// </summary>
    static string Quote(string path) => "\"" + path + "\"";

    /// <summary>
    /// The same page is given as first and last, and "-" sends the text to standard output.
    /// </summary>
    string Text(int page) => Run("pdftotext", $"-f {page} -l {page} {Quote(pdf)} -").output;

    void Render(int page)
    {
        string ppm = Path.Combine(Path.GetTempPath(), "gdi_print_page");
        // With -singlefile, pdftoppm writes the page to ppm + ".ppm", which is reused by every
        // render.
        Run("pdftoppm", $"-r 100 -f {page} -l {page} -singlefile {Quote(pdf)} {ppm}");
        px = File.ReadAllBytes(ppm + ".ppm");
        string[] head = Encoding.ASCII.GetString(px, 0, 20).Split(' ', '\n');
        width = int.Parse(head[1]); height = int.Parse(head[2]);
        // The header tokens are magic, width, height and maxval, each followed by one separator.
        // For "P6\n850 1100\n255\n", start is 3+4+5+4 = 16.
        start = head.Take(4).Sum(h => h.Length + 1);
    }

    // The box (left, top, right, bottom) of the pixels of about this colour within the given bounds, or null.
    int[] Box(int r, int g, int b, int left = 0, int top = 0, int right = int.MaxValue, int bottom = int.MaxValue)
    {
        int[] box = null;
        for (int y = top; y < Math.Min(bottom, height); y++)
            for (int x = left; x < Math.Min(right, width); x++)
            {
                // Three bytes per pixel, row by row. With width 850, the pixel at x 10, y 2 starts
                // at start + 3 * 1710.
                int i = start + 3 * (y * width + x);
                // Each channel may differ by up to 40, so (0, 128, 0) matches greens from 88 to
                // 168 that have red and blue at or below 40.
                if (Math.Abs(px[i] - r) > 40 || Math.Abs(px[i + 1] - g) > 40 || Math.Abs(px[i + 2] - b) > 40) continue;
                // Right and bottom are exclusive, so a lone pixel at (5, 7) gives [5, 7, 6, 8].
                box = box == null ? new[] { x, y, x + 1, y + 1 } : new[] { Math.Min(box[0], x), Math.Min(box[1], y), Math.Max(box[2], x + 1), Math.Max(box[3], y + 1) };
            }
        return box;
    }

    // Images and glyphs may bleed a pixel over their edges.
    static void Near(int[] expected, int[] box) =>
        Assert.True(box != null && expected.Zip(box, (e, a) => Math.Abs(e - a) <= 1).All(near => near), $"[{string.Join(", ", box ?? new int[0])}] is not near [{string.Join(", ", expected)}]");

    [Fact]
    public void PrintsEachPageOfTheJobToThePrinter()
    {
        Print("pages.job");
        Assert.Matches(@"Pages:\s+2\n", Run("pdfinfo", Quote(pdf)).output);
        Assert.Equal("First page", Text(1).Trim());
        Assert.Equal("Second page", Text(2).Trim());
    }

    [Fact]
    public void PrinterFontTextTakesColourPointSizeAndAttributes()
    {
        Print("fonts.job");
        Assert.Equal("llll", Text(1).Trim());
        // Each of the six pages must have no black pixels. The red boxes come in page order:
        // plain, fixed pitch, bold, italic, big, underlined.
        var boxes = Enumerable.Range(1, 6).Select(page => { Render(page); Assert.Null(Box(0, 0, 0)); return Box(255, 0, 0); }).ToArray();
        int[] plain = boxes[0], fixedpitch = boxes[1], bold = boxes[2], italic = boxes[3], big = boxes[4], underlined = boxes[5];
        Func<int[], int> w = box => box[2] - box[0], h = box => box[3] - box[1];
        Assert.True(w(fixedpitch) > 2 * w(plain), "fixed pitch");
        Assert.True(w(bold) > 1.15 * w(plain) && Math.Abs(h(bold) - h(plain)) < 3, "bold");
        Assert.InRange(h(big), 1.8 * h(plain), 2.2 * h(plain));
        Assert.True(h(underlined) > h(plain) + 3, "underline");
        // Rendered again because px still holds page 6 from the loop.
        Render(4);
        // The red pixels in the top 10 rows of the italic box must start more than 2 pixels right
        // of those in its bottom 10 rows, which shows a slant.
        Assert.True(Box(255, 0, 0, 0, italic[1], width, italic[1] + 10)[0] > Box(255, 0, 0, 0, italic[3] - 10)[0] + 2, "italic");
    }

    [Fact]
    public void DownloadedBitmapFontDrawsEachGlyphAndFallsBackToThePrinterFont()
    {
        Print("softfont.job");
        Render(1);
        // The page is split into bands at x 115 and 200, giving one glyph box per band.
        Near(new[] { 100, 90, 110, 110 }, Box(0, 0, 0, 0, 0, 115));
        Near(new[] { 120, 90, 130, 110 }, Box(0, 0, 0, 115, 0, 200));
        Near(new[] { 300, 90, 310, 110 }, Box(0, 0, 0, 200));
        Assert.Equal("Printer text", Text(1).Trim());
    }

    [Fact]
    public void LineAtFillsARectangleInTheActiveColour()
    {
        Print("softfont.job");
        Render(1);
        Near(new[] { 100, 300, 300, 310 }, Box(0, 128, 0));
    }

    [Fact]
    public void ImagesTakeTheirPlaceAndSize()
    {
        Print("images.job");
        Render(1);
        Near(new[] { 100, 100, 150, 200 }, Box(0, 255, 255));
        Near(new[] { 400, 200, 500, 400 }, Box(0, 0, 0));
    }

    [Fact]
    public void LpoAndBlocksMoveWhatFollowsThem()
    {
        Print("origins.job");
        Render(1);
        Near(new[] { 100, 100, 200, 110 }, Box(255, 0, 0));
        Near(new[] { 200, 200, 300, 210 }, Box(0, 0, 255));
        Near(new[] { 200, 300, 300, 400 }, Box(0, 255, 255));
        Near(new[] { 100, 450, 200, 460 }, Box(0, 128, 0));
        Near(new[] { 100, 550, 110, 570 }, Box(0, 0, 0));
    }

    [Fact]
    public void ReportsWhatItDoesNotDrawAndTakesControlCommands()
    {
        Print("controls.job");
        // Lines are trimmed so that indented output lines match exactly.
        var lines = stdout.Split('\n').Select(l => l.Trim()).ToArray();
        Assert.Contains("no-such-thing", lines);
        Assert.Contains("process", lines);
        Assert.Contains("\"command\": \"change-page-size\",", lines);
        Render(1);
        Near(new[] { 100, 100, 200, 110 }, Box(0, 128, 0));
    }
}
