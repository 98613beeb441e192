using System;

namespace NativePrinterLibrary
{
    class EntryPoint
    {
        static void Main()
        {
            // Printer is constructed only for its side effects.
            new Printer();
            Console.WriteLine("All good");
        }
    }
}
