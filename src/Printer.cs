/*
 * Turns a list of typed receipt items into one System.Drawing print job on a named printer. Invoke
 * reads the settings and calls Init to build the PrintDocument, fonts and barcode generator. It
 * then queues each item in printObjects through the Print* methods, and CutPaper starts printing.
 * Printing raises PrintPage, where printDocument_PrintPage draws the queue top to bottom, moving y
 * down by the height each Draw helper returns. Init must run before anything is queued, because it
 * creates the list and the fonts. A failed logo download is kept in logoError and becomes the
 * call's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading.Tasks;

using BarcodeLib;

namespace NativePrinterLibrary
{
    public class Printer
    {
        BarcodeLib.Barcode bcGen;
        PrintDocument printDocument;
        List<object> printObjects;

        Bitmap Logo;

        private string printerName;
        private int lineCharCount;
        private int imageWidth;
        private string fontName;
        private Font fontRegular;
        private Font fontBold;

        public async Task<object> Invoke(dynamic input)
        {

            this.printerName = (string) input.printerName;
            this.lineCharCount = (int) input.lineCharCount;

            this.fontName = (string) input.fontName;
            this.imageWidth = (int) input.imageWidth;
            this.logoError = "";
            this.Init();

            foreach (dynamic o in input.data)
            {

                switch (o.type as string)
                {
                    case "imageUrl":
                        // If the download fails, a null is queued. The draw loop skips it, because
                        // every `is` check is false for null.
                        Logo = LoadImageFromURL(o.text);
                        this.PrintImage(this.Logo);
                        break;
                    case "text":
                        // Optional flags default to false when their keys are missing. The cast
                        // expects each item to be readable as a string-keyed dictionary.
                        var isBold = ((IDictionary<string, object>) o).ContainsKey("isBold") ? (bool) o.isBold : false;
                        var isCentered = ((IDictionary<string, object>) o).ContainsKey("isCentered") ? (bool) o.isCentered : false;
                        this.PrintText(o.text, isBold, isCentered);
                        break;
                    case "barcode":
                        this.PrintBarcode(o.text);
                        break;
                    case "line":
                        this.PrintLine();
                        break;
                    default:
                        break;
                }
            }

            // Printing happens only here, so every item must be queued before this call.
            CutPaper();

            return await Task.Run<string>(() =>
            {
                // The result is null unless a logo download of this call failed, since only
                // LoadImageFromURL sets logoError.
                return (this.logoError.Length > 0) ? this.logoError : null;
            });
        }

        private void Init()
        {
            this.printDocument = new PrintDocument();
            this.printDocument.PrintPage += printDocument_PrintPage;
            this.printDocument.PrinterSettings.PrinterName = this.printerName;
            this.printDocument.DefaultPageSettings.Margins.Left = 0;
            this.printDocument.DefaultPageSettings.Margins.Top = 0;
            this.printDocument.DefaultPageSettings.Margins.Right = 0;
            this.printDocument.DefaultPageSettings.Margins.Bottom = 0;

            this.printObjects = new List<object>();

            fontRegular = new Font(fontName, 8, FontStyle.Regular);
            fontBold = new Font(fontName, 8, FontStyle.Bold);

            this.bcGen = new BarcodeLib.Barcode();
            this.bcGen.Alignment = AlignmentPositions.CENTER;
            this.bcGen.ImageFormat = ImageFormat.Bmp;
            this.bcGen.LabelPosition = LabelPositions.BOTTOMCENTER;
            this.bcGen.RotateFlipType = RotateFlipType.RotateNoneFlipNone;
            this.bcGen.BackColor = Color.White;
            this.bcGen.ForeColor = Color.Black;
            this.bcGen.Width = imageWidth;
            // The barcode height is one fifth of the width, so an imageWidth of 300 gives 60.
            this.bcGen.Height = Convert.ToInt32(Convert.ToDouble(imageWidth) / 5);

        }

        /// <summary>
        /// HasMorePages is never set, so the whole queue is drawn on a single page, whatever its
        /// length.
        /// </summary>
        private void printDocument_PrintPage(object sender, PrintPageEventArgs e)
        {

            float x = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;

            foreach (var o in printObjects)
            {
                if (o is PrinterText)
                {
                    var font = ((PrinterText)o).Bold ? fontBold : fontRegular;
                    y += this.DrawString(((PrinterText)o).Text, font, e.Graphics, x, y);

                }
                else if (o is Barcode)
                {
                    Barcode barcode = (Barcode)o;
                    // The barcode image is built at draw time as Code 128 and disposed once drawn.
                    // Its caption goes just below it.
                    Image image = bcGen.Encode(TYPE.CODE128, barcode.Code);
                    y += this.DrawImage(image, e.Graphics, x, y);
                    image.Dispose();
                    y += this.DrawString(barcode.Text, fontRegular, e.Graphics, x, y);

                }
                else if (o is Bitmap)
                {
                    // Each queued bitmap is scaled to imageWidth with its aspect ratio kept, and
                    // the scaled copy is disposed after drawing.
                    Bitmap resized = ResizeBitmap((Bitmap)o, imageWidth);
                    y += this.DrawImage(resized, e.Graphics, x, y);
                    resized.Dispose();
                }
                else if (o is PrinterLine)
                {
                    y += this.DrawLine(e.Graphics, x, y);
                }

            }
        }

        private float DrawString(string text, Font font, Graphics graphics, float x, float y)
        {
            graphics.DrawString(text, font, Brushes.Black, x, y);
            // The returned height is how far the caller moves y, so the next object starts below
            // this text.
            return graphics.MeasureString(text, font).Height;
        }

        private float DrawImage(Image image, Graphics graphics, float x, float y)
        {

            // The width of lineCharCount dashes in the regular font is taken as the paper width.
            // If that row is 280 wide and the image 200, the image moves right by 40. A wider
            // image is clamped to an offset of 0.
            SizeF size = graphics.MeasureString(new string('-', lineCharCount), fontRegular);
            float w = Math.Max(0, (size.Width - image.Width) / 2);

            graphics.DrawImage(image, x + w, y);
            // The image height plus a fixed gap of 10 goes to the caller's y.
            return image.Height + 10;
        }
        public Bitmap ResizeBitmap(Bitmap original, int width)
        {
            // The height keeps the aspect ratio, using decimal math. A 400×100 image scaled to
            // width 200 gets height 100/400×200 = 50.
            int height = Convert.ToInt32(Convert.ToDecimal(original.Height) / Convert.ToDecimal(original.Width) * Convert.ToDecimal(width));
            Bitmap resized = new Bitmap(width, height);

            using (Graphics graphics = Graphics.FromImage(resized))
            {
                graphics.DrawImage(original, 0, 0, width, height);
            }

            return resized;
        }

        private float DrawLine(Graphics graphics, float x, float y)
        {
            SizeF size = graphics.MeasureString(new string('-', lineCharCount), fontRegular);
            // The rule is as wide as the dash row, with that width truncated to an int. The row
            // advances by a fixed 5 whatever the font size.
            graphics.DrawLine(Pens.Black, x, y, x + (int)size.Width, y);
            return 5;
        }

        private string logoError = "";

        public void PrintImage(Bitmap image)
        {
            printObjects.Add(image);
        }
        public void PrintText(string text, bool isBold, bool isCentered)
        {
            // Text is cut into chunks of lineCharCount characters. With 32 per line, 70 characters
            // become 32, 32 and 6. Empty text queues nothing.
            while (text.Length > 0)
            {
                if (text.Length > lineCharCount)
                {
                    this.PrintString(text.Substring(0, lineCharCount), isBold, isCentered);
                    text = text.Substring(lineCharCount);
                }
                else
                {
                    this.PrintString(text, isBold, isCentered);
                    break;
                }
            }

        }

        public void PrintString(string text, bool isBold, bool isCentered)
        {
            // Text is clipped to one line. This only matters when PrintString is called directly,
            // since PrintText already splits.
            if (text.Length > lineCharCount)
            {
                text = text.Substring(0, lineCharCount);
            }
            if (isCentered && text.Length < lineCharCount)
            {
                // Centering adds half the free space as leading spaces, at least one. A
                // 10-character text on a 32-character line gets 11 spaces. A 31-character text
                // gets 1.
                text = new string(' ', Math.Max(1, (lineCharCount - text.Length) / 2)) + text;
            }
            printObjects.Add(new PrinterText(text, isBold));
        }


        public void PrintBarcode(string barcode)
        {
            // The caption is padded like centered text. A barcode longer than the line gets a
            // negative half, which is raised to 1 space.
            string balanced = new string(' ', Math.Max(1, (lineCharCount - barcode.Length) / 2)) + barcode;
            printObjects.Add(new Barcode(barcode, balanced));
        }

        public void PrintLine()
        {
            this.printObjects.Add(new PrinterLine());
        }

        public void CutPaper()
        {
            this.printDocument.Print();
        }

        public Bitmap LoadImageFromURL(string URL)
        {
            try
            {
                // This sets TLS 1.2 for the whole process through the global ServicePointManager,
                // not only for this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                WebRequest webrequest = WebRequest.Create(URL);
                using (var response = webrequest.GetResponse())
                {
                    // The whole response is read in 10000-byte chunks into memory before the
                    // Bitmap is decoded from it.
                    BinaryReader binaryreader = new BinaryReader(response.GetResponseStream());
                    MemoryStream memorystream = new MemoryStream();

                    byte[] buffer = new byte[10000];
                    int bytesread = binaryreader.Read(buffer, 0, buffer.Length);
                    while (bytesread > 0)
                    {
                        memorystream.Write(buffer, 0, bytesread);
                        bytesread = binaryreader.Read(buffer, 0, buffer.Length);
                    }
                    return new Bitmap(memorystream);
                }
            }
            catch (Exception e)
            {
                // Any failure gives null and stores the message, so a later failed logo in the
                // same call replaces an earlier message.
                this.logoError = "CANT_GET_LOGO: " + e.Message;
                return null;
            }
        }


    }

}
