/*
 * Declares a printer line type that holds no data and has only a parameterless constructor.
 */
namespace NativePrinterLibrary
{
    public class PrinterLine
    {
        public PrinterLine()
        {
        }
    }
}
