// Stand-in for the BarcodeLib library, which NuGet here does not serve: only the members that
// NativePrinterLibrary calls. The Code128 bars themselves are drawn by ZXing.Net.
using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace BarcodeLib
{
    public enum TYPE { CODE128 }

    public enum AlignmentPositions { CENTER }

    public enum LabelPositions { BOTTOMCENTER }

    public class Barcode
    {
        public AlignmentPositions Alignment { get; set; }

        public ImageFormat ImageFormat { get; set; }

        public LabelPositions LabelPosition { get; set; }

        public RotateFlipType RotateFlipType { get; set; }

        public Color BackColor { get; set; }

        public Color ForeColor { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Draws the bars of data, ForeColor on BackColor, into an image of at least Width x Height
        /// with the bars centred, then applies RotateFlipType. No label is drawn.
        /// </summary>
        public Image Encode(TYPE type, string data)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = Width, Height = Height, PureBarcode = true },
                Renderer = new BitmapRenderer { Foreground = ForeColor, Background = BackColor }
            };
            Bitmap image = writer.Write(data);
            image.RotateFlip(RotateFlipType);
            return image;
        }
    }
}
