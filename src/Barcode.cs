/*
 * Stores an uppercased barcode and its uppercased display text, fixed after construction.
 */
using System;

namespace NativePrinterLibrary
{
    internal class Barcode
    {
        public Barcode(string barcode) : this(barcode, barcode) { }

        public Barcode(string barcode, string text)
        {
            Code = barcode.Trim().ToUpper();
            // Text is not trimmed, so the one-argument form keeps surrounding spaces here.
            Text = text.ToUpper();
        }

        public string Code { get; private set; }

        public string Text { get; private set; }
    }
}
