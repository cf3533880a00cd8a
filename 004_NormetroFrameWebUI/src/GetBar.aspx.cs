/*
 * Turns the Code query-string value into a barcode bitmap and returns it as the whole response,
 * encoded as BMP. Requests without Code go on to the normal page render.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using ThoughtWorks.QRCode.Codec;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI {
    public partial class GetBar : System.Web.UI.Page {
        protected virtual void Page_Load(object sender, EventArgs e) {
            if (Request.QueryString["Code"] != null) {
                Code128x b = new Code128x();
                System.Drawing.Bitmap imgcode = b.GetCodeImage(Request.QueryString["Code"], false);
                System.IO.MemoryStream msImg = new System.IO.MemoryStream();
                imgcode.Save(msImg, System.Drawing.Imaging.ImageFormat.Bmp);
                imgcode.Dispose();

                // ClearContent drops any page output already buffered, so the body holds only the
                // image bytes written next.
                Response.ClearContent();
                Response.ContentType = "image/bmp";
                Response.BinaryWrite(msImg.ToArray());
                Response.Flush();
                Response.End();
            }
        }
    }
}
