using System.Drawing;
using System.Windows.Forms;

namespace CustomToolTipDemo
{
    /// <summary>
    /// An owner-drawn tooltip that paints the picture held in the associated control's Tag above
    /// its text. It pops up only after a click (isClick), not on hover.
    /// </summary>
    public class CustomizedToolTip : ToolTip
    {
        /// <summary>
        /// Set true on a mouse-up over the grid and false on any move.
        /// </summary>
        public static bool isClick = false;

        public CustomizedToolTip()
        {
            Popup += OnPopup;
            Draw += OnDraw;
        }

        public bool AutoSize { get; set; } = true;
        public Color BorderColor { get; set; } = Color.Black;
        public Size Size { get; set; } = new Size(100, 20);

        private void OnPopup(object sender, PopupEventArgs e)
        {
            if (!isClick)
            {
                e.Cancel = true;
                return;
            }
            if (!AutoSize)
            {
                e.ToolTipSize = e.AssociatedControl.Tag is Image ? new Size(Size.Width, Size.Height + 20) : Size;
            }
        }

        private void OnDraw(object sender, DrawToolTipEventArgs e)
        {
            e.Graphics.FillRectangle(SystemBrushes.Info, e.Bounds);
            Rectangle text = e.Bounds;
            if (e.AssociatedControl.Tag is Image img)
            {
                e.Graphics.DrawImage(img, new Rectangle(e.Bounds.X + 1, e.Bounds.Y + 1, e.Bounds.Width - 2, e.Bounds.Height - 22));
                text = new Rectangle(e.Bounds.X, e.Bounds.Bottom - 20, e.Bounds.Width, 20);
            }
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, e.Font, text, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            using (Pen pen = new Pen(BorderColor))
            {
                e.Graphics.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            }
        }
    }
}
