using System;

namespace NativePrinterLibrary
{
    class EntryPoint
    {
        static void Main()
        {
            // Printer is constructed only for its side effects; the instance is never used.
            var printer = new Printer();
            Console.WriteLine("All good");
        }
    }
}
