using System.Drawing;
using System.Windows.Forms;

namespace Normetro.Frame.Common
{
    /// <summary>The "please wait" overlay a window lays over its controls while it works (hidden until shown).</summary>
    public class UserWait : UserControl
    {
        public UserWait()
        {
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 14F, FontStyle.Bold),
                Text = "正在处理，请稍候……"
            });
        }
    }
}
