/*
 * Renders the `data` query-string value as a QR code PNG and writes it as the whole HTTP response.
 * When `data` is missing or empty, nothing is written here and the page renders its normal markup.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using System.IO;
using System.Text;
using ThoughtWorks.QRCode.Codec;
using System.Drawing.Imaging;
namespace Normetro.Frame.WebUI
{
    public partial class GetBarQR : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(Request.QueryString["data"]))
            {
                string code = Request.QueryString["data"];
                QRCodeEncoder qrCodeEncoder = new QRCodeEncoder();
                qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
                qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
                qrCodeEncoder.QRCodeVersion = 0;
                qrCodeEncoder.QRCodeScale = 4;
                // Byte mode with `Encoding.Default` turns the text into bytes using the server's
                // default system code page, so a scanner reads back whatever that code page
                // produced.
                System.Drawing.Bitmap bm = qrCodeEncoder.Encode(code, System.Text.Encoding.Default);
                MemoryStream ms = new MemoryStream();
                bm.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                bm.Dispose();
                this.Response.ClearContent();
                this.Response.ContentType = "image/png";
                this.Response.BinaryWrite(ms.ToArray());
                // `Response.End` stops the rest of the page lifecycle, so no page markup is
                // appended after the PNG bytes.
                this.Response.End();
            }
        }
    }
}
