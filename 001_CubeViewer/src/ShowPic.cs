/*
 * Downloads the picture of each style code and shows it in its own labelled tile inside a
 * scrolling flow panel. A failed download still gets a tile, labelled as having no picture.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using AxDynamiCubeLib;
using CubeViewer.util;

namespace CubeViewer
{
    /// <summary>
    /// Shows the picture of each given style code, imageWidth x imageHeight each.
    /// </summary>
    public class ShowPic : Form
    {
        public ShowPic(AxDCube cube, ArrayList styles)
        {
            Text = "图片预览";
            StartPosition = FormStartPosition.CenterParent;
            // Wide enough for up to four tiles a row; e.g. imageWidth 100 with 6 codes gives 4 *
            // 110 + 20 = 460, and an empty list still sizes for one tile.
            ClientSize = new Size(Math.Min(4, Math.Max(1, styles.Count)) * (DynamiCubeForm.imageWidth + 10) + 20, DynamiCubeForm.imageHeight + 60);
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            foreach (object style in styles)
            {
                // Convert.ToString returns "" for a null entry, so every entry gets a tile.
                string code = Convert.ToString(style);
                Image img = null;
                try
                {
                    img = ImageUtil.ReturnPhoto(DynamiCubeForm.GetUrl(code));
                }
                catch (Exception) { }
                Panel cell = new Panel { Size = new Size(DynamiCubeForm.imageWidth + 4, DynamiCubeForm.imageHeight + 24) };
                cell.Controls.Add(new PictureBox { Image = img, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(2, 2, DynamiCubeForm.imageWidth, DynamiCubeForm.imageHeight), BorderStyle = BorderStyle.FixedSingle });
                cell.Controls.Add(new Label { Text = img == null ? code + "（无图片）" : code, Bounds = new Rectangle(2, DynamiCubeForm.imageHeight + 4, DynamiCubeForm.imageWidth, 18) });
                panel.Controls.Add(cell);
            }
            Controls.Add(panel);
        }
    }
}
