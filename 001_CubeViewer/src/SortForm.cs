/*
 * Lists the grid's row and column fields and, on OK, sets the chosen one's SortOrder and refreshes
 * the grid. The fields list stays parallel to the combo box items, so the selected index picks the
 * field.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using AxDynamiCubeLib;
using DynamiCubeLib;

namespace CubeViewer
{
    /// <summary>
    /// Sorts the headings of one row or column field ascending or descending.
    /// </summary>
    public class SortForm : Form
    {
        private readonly AxDCube cube;
        private readonly ComboBox cb_Fields = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly RadioButton rb_Asc = new RadioButton { Text = "升序", Checked = true };
        private readonly RadioButton rb_Desc = new RadioButton { Text = "降序" };
        /// <summary>
        /// Same order as cb_Fields.Items, filled together in the constructor.
        /// </summary>
        private readonly List<Field> fields = new List<Field>();

        public SortForm(AxDCube cube)
        {
            this.cube = cube;
            Text = "数据排序";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(300, 100);
            for (int i = 0; i < cube.Fields.Count(); i++)
            {
                Field f = cube.Fields.Item(i);
                if (f.Orientation == OrientationConstants.xlRowField || f.Orientation == OrientationConstants.xlColumnField)
                {
                    fields.Add(f);
                    cb_Fields.Items.Add(f.Caption);
                }
            }
            // With no row or column fields nothing is selected, and OK then changes nothing but
            // still closes the dialog.
            if (fields.Count > 0) cb_Fields.SelectedIndex = 0;
            cb_Fields.SetBounds(10, 10, 280, 22);
            rb_Asc.SetBounds(10, 40, 75, 22);
            rb_Desc.SetBounds(90, 40, 75, 22);
            Button ok = new Button { Text = "确定", Left = 130, Top = 68, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "取消", Left = 215, Top = 68, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) =>
            {
                if (cb_Fields.SelectedIndex < 0) return;
                // Only the chosen field changes; the others keep their sort order.
                fields[cb_Fields.SelectedIndex].SortOrder = rb_Desc.Checked ? SortOrderConstants.xlDescending : SortOrderConstants.xlAscending;
                cube.Refresh();
            };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { cb_Fields, rb_Asc, rb_Desc, ok, cancel });
        }
    }
}
