using System.Drawing;
using ZXing;
using ZXing.Common;

namespace Normetro.Frame.Common
{
    /// <summary>Code 128 barcode pictures (drawn by ZXing.Net).</summary>
    public class Code128x
    {
        /// <summary>The code's bars, 60 pixels high; with showText the code is printed under them.</summary>
        public Bitmap GetCodeImage(string code, bool showText) =>
            new BarcodeWriter { Format = BarcodeFormat.CODE_128, Options = new EncodingOptions { Height = 60, Margin = 10, PureBarcode = !showText } }.Write(code);
    }
}
