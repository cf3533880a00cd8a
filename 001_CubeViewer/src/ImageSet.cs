/*
 * Loads the current picture settings into a dialog; OK writes the server, on/off flag, width and
 * height as config keys, then calls DynamiCubeForm.GetConfig.
 */
using System.Windows.Forms;
using AxDynamiCubeLib;

namespace CubeViewer
{
    /// <summary>
    /// Edits the picture settings (server, on/off, size) in the exe config and in the form's statics.
    /// </summary>
    public class ImageSet : Form
    {
        private readonly TextBox tb_Server = new TextBox();
        private readonly CheckBox ck_Enable = new CheckBox { Text = "启用图片功能", AutoSize = true };
        private readonly NumericUpDown nud_Width = new NumericUpDown { Minimum = 16, Maximum = 2000 };
        private readonly NumericUpDown nud_Height = new NumericUpDown { Minimum = 16, Maximum = 2000 };

        public ImageSet(string serverAddr, AxDCube cube)
        {
            Text = "图片功能";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(320, 160);
            tb_Server.Text = serverAddr ?? "";
            ck_Enable.Checked = DynamiCubeForm.imageEnable;
            // Clamped to 16..2000 because assigning a NumericUpDown Value outside Minimum..Maximum
            // throws ArgumentOutOfRangeException.
            nud_Width.Value = System.Math.Max(16, System.Math.Min(2000, DynamiCubeForm.imageWidth));
            nud_Height.Value = System.Math.Max(16, System.Math.Min(2000, DynamiCubeForm.imageHeight));
            Controls.Add(new Label { Text = "服务器地址", Left = 10, Top = 12, AutoSize = true });
            tb_Server.SetBounds(100, 10, 210, 22);
            Controls.Add(new Label { Text = "图片宽/高", Left = 10, Top = 42, AutoSize = true });
            nud_Width.SetBounds(100, 40, 100, 22);
            nud_Height.SetBounds(210, 40, 100, 22);
            ck_Enable.Location = new System.Drawing.Point(100, 72);
            Button ok = new Button { Text = "确定", Left = 150, Top = 120, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "取消", Left = 235, Top = 120, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => Apply();
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { tb_Server, nud_Width, nud_Height, ck_Enable, ok, cancel });
        }

        private void Apply()
        {
            // Trimmed text is stored even when empty.
            string server = tb_Server.Text.Trim();
            DynamiCubeForm.SetConfig("serverAddr", server);
            // Stored as "true" or "false" in lower case.
            DynamiCubeForm.SetConfig("imageEnable", ck_Enable.Checked.ToString().ToLower());
            // The control shows no decimal places by default, so the cast keeps the whole
            // displayed value.
            DynamiCubeForm.SetConfig("imageWidth", ((int)nud_Width.Value).ToString());
            DynamiCubeForm.SetConfig("imageHeight", ((int)nud_Height.Value).ToString());
            // Runs only after all four keys are written, so it reads the new values.
            DynamiCubeForm.GetConfig();
        }
    }
}
