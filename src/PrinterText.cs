/*
 * Holds a piece of printer text with a bold flag; only Bold can be changed by callers after
 * construction.
 */
namespace NativePrinterLibrary
{
    public class PrinterText
    {
        public string Text { get; private set; }

        public int Font { get; private set; }

        public bool Bold { get; set; }

        /// <summary>
        /// Font is not assigned here, so it stays at zero.
        /// </summary>
        public PrinterText(string text,
                          bool isBold)
        {
            Text = text;
            Bold = isBold;
        }
    }
}
