/*
 * Renders a four-digit check code as a PNG image and keeps the same code in session state.
 * Page_Load makes the code and stores it under "CHECKCODE" before drawing, so a later request can
 * compare what the user typed with the session value. The drawing step then writes the PNG bytes
 * straight into the response.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;

namespace Normetro.Frame.WebUI
{
    public class GetCCode : System.Web.UI.Page
    {
        protected virtual void Page_Load(object sender, EventArgs e)
        {
            // Turning off storage stops browsers and proxies from reusing an old image, which
            // would no longer match the code now in session.
            Response.Cache.SetNoStore();
            CreateCheckCodeImage(GenerateCheckCode());
        }
        private string GenerateCheckCode()
        {
            int number;
            int _length = 4;
            string checkCode = String.Empty;
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < _length; i++)
                {
                    random.GetBytes(buffer);
                    // The random 32-bit value modulo 10 gives 0 to 9, and adding 48 maps it to the
                    // characters '0' to '9', so 3 becomes '3'.
                    number = (int)(BitConverter.ToUInt32(buffer, 0) % 10);
                    if (number < 10)
                       number += 48;
                    else
                       number += 55;
                    checkCode += ((char)number).ToString();
                }
            }
            // This value is replaced on every request, so only the code drawn most recently is
            // kept for the session.
            Session["CHECKCODE"] = checkCode;
            return checkCode;
        }

        private void CreateCheckCodeImage(string checkCode)
        {
            if (checkCode == null || checkCode.Trim() == String.Empty)
                return;
            // The width grows by 25 pixels per character, so four characters give a bitmap of 100
            // by 40 pixels.
            int length = (int)System.Math.Ceiling(checkCode.Length * 25M);
            int height = 40;
            System.Drawing.Bitmap image = new System.Drawing.Bitmap(length, height);
            Graphics g = Graphics.FromImage(image);
            try
            {
                //生成随机生成器
                Random random = new Random();
                //清空图片背景色
                g.Clear(Color.White);
                //画图片的背景噪音线
                for (int i = 0; i < 10; i++)
                {
                    int x1 = random.Next(image.Width);
                    int x2 = random.Next(image.Width);
                    int y1 = random.Next(image.Height);
                    int y2 = random.Next(image.Height);
                    g.DrawLine(new Pen(Color.Silver), x1, y1, x2, y2);
                }
                // Fifty single pixels with random ARGB colours are scattered as extra noise on top
                // of the silver lines.
                for (int i = 0; i < 50; i++)
                {
                    int x = random.Next(image.Width);
                    int y = random.Next(image.Height);
                    image.SetPixel(x, y, Color.FromArgb(random.Next()));
                }
                g.DrawRectangle(new Pen(Color.SaddleBrown), 0, 0, image.Width - 1, image.Height - 1);
                System.Drawing.Font font = new System.Drawing.Font("Arial", 24, (System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic));
                System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, image.Width, image.Height),
                 Color.Blue, Color.Purple, 1.2f, true);
                // The text starts at (2, 2) in 24-point bold italic Arial, with a blue-to-purple
                // gradient that spans the whole bitmap.
                g.DrawString(checkCode, font, brush, 2, 2);
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

                    // Clearing buffered content first leaves only the PNG bytes in the response
                    // body.
                    Response.ClearContent();
                    Response.ContentType = "image/Png";
                    Response.BinaryWrite(ms.ToArray());
                }
            }
            finally
            {
                // The finally block frees the GDI+ objects even when drawing or writing fails.
                g.Dispose();
                image.Dispose();
            }
        }
    }
}
