using System.Windows.Forms;

namespace CubeViewer
{
    /// <summary>
    /// Progress shown while a .cus file is unpacked and read. The UI thread is busy meanwhile, so
    /// SetProgress repaints the form itself.
    /// </summary>
    public class WaitForm : Form
    {
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Label label = new Label();
        /// <summary>
        /// Set once all rows have been fed to the grid.
        /// </summary>
        public bool isSuccess = false;

        public WaitForm(int minimum, int maximum)
        {
            Text = "正在加载数据…";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(360, 70);
            label.SetBounds(10, 8, 340, 20);
            label.Text = "正在解压数据文件…";
            bar.SetBounds(10, 34, 340, 22);
            bar.Minimum = minimum;
            bar.Maximum = maximum;
            Controls.Add(label);
            Controls.Add(bar);
        }

        public void SetRowCount(int rows)
        {
            label.Text = "正在读取数据，共 " + rows + " 行…";
            Refresh();
        }

        public void SetProgress(int rate)
        {
            bar.Value = System.Math.Max(bar.Minimum, System.Math.Min(bar.Maximum, rate));
            Refresh();
        }

        public int GetProgress()
        {
            return bar.Value;
        }
    }
}
