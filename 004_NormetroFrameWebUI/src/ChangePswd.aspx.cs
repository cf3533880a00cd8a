/*
 * Lets the signed-in user change their password. The new password must match its confirmation, and
 * then the user ID with the encrypted old and new passwords goes to the SysUser_ChangePswd
 * procedure.
 */
using System;
using FineUI;
using Normetro.Frame.Common;

namespace Normetro.Frame.WebUI
{
    public class ChangePswd : PageBase
    {
        protected TextBox txConfirm;
        protected TextBox txChange;
        protected TextBox txPass;
        protected TextBox txUser;
        protected Button btSave;
        protected Button btClose;

        public override void OnLoad()
        {
            btClose.OnClientClick = ActiveWindow.GetHidePostBackReference();
            btSave.IconUrl = GetIcon("save.ico");
            btClose.IconUrl = GetIcon("close.ico");
            txUser.Text = User.FullName;
        }

        protected void btSave_Click(object sender, EventArgs e)
        {
            var pass = txPass.Text;
            var change = txChange.Text;
            var compare = txConfirm.Text;
            // Only the new password and its confirmation are compared here; the old password is
            // passed on encrypted, with no check on this page.
            if (change != compare)
                ShowWarning("登录密码和确认密码不一致，请输入两遍相同密码");
            else
            {
                try
                {
                    DB.ExecuteNonQuery("SysUser_ChangePswd", User.ID, Func.Encrypt(pass), Func.Encrypt(change));
                    // The window closes only after the procedure returns; any exception is shown
                    // as a warning and leaves the window open.
                    Close();   // 关闭窗口
                }
                catch (Exception ex)
                { ShowWarning(ex); }
            }
        }

    }
}
