/*
 * Lists the grid's data fields, checked by their current Visible, and on OK writes each check
 * state back and refreshes the grid. The fields list is kept parallel to the checklist, so index i
 * names the same field in both.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using AxDynamiCubeLib;
using DynamiCubeLib;

namespace CubeViewer
{
    /// <summary>
    /// Chooses which data fields the grid shows.
    /// </summary>
    public class ShowDataFields : Form
    {
        private readonly CheckedListBox clb_Fields = new CheckedListBox { CheckOnClick = true };
        private readonly List<Field> fields = new List<Field>();

        public ShowDataFields(AxDCube cube)
        {
            Text = "选择数据显示列";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(260, 260);
            // Only data-orientation fields are listed; row and column fields are left out.
            for (int i = 0; i < cube.Fields.Count(); i++)
            {
                Field f = cube.Fields.Item(i);
                if (f.Orientation == OrientationConstants.xlDataField)
                {
                    fields.Add(f);
                    clb_Fields.Items.Add(f.Caption, f.Visible);
                }
            }
            clb_Fields.SetBounds(10, 10, 240, 205);
            Button ok = new Button { Text = "确定", Left = 90, Top = 225, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "取消", Left = 175, Top = 225, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) =>
            {
                // Every listed field is written back, unchanged ones included, and one Refresh
                // redraws the grid.
                for (int i = 0; i < fields.Count; i++) fields[i].Visible = clb_Fields.GetItemChecked(i);
                cube.Refresh();
            };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { clb_Fields, ok, cancel });
        }
    }
}
