using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Normetro.Frame.Common
{
    public static partial class Func
    {
        /// <summary>
        /// The local work folder (downloads and the like), ending in a separator: the LOCAL setting, or Normetro/ in the
        /// user's local application data. Made when first asked for.
        /// </summary>
        public static string Local
        {
            get
            {
                string dir = ConfigurationManager.AppSettings["LOCAL"];
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Normetro");
                Directory.CreateDirectory(dir);
                return dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>What the helpers outside a window show and open through (a test may put its own in).</summary>
        public static FuncUI UI { get; set; } = new FuncUI();
    }

    /// <summary>Warnings and file opening for code that has no window at hand.</summary>
    public class FuncUI
    {
        public virtual void ShowWarning(string msg) =>
            MessageBox.Show(msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);

        public void ShowWarning(Exception x) => ShowWarning(x.GetErrMsg());

        /// <summary>Opens a file with the program the desktop associates with it; a failure is shown as a warning.</summary>
        public virtual void ProcessStart(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception x)
            {
                ShowWarning(x);
            }
        }
    }
}
