/*
 * Drives Printer.Invoke with a dynamic input shaped the way edge-js sends it, waits for the
 * printed PDF to land in the user's PDF folder, then inspects it with poppler command-line tools.
 * pdftotext gives word positions, pdfimages gives image sizes and pixels, and pdffonts gives the
 * embedded fonts. Print empties the folder first, so the one PDF found afterwards belongs to that
 * call. The logo tests either serve a generated PNG from a local HttpListener on a free port or
 * point at a port with nothing listening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZXing;

namespace NativePrinterLibrary.Tests
{
    /// <summary>
    /// Prints through the PDF queue of the printer stand-in (stubs/printer.sh) and reads the page
    /// back with poppler-utils. All tests sit in one class, so no two print at the same time.
    /// </summary>
    public class PrinterTests
    {
        /// <summary>
        /// Print creates this folder if needed and deletes every .pdf in it before each run.
        /// </summary>
        static readonly string PdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>
        /// One word from pdftotext -bbox output; Width is xMax minus xMin in page units, and yMax
        /// is not kept.
        /// </summary>
        class Word
        {
            public double X, Y, Width;
            public string Text;
        }

        /// <summary>
        /// Printer reads the items' members dynamically, so tests can add fields such as isBold to
        /// the returned object afterwards.
        /// </summary>
        static dynamic Item(string type, string text)
        {
            dynamic o = new ExpandoObject();
            o.type = type;
            o.text = text;
            return o;
        }

        /// <summary>Calls Invoke as edge-js does and returns its result and the PDF it printed.</summary>
        static string Print(out string pdf, params object[] data)
        {
            // lineCharCount 20 is the width the receipt test expects text to wrap at, and
            // imageWidth 200 the width every printed image is expected to have.
            dynamic input = new ExpandoObject();
            input.printerName = "PDF";
            input.lineCharCount = 20;
            input.fontName = "DejaVu Sans Mono";
            input.imageWidth = 200;
            input.data = data;
            Directory.CreateDirectory(PdfFolder);
            foreach (var old in Directory.GetFiles(PdfFolder, "*.pdf"))
                File.Delete(old);

            string result = (string)new Printer().Invoke(input).Result;
            // Polls up to 300 times at 100 ms, about 30 seconds; a file can exist before it is
            // fully written, so a successful pdfinfo exit code is what counts as the PDF being
            // ready.
            for (int i = 0; i < 300; i++)
            {
                pdf = Directory.GetFiles(PdfFolder, "*.pdf").FirstOrDefault();
                if (pdf != null && Run("pdfinfo", "\"" + pdf + "\"", out _) == 0)
                    return result;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no PDF came out in " + PdfFolder);
        }

        static int Run(string program, string args, out string output)
        {
            // Only standard output is redirected, and it is read to the end before WaitForExit so
            // a full pipe cannot stall the child.
            var info = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static List<Word> Words(string pdf)
        {
            // The "-" target sends the bounding-box XHTML to standard output, where the regex
            // takes xMin, yMin, xMax and the text of each word.
            Run("pdftotext", "-bbox \"" + pdf + "\" -", out string xml);
            return Regex.Matches(xml, "<word xMin=\"([\\d.]+)\" yMin=\"([\\d.]+)\" xMax=\"([\\d.]+)\"[^>]*>([^<]*)</word>")
                .Cast<Match>()
                .Select(m => new Word
                {
                    X = double.Parse(m.Groups[1].Value),
                    Y = double.Parse(m.Groups[2].Value),
                    Width = double.Parse(m.Groups[3].Value) - double.Parse(m.Groups[1].Value),
                    Text = m.Groups[4].Value
                })
                .ToList();
        }

        /// <summary>Width and height of each image on the page, from pdfimages -list.</summary>
        static List<Size> Images(string pdf)
        {
            Run("pdfimages", "-list \"" + pdf + "\"", out string list);
            // Skip(2) drops the header and dashed lines of pdfimages -list; after splitting on
            // spaces, columns 3 and 4 are width and height.
            return list.Split('\n').Skip(2).Where(l => l.Trim().Length > 0)
                .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(c => new Size(int.Parse(c[3]), int.Parse(c[4])))
                .ToList();
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port, and stopping the listener releases it for
            // the caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void StartPrintsAllGood()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Main's console output is captured here and restored in finally even if the entry
            // point throws.
            Console.SetOut(output);
            try
            {
                typeof(Printer).Assembly.EntryPoint.Invoke(null, null);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("All good", output.ToString().Trim());
        }

        [Fact]
        public void ReceiptPrintsTextLineAndBarcode()
        {
            dynamic title = Item("text", "Title");
            title.isBold = true;
            title.isCentered = true;
            string result = Print(out string pdf,
                title,
                Item("text", "abcdefghijklmnopqrstuvwxyz"),
                Item("unknown", "SKIPPED"),
                Item("line", null),
                Item("text", "after"),
                Item("barcode", " abc-123 "));

            Assert.Null(result);
            var words = Words(pdf);
            Assert.Equal(new[] { "Title", "abcdefghijklmnopqrst", "uvwxyz", "after", "ABC-123" }, words.Select(w => w.Text));
            Word full = words[1];
            // The full 20-character chunk gives the width of one monospaced character, which turns
            // x offsets into character counts.
            double charWidth = full.Width / 20;
            // (20 - 5) / 2 spaces before the title; the label keeps the code's own leading space.
            Assert.Equal(7, Math.Round((words[0].X - full.X) / charWidth));
            Assert.Equal(6, Math.Round((words[4].X - full.X) / charWidth));
            // The wrapped remainder "uvwxyz" starts at the same x as the first chunk, so wrapping
            // adds no indent.
            Assert.Equal(full.X, words[2].X, 1);
            // The line adds its own 5 units between the chunk and the text after it.
            Assert.True(words[3].Y - words[2].Y > words[2].Y - full.Y + 2);
            Run("pdffonts", "\"" + pdf + "\"", out string fonts);
            Assert.Contains("DejaVuSansMono-Bold", fonts);

            // Exactly one image, the 200 by 40 barcode; it is decoded back to "ABC-123", so the
            // encoded data is trimmed and upper-cased.
            Assert.Equal(new[] { new Size(200, 40) }, Images(pdf));
            // A GUID in the prefix keeps the extracted file unique; pdfimages -png names the first
            // image prefix-000.png.
            string prefix = Path.Combine(Path.GetTempPath(), "barcode" + Guid.NewGuid().ToString("N"));
            Run("pdfimages", "-png \"" + pdf + "\" \"" + prefix + "\"", out _);
            using (var bars = new Bitmap(prefix + "-000.png"))
                Assert.Equal("ABC-123", new BarcodeReader().Decode(bars).Text);
            File.Delete(prefix + "-000.png");
        }

        [Fact]
        public void LogoIsFetchedAndResizedToImageWidth()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            byte[] png;
            // A 100 by 30 logo scaled to imageWidth 200 keeps its aspect ratio: 30 × 200 / 100 =
            // 60, the height asserted below.
            using (var logo = new Bitmap(100, 30))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(logo))
                    graphics.Clear(Color.Red);
                logo.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                png = stream.ToArray();
            }
            new Thread(() =>
            {
                // Each request gets the same PNG; GetContext throws once server.Stop runs, which
                // ends the loop.
                while (true)
                {
                    HttpListenerContext context;
                    try { context = server.GetContext(); } catch { return; }
                    context.Response.ContentLength64 = png.Length;
                    context.Response.OutputStream.Write(png, 0, png.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                string result = Print(out string pdf, Item("imageUrl", url + "logo.png"));
                Assert.Null(result);
                Assert.Equal(new[] { new Size(200, 60) }, Images(pdf));

                // Each fetch gives its connection back, so more fetches than a host's two
                // connections all finish.
                var printer = new Printer();
                for (int i = 0; i < 3; i++)
                {
                    var fetch = System.Threading.Tasks.Task.Run(() => printer.LoadImageFromURL(url + "logo.png"));
                    // Each fetch gets 10 seconds; the message names which fetch hung.
                    Assert.True(fetch.Wait(10000), "fetch " + i + " hung");
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void LogoThatCannotBeFetchedIsReportedAndTheRestPrints()
        {
            // Nothing listens on a freshly freed port, so the fetch fails while the following text
            // item is still printed.
            string result = Print(out string pdf,
                Item("imageUrl", "http://127.0.0.1:" + FreePort() + "/logo.png"),
                Item("text", "still"));

            // The error is reported as the result string with a non-empty detail after the prefix,
            // and no image reaches the page.
            Assert.StartsWith("CANT_GET_LOGO: ", result);
            Assert.True(result.Length > "CANT_GET_LOGO: ".Length);
            Assert.Equal(new[] { "still" }, Words(pdf).Select(w => w.Text));
            Assert.Empty(Images(pdf));
        }
    }
}
