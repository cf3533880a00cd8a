using System;
using System.Windows.Forms;
using Normetro.Frame.Common;

namespace Normetro.Frame.WinUI
{
    /// <summary>
    /// The base of every plug-in window. CID and DB come from the signed-in session, so they are
    /// there right after construction; the host calls OnLoad() once it has created the window.
    /// </summary>
    public partial class FormBase : Form
    {
        /// <summary>The company signed in and its database, set by the start program.</summary>
        public static int LoginCID { get; set; }
        public static IDataProvider LoginDB { get; set; }

        public int CID { get; set; } = LoginCID;
        public IDataProvider DB { get; set; } = LoginDB;

        public virtual void OnLoad()
        {
        }

        /// <summary>Shows a window's message box; tests put their own here to see what a window says without a modal box.</summary>
        public static Action<FormBase, string, MessageBoxIcon> Box { get; set; } = (f, msg, icon) => MessageBox.Show(f, msg, f.Text, MessageBoxButtons.OK, icon);

        public void ShowMessage(string msg) => Box(this, msg, MessageBoxIcon.Information);

        public void ShowWarning(string msg) => Box(this, msg, MessageBoxIcon.Warning);

        public void ShowWarning(Exception ex) => ShowWarning(ex.GetErrMsg());
    }
}
