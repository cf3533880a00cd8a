/*
 * Shows the fields of DynamiCubeForm.fieldInfos by FieldName and, on OK, copies the chosen
 * FieldInfo's FieldID into the static DynamiCubeForm.style_columnID, which later style-code
 * lookups read.
 */
using System.Linq;
using System.Windows.Forms;

namespace CubeViewer
{
    /// <summary>
    /// Lets the user pick which dimension holds the style codes when none carries the configured
    /// caption. OK sets DynamiCubeForm.style_columnID; cancelling leaves it unset.
    /// </summary>
    public class ChooseStyle : Form
    {
        private readonly ComboBox cb_Fields = new ComboBox();

        public ChooseStyle()
        {
            Text = "选择款号列";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(300, 90);
            Label label = new Label { Text = "没有找到款号列，请选择作为款号的列：", AutoSize = true, Left = 10, Top = 10 };
            cb_Fields.SetBounds(10, 32, 280, 22);
            cb_Fields.DropDownStyle = ComboBoxStyle.DropDownList;
            cb_Fields.DisplayMember = "FieldName";
            cb_Fields.Items.AddRange(DynamiCubeForm.fieldInfos.Cast<object>().ToArray());
            // With an empty list nothing is selected, and OK then leaves style_columnID as it was.
            if (cb_Fields.Items.Count > 0) cb_Fields.SelectedIndex = 0;
            Button ok = new Button { Text = "确定", Left = 130, Top = 60, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "取消", Left = 215, Top = 60, DialogResult = DialogResult.Cancel };
            ok.Click += (s, e) =>
            {
                // The type pattern also covers a null SelectedItem, so no assignment happens
                // without a selection.
                if (cb_Fields.SelectedItem is FieldInfo fi) DynamiCubeForm.style_columnID = fi.FieldID;
            };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { label, cb_Fields, ok, cancel });
        }
    }
}
