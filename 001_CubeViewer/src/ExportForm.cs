/*
 * Collects the export format and layout flags. On the export button, DoExport stores the picture
 * choice in the static DynamiCubeForm.isExportImage, runs one of three exports and closes with OK.
 * The picture flag must be set before the export call, because the xlsx route reads it during
 * export.
 */
using System.Windows.Forms;
using AxDynamiCubeLib;

namespace CubeViewer
{
    /// <summary>
    /// Export options: the format (.xls, .xlsx, .cub), the four layout flags and, for .xlsx with a
    /// picture server, whether style pictures go into the sheet.
    /// </summary>
    public class ExportForm : Form
    {
        private readonly AxDCube cube;
        private readonly RadioButton rb_Xls = new RadioButton { Text = "Excel2003 (*.xls)", AutoSize = true };
        private readonly RadioButton rb_Xlsx = new RadioButton { Text = "Excel2007 (*.xlsx)", AutoSize = true, Checked = true };
        private readonly RadioButton rb_Cub = new RadioButton { Text = "Cub (*.cub)", AutoSize = true };
        private readonly CheckBox ck_Totals = new CheckBox { Text = "包含合计", Checked = true, AutoSize = true };
        private readonly CheckBox ck_Formatted = new CheckBox { Text = "格式化数字", Checked = true, AutoSize = true };
        private readonly CheckBox ck_Colors = new CheckBox { Text = "包含颜色", Checked = true, AutoSize = true };
        private readonly CheckBox ck_Merge = new CheckBox { Text = "合并相同单元格", Checked = true, AutoSize = true };
        private readonly CheckBox ck_Image = new CheckBox { Text = "导出图片", AutoSize = true };

        public ExportForm(AxDCube cube, string serverAddr)
        {
            this.cube = cube;
            Text = "导出";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(330, 200);
            Control[] left = { rb_Xls, rb_Xlsx, rb_Cub };
            Control[] right = { ck_Totals, ck_Formatted, ck_Colors, ck_Merge, ck_Image };
            for (int i = 0; i < left.Length; i++) left[i].Location = new System.Drawing.Point(10, 10 + i * 26);
            for (int i = 0; i < right.Length; i++) right[i].Location = new System.Drawing.Point(170, 10 + i * 26);
            // Without a picture server the picture box starts disabled, whatever format is chosen.
            ck_Image.Enabled = serverAddr != null;
            // Choosing .cub disables every layout flag; choosing another format re-enables them,
            // except the picture box, which needs a server.
            rb_Cub.CheckedChanged += (s, e) => { foreach (Control c in right) c.Enabled = !rb_Cub.Checked && (c != ck_Image || serverAddr != null); };
            // This button carries no DialogResult, so the dialog stays open until DoExport sets
            // one after the export returns.
            Button ok = new Button { Text = "导出", Left = 160, Top = 165 };
            Button cancel = new Button { Text = "取消", Left = 245, Top = 165, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) => DoExport();
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(left);
            Controls.AddRange(right);
            Controls.AddRange(new Control[] { ok, cancel });
        }

        private void DoExport()
        {
            // Enabled is false for .cub or without a server, so a ticked but disabled box still
            // exports no pictures.
            DynamiCubeForm.isExportImage = ck_Image.Enabled && ck_Image.Checked;
            // .cub is checked first, then .xls; otherwise .xlsx, the default choice, is used.
            if (rb_Cub.Checked)
                Export.ExportToCub(cube);
            else if (rb_Xls.Checked)
                DynamiCubeForm.Export2XLS(cube, ck_Totals.Checked, ck_Formatted.Checked, ck_Colors.Checked, ck_Merge.Checked);
            else
                DynamiCubeForm.Export2XLSX(cube, ck_Totals.Checked, ck_Formatted.Checked, ck_Colors.Checked, ck_Merge.Checked);
            DialogResult = DialogResult.OK;
        }
    }
}
