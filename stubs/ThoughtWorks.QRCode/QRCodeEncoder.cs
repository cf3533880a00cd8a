// Stands in for ThoughtWorks.QRCode (not served): the QRCodeEncoder members GetBarQR uses, over ZXing.Net's QR encoder.
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using ZXing;
using ZXing.QrCode.Internal;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE { BYTE }
        public enum ERROR_CORRECTION { M }

        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }
        /// <summary>The symbol version 1-40; 0 picks the smallest that holds the data.</summary>
        public int QRCodeVersion { get; set; }
        /// <summary>Pixels per module.</summary>
        public int QRCodeScale { get; set; } = 4;

        /// <summary>The text's bytes in the encoding as a QR symbol (black modules on white, no quiet zone).</summary>
        public Bitmap Encode(string content, Encoding encoding)
        {
            var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = encoding.WebName };
            if (QRCodeVersion > 0) hints[EncodeHintType.QR_VERSION] = QRCodeVersion;
            ByteMatrix m = ZXing.QrCode.Internal.Encoder.encode(content, ErrorCorrectionLevel.M, hints).Matrix;
            int s = QRCodeScale;
            var bmp = new Bitmap(m.Width * s, m.Height * s);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int y = 0; y < m.Height; y++)
                    for (int x = 0; x < m.Width; x++)
                        if (m[x, y] == 1) g.FillRectangle(Brushes.Black, x * s, y * s, s, s);
            }
            return bmp;
        }
    }
}
